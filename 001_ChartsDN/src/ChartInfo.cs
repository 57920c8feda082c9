/*
 * Holds one chart request, read by XmlSerializer from a chartInfo element: chart type, y-axis
 * unit, threshold, column display hints, extra legend text and the images to write.
 * CreateChartsClass reads these fields to pick series types, axis scaling and styling, and it
 * saves one image per Files entry into outputDirectory. Each array property is backed by a private
 * ArrayList. Its getter returns a new copy on every call, and its setter replaces the list
 * contents unless given null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;

namespace ChartsDN
{
    [XmlRoot("chartInfo")]
    public class ChartInfo
    {
        /// <summary>
        /// Compared against CreateChartsClass.eGraphType values; a code that matches none of them
        /// is drawn like a line chart.
        /// </summary>
        [XmlElement("chartType")]
        public int chartType;

        /// <summary>
        /// When this is nonzero and yAxisUnit is the percentage unit (6), the chart uses the fixed
        /// 0 to 101 percent axis instead of scaling to the data.
        /// </summary>
        [XmlElement("bForcePercent")]
        public int bForcePercent;

        [XmlArray(ElementName = "files"), XmlArrayItem(ElementName = "file", Type = typeof(ChartFileInfo))]
        public ChartFileInfo[] Files
        {
            get
            {
                // Because the getter copies, changing the returned array does not change the
                // stored list.
                ChartFileInfo[] myNewArray = new ChartFileInfo[myFileArray.Count];
                myFileArray.CopyTo(myNewArray);
                return myNewArray;
            }

            set
            {
                // Assigning null keeps the current entries instead of clearing them.
                if (value == null) return; 
                myFileArray.Clear();
                foreach (ChartFileInfo i in value)
                {
                    myFileArray.Add(i); 
                }
            }
        }

        /// <summary>
        /// Index into each row's Fields of a Unix-seconds timestamp used as the x value; -1 means
        /// rows are named from their first field instead.
        /// </summary>
        [XmlElement("dateTimeCol")]
        public int dateTimeCol;

        [XmlArray(ElementName = "columnInfos"), XmlArrayItem(ElementName = "columnInfo", Type = typeof(ColumnInfo))]
        public ColumnInfo[] ColumnInfos
        {
            get
            {
                ColumnInfo[] myNewArray = new ColumnInfo[myColumnInfoArray.Count];
                myColumnInfoArray.CopyTo(myNewArray);
                return myNewArray;
            }

            set
            {
                if (value == null) return;
                myColumnInfoArray.Clear();
                foreach (ColumnInfo i in value)
                {
                    myColumnInfoArray.Add(i);
                }
            }
        }

        [XmlElement("outputDirectory")]
        public string outputDirectory;

        /// <summary>
        /// Used as an index into CreateChartsClass.unitStrings, so it must lie in 0 to 20; it also
        /// picks the divisor for byte-hinted columns.
        /// </summary>
        [XmlElement("yAxisUnit")]
        public int yAxisUnit;

        [XmlElement("reportTitle")]
        public string reportTitle;

        /// <summary>
        /// Zero means no threshold marker; any other value draws a red marker line there, and
        /// SetYAxis widens the range to include it.
        /// </summary>
        [XmlElement("thresholdLine")]
        public float thresholdLine;

        /// <summary>
        /// Drawn only when this is non-null and has a non-empty title.
        /// </summary>
        [XmlElement("extraLegend")]
        public ExtraLegend extraLegend;

        ArrayList myFileArray = new ArrayList();        
        ArrayList myColumnInfoArray = new ArrayList();
    }
 

    /// <summary>
    /// Header text and entry texts for a separate legend box; each item becomes one name-only
    /// entry.
    /// </summary>
    public class ExtraLegend
    {
        [XmlElement("title")]
        public string title;

        [XmlArray(ElementName = "items"), XmlArrayItem(ElementName = "item", Type = typeof (String))]
        public String[] Items
        {
            get
            {
                String [] myNewArray = new String[myItemArray.Count];
                myItemArray.CopyTo(myNewArray);
                return myNewArray;
            }

            set
            {
                if (value == null) return;
                myItemArray.Clear();
                foreach (String i in value)
                {
                    myItemArray.Add(i);
                }
            }
        }

        ArrayList myItemArray = new ArrayList();
    }
}
