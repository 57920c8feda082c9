/*
 * Holds the pixel size and file name of one output image, as read from XML.
 */
using System.Xml.Serialization;

namespace ChartsDN
{
    public class ChartFileInfo {
        [XmlElement]
        public int width;

        [XmlElement]
        public int height;

        [XmlElement("filename")]
        public string fileName;
    }
}
