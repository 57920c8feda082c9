/*
 * Holds a dataset element, read with XmlSerializer, as a title, an instance ID and rows of typed
 * fields. Each r element becomes a PARow, whose f elements sit directly under r and each carry a
 * type code (ft) and value text (v). Array properties copy out of private ArrayLists on read and
 * replace their contents on a non-null write.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;

namespace ChartsDN
{
    // <dataset>
    [XmlRoot("dataset")]
    public class PADataSet
    {
        [XmlElement("title")]
        public string dataSetTitle;

        [XmlElement("instanceID")]
        public string dataSetInstanceID; 

        [XmlArray(ElementName = "rows"), XmlArrayItem(ElementName = "r", Type = typeof(PARow))]
        public PARow[] Rows
        {
            get
            {
                PARow[] myNewArray = new PARow[rows.Count];
                rows.CopyTo(myNewArray);
                return myNewArray;
            }

            set
            {
                if (value == null) return;
                rows.Clear();
                foreach (PARow i in value)
                {
                    rows.Add(i);
                }
            }
        }

        ArrayList rows = new ArrayList();
    }

    public class PARow
    {
        [XmlElement("f")]
        public PAField[] Fields
        {
            get
            {
                PAField [] myNewArray = new PAField[fieldList.Count];
                fieldList.CopyTo(myNewArray);
                return myNewArray;                       
            }
            set
            {
                
                if (value == null) return;

                fieldList.Clear();
                foreach (PAField i in value)
                {
                    fieldList.Add(i); 
                }
            }
        }

        ArrayList fieldList = new ArrayList();   
    }

    public class PAField
    {
        /// <summary>
        /// Matches CreateChartsClass.eSQLDataType; only 2 (double) and 3 (int64) are read as
        /// numbers.
        /// </summary>
        [XmlAttribute("ft")]
        public int dataType;

        /// <summary>
        /// Defaults to empty, so a missing v attribute yields "", which fails numeric parsing and
        /// plots as 0.
        /// </summary>
        [XmlAttribute("v")]
        public string val = "";
    }
}
