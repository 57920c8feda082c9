/*
 * Per-column flags that decide which numeric field gets plotted.
 */
using System.Xml.Serialization;

namespace ChartsDN
{
    public class ColumnInfo
    {
        [XmlElement("display", DataType = "boolean")]
        public bool bDisplay;

        [XmlElement("displayHint")]
        public int displayHint; 
    }
}
