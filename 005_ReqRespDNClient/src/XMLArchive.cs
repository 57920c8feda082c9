/*
 * Writes named, typed values into a text buffer of tagged elements and reads them back by scanning
 * that buffer forward from a shared cursor. In write mode each WriteToArchive overload appends one
 * line holding the name, a type tag and the value, and XMLStartElement brackets groups with
 * opening and closing tags that carry a version. GetXML wraps the buffer for sending. In read mode
 * SetXML loads text, and each ReadFromArchive call searches forward from the cursor and moves it
 * past what it finds, so a value lying before the cursor is not found and reads must follow the
 * written order. Arrays, lists and maps are stored as a count followed by repeated entries inside
 * a group.
 */
using System;
using System.Collections.Generic;
using System.Text;


// ----------------------------------------------------------------------------
public enum eXMLArchiveMode
{
    /// <summary>
    /// Write mode appends to the buffer and read mode parses it; XMLStartElement picks its
    /// behaviour from this value.
    /// </summary>
    xamWRITE = 0,
    xamREAD = 1
};

namespace ReqRespDNClient
{
    /// <summary>
    /// Helper class to facilitate serializatin/deserialization in the XMLArchive
    /// class.
    /// </summary>
    public class XMLStartElement : IDisposable
    {
        /// <summary>
        /// The mode is captured here, so Dispose pairs correctly with the constructor even if
        /// SwitchMode runs in between. In read mode the cursor moves onto the group's opening tag,
        /// and the closing-tag position and version are kept for Dispose and GetVersion.
        /// </summary>
        public XMLStartElement(XMLArchive arch, String elemName)
        {
            m_pArch = arch;
            m_elemName = elemName;
            m_mode = arch.GetMode();
            if (m_mode == eXMLArchiveMode.xamWRITE)
            {
                arch.StartElement(elemName);
            }
            else
            {
                m_elemInfo = arch.SetParseLocationByElement(elemName);
            }
        }

        ~XMLStartElement()
        {
        }

        public void Dispose()
        {
            if (m_mode == eXMLArchiveMode.xamWRITE)
            {
                m_pArch.EndElement(m_elemName);
            }
            else
            {
                // If the group was not found, the stored position is -1, which SetParseLocation
                // ignores, so the cursor stays where it was.
                m_pArch.SetParseLocation(m_elemInfo.Key);
            }
        }

        /// <summary>
        /// The version comes from the ver attribute in read mode. It is 0 in write mode or when the
        /// group was not found.
        /// </summary>
        public uint GetVersion()
        {
            return m_elemInfo.Value;
        }

        private eXMLArchiveMode m_mode;
        private String m_elemName;
        private XMLArchive m_pArch;
        /// <summary>
        /// Key is the position of the group's closing tag, or -1 when not found; Value is the
        /// parsed version.
        /// </summary>
        private KeyValuePair<int, uint> m_elemInfo;
    };





    /// <summary>
    /// Class used to serialize/deserialze python structures/objects to an XML like format
    /// (not exactly xml)
    /// </summary>
    public class XMLArchive
    {
        public XMLArchive(eXMLArchiveMode archMode)
        {
            m_archMode = archMode;
            m_parseLocation = 0;
            if (archMode == eXMLArchiveMode.xamWRITE)
            {
                m_xml.EnsureCapacity(16 * 1024);
            }
        }


        public String GetXML()
        {
            // The checksum attribute is a fixed literal; no checksum is computed. Each call builds
            // a new string and leaves the buffer unchanged.
            String ret = "<?xml version=\"1.0\"?><checksum value=\"NOCRC\">\r\n";
            ret += m_xml.ToString();
            ret += "</checksum>";
            return ret;
        }

        public bool SetXML(String xml)
        {
            // The cursor is reset before the checks, so a null or empty argument still rewinds the
            // cursor but keeps the old buffer and returns false.
            m_parseLocation = 0;
            if (xml == null)
            {
                return false;
            }
            if (xml.Length == 0)
            {
                return false;
            }
            m_xml = new StringBuilder();
            m_xml.Append(xml);
            return true;
        }

        private void AppendElement(String elementXML)
        {
            m_xml.Append(elementXML);
        }
        public void StartElement(String elementName)
        {
            // Every group opening tag carries gXMLArchiveVersion as its ver attribute, which
            // SetParseLocationByElement parses back.
            m_xml.AppendFormat("<{0} ver=\"{1}\">\r\n", elementName, gXMLArchiveVersion);
        }
        public void EndElement(String elementName)
        {
            m_xml.AppendFormat("</{0}>\r\n", elementName);
        }

        private int Find(String searchString, int startOverride)
        {
            // Passing -1 as startOverride means the search starts at the cursor. The whole buffer
            // is converted to a string on every call.
            int pos = (int)m_parseLocation;
            if (-1 != startOverride)
            {
                pos = startOverride;
            }
            pos = m_xml.ToString().IndexOf(searchString, pos);
            return pos;
        }

        public KeyValuePair<int, uint> SetParseLocationByElement(String elementName)
        {
            int elementEndPos = -1;
            uint version = 0;
            String searchStr = String.Format("<{0} ver=", elementName);
            // Only the first opening tag at or after the cursor is used. The cursor moves onto it
            // before the closing tag is searched, so the first matching closing tag after it is
            // taken.
            int pos = Find(searchStr, -1);
            if (-1 != pos)
            {
                m_parseLocation = (uint)pos;
                String endSearchString = String.Format("</{0}>", elementName);
                elementEndPos = Find(endSearchString, -1);
                // The substring starts one character past the ver= text, which skips the opening
                // quote. Splitting on a quote or a space then leaves just the number; for an
                // attribute holding 3 followed by a quote, this yields "3". Non-numeric text makes
                // UInt32.Parse throw.
                String versionStr = m_xml.ToString().Substring(pos + searchStr.Length + 1);
                version = UInt32.Parse(versionStr.Split('"', ' ')[0]);
                return new KeyValuePair<int, uint>(elementEndPos, version);
            }
            // When not found, the result is (-1, 0) and the cursor is unchanged.
            return new KeyValuePair<int, uint>(elementEndPos, version);
        }

        public void SetParseLocation(int newLocation)
        {
            if (-1 != newLocation)
            {
                m_parseLocation = (uint)newLocation;
            }
        }

        public eXMLArchiveMode GetMode()
        {
            return m_archMode;
        }

        /// <summary>
        /// Neither the buffer nor the cursor is touched, so a freshly written archive can be read
        /// back in place from the current cursor.
        /// </summary>
        public void SwitchMode(eXMLArchiveMode mode)
        {
            m_archMode = mode;
        }

        // ----------------------------------------------------------------------------

        private void BuildBufferFromPieces(ref String output, String start, String middle, String end)
        {
            output = string.Format("{0}{1}{2}", start, middle, end);
        }
        private void BuildValueFromPieces(ref String output, String name, String typeName, String value)
        {
            // For example, name "id", type "DWORD" and value "7" give an id element whose t
            // attribute is DWORD, with body 7, followed by CR LF.
            output = string.Format("<{0} t=\"{1}\">{2}</{0}>\r\n", name, typeName, value);
        }

        private String XMLEscape(String s)
        {
            //
            // sure sucks to have to do this carp when doing something that in concept
            // should be so simple.  Grrr.
            //
            String ret = "";
            // Null becomes an empty body, so a null string reads back as "" rather than null.
            if (s != null) { ret = s; }
            ret = ret.Replace("&", "&amp;");  //<-- always do this one first because we bleed text into this
            ret = ret.Replace("<", "&lt;");
            ret = ret.Replace(">", "&gt;");
            ret = ret.Replace("'", "&#39;");
            ret = ret.Replace("\"", "&quot;");
            return ret;
        }
        private String XMLUnescape(String val)
        {
            //
            // see comment in XMLEscape
            //
            String ret = "";
            if (val != null) { ret = val; }
            ret = ret.Replace("&lt;", "<");
            ret = ret.Replace("&gt;", ">");
            // Both the named and numeric apostrophe entities are accepted, though XMLEscape writes
            // only the numeric one.
            ret = ret.Replace("&apos;", "'");
            ret = ret.Replace("&#39;", "'");
            ret = ret.Replace("&quot;", "\"");
            ret = ret.Replace("&amp;", "&");  //<-- always do this one last because we bleed text out of this one
            return ret;
        }

        private String GetValue(String name, String valType, ref bool bFound)
        {
            bFound = false;
            String openTag = "";
            BuildBufferFromPieces(ref openTag, "<", name, " t=\"");
            // Only the first element of this name after the cursor is examined. If its type does
            // not match, nothing later is tried and the cursor does not move.
            int elementPos = Find(openTag, -1);
            if (-1 == elementPos)
            {
                return "";
            }

            String xml = m_xml.ToString();
            // Only valType.Length characters are compared, so a t attribute that merely begins
            // with valType also matches.
            if (String.Compare(xml, elementPos + openTag.Length, valType, 0, valType.Length) != 0)
            {
                return "";
            }

            bFound = true;

            String endElement = "";
            BuildBufferFromPieces(ref endElement, "</", name, ">");
            int endPos = Find(endElement, elementPos);

            if (-1 == endPos || endPos <= elementPos)
            {
                bFound = false;
                return "";
            }

            // Adjust for greater than symbol.
            m_parseLocation = (uint)(endPos + 1);

            // The code walks to the first '>' after the type text and steps past it to reach the
            // body. Trace for the id/DWORD/7 element at position 0: the type starts at 7, '>' is
            // at 13, the body is at 14 and the closing tag at 15. The value is "7", and the cursor
            // is now 16, one past the closing tag's '<'.
            int gtPos = elementPos + openTag.Length;
            while (xml[gtPos] != '>' && elementPos < endPos)
            {
                ++elementPos;
                ++gtPos;
            }
            ++gtPos;

            // Unescape embedded stuff
            if (String.Compare(xml, gtPos, CDATA_START, 0, CDATA_START_LEN) == 0)
            {
                // The CDATA opener is skipped, and the last three characters before the closing
                // tag are dropped as its terminator.
                gtPos += CDATA_START_LEN;
                endPos -= CDATA_END_LEN;
            }

            // The body is returned raw; only the string reader unescapes it.
            String val = xml.Substring(gtPos, endPos - gtPos);
            return val;
        }

        public void WriteToArchive(String name, uint[] val)
        {
            // For name "ids" and values {4, 9}, this writes group Obj-ids holding ids_count 2,
            // then ids 4 and ids 9. Repeated names read back in order only because each found
            // entry advances the cursor.
            using (new XMLStartElement(this, String.Format("Obj-{0}", name)))
            {
                WriteToArchive(String.Format("{0}_count", name), (uint)val.GetLength(0));
                foreach (uint entry in val)
                {
                    WriteToArchive(name, entry);
                }
            }
        }
        public void WriteToArchive(String name, String[] val)
        {
            using (new XMLStartElement(this, String.Format("Obj-{0}", name)))
            {
                WriteToArchive(String.Format("{0}_count", name), (uint)val.GetLength(0));
                foreach (String entry in val)
                {
                    WriteToArchive(name, entry);
                }
            }
        }
        public void WriteToArchive(String name, uint val)
        {
            string theXMLElement = "";
            BuildValueFromPieces(ref theXMLElement, name, "DWORD", val.ToString());
            AppendElement(theXMLElement);
        }
        public void WriteToArchive(String name, String val)
        {
            String theXMLElement = "";
            BuildValueFromPieces(ref theXMLElement, name, "string", XMLEscape(val));
            AppendElement(theXMLElement);
        }
        /// <summary>
        /// Tagged "int", which the int reader accepts after first trying "long".
        /// </summary>
        public void WriteToArchive(String name, int val)
        {
            String theXMLElement = "";
            BuildValueFromPieces(ref theXMLElement, name, "int", val.ToString());
            AppendElement(theXMLElement);
        }
        public void WriteToArchive(String name, Int64 val)
        {
            String theXMLElement = "";
            BuildValueFromPieces(ref theXMLElement, name, "__int64", val.ToString());
            AppendElement(theXMLElement);
        }
        /// <summary>
        /// The value is written verbatim without escaping, so it must already be valid body text,
        /// such as a CDATA section that GetValue strips.
        /// </summary>
        public void WriteToArchive(String name, String val, String forcedType)
        {
            string theXMLElement = "";
            BuildValueFromPieces(ref theXMLElement, name, forcedType, val);
            AppendElement(theXMLElement);
        }

        public bool ReadFromArchive(String name, ref UInt16 val, UInt16 defaultVal)
        {
            bool bFound = false;
            String txtVal = GetValue(name, "WORD", ref bFound);
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                // A found element whose text is not a valid UInt16 makes Convert throw rather than
                // return the default.
                val = Convert.ToUInt16(txtVal);
            }
            return bFound;
        }
        public bool ReadFromArchive(String name, ref uint val, uint defaultVal)
        {
            bool bFound = false;
            String txtVal = GetValue(name, "DWORD", ref bFound);
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                val = Convert.ToUInt32(txtVal);
            }
            return bFound;
        }
        public bool ReadFromArchive(String name, ref int val, int defaultVal)
        {
            bool bFound = false;
            // A failed GetValue leaves the cursor unchanged, so the "int" fallback searches from
            // the same place.
            String txtVal = GetValue(name, "long", ref bFound);
            if (!bFound)
            {
                txtVal = GetValue(name, "int", ref bFound);
            }
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                // Only the low 32 bits are kept and then reinterpreted as signed. Both "-1" and
                // "4294967295" become 0xFFFFFFFF, which reads back as -1.
                uint uval = unchecked((uint)Convert.ToInt64(txtVal));
                val = BitConverter.ToInt32(BitConverter.GetBytes(uval), 0);
            }

            return bFound;
        }
        public bool ReadFromArchive(String name, ref Boolean val, Boolean defaultVal)
        {
            bool bFound = false;
            String txtVal = GetValue(name, "bool", ref bFound);
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                // The body must be integer text; any non-zero value reads as true.
                if (Convert.ToInt32(txtVal) == 0)
                {
                    val = false;
                }
                else
                {
                    val = true;
                }
            }
            return bFound;
        }
        public bool ReadFromArchive(String name, ref Double val, Double defaultVal)
        {
            bool bFound = false;
            String txtVal = GetValue(name, "double", ref bFound);
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                val = Convert.ToDouble(txtVal);
            }

            return bFound;
        }
        public bool ReadFromArchive(String name, ref Int64 val, Int64 defaultVal)
        {
            bool bFound = false;
            String txtVal = GetValue(name, "__int64", ref bFound);
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                val = Convert.ToInt64(txtVal);
            }
            return bFound;
        }
        public bool ReadFromArchive(String name, ref String val, String defaultVal)
        {
            bool bFound = false;
            String txtVal = GetValue(name, "string", ref bFound);
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                // Strings are the only values unescaped, mirroring XMLEscape on the write side.
                val = XMLUnescape(txtVal);
            }
            return bFound;
        }
        public bool ReadFromArchive(String name, ref eMonitorStatus val, eMonitorStatus defaultVal)
        {
            // eMonitorStatus should match with python definition
            bool bFound = false;
            String txtVal = GetValue(name, "eMonitorStatus", ref bFound);
            if (!bFound)
            {
                val = defaultVal;
            }
            else
            {
                val = (eMonitorStatus)(Convert.ToInt32(txtVal));
            }
            return bFound;
        }
        public bool ReadFromArchive(String name, ref Dictionary<String, String> val)
        {
            // Pairs are read as consecutive "first" and "second" strings. Entries go into the
            // caller's dictionary without clearing it, so a repeated key keeps the last value. A
            // missing count yields no entries, and the result is true regardless.
            using (new XMLStartElement(this, String.Format("Obj-{0}", name)))
            {
                uint count = 0;
                ReadFromArchive(String.Format("{0}_count", name), ref count, 0);
                for (uint i = 0; i < count; ++i)
                {
                    String first = "";
                    String second = "";
                    ReadFromArchive("first", ref first, "");
                    ReadFromArchive("second", ref second, "");
                    val[first] = second;
                }
            }
            return true;
        }
        public bool ReadFromArchive(String name, ref List<String> val)
        {
            using (new XMLStartElement(this, String.Format("Obj-{0}", name)))
            {
                uint count = 0;
                ReadFromArchive(String.Format("{0}_count", name), ref count, 0);
                for (uint i = 0; i < count; ++i)
                {
                    String entry = "";
                    // Entries are read under the literal element name "name", not under the list's
                    // own name that the string-array writer uses.
                    ReadFromArchive("name", ref entry, "");
                    val.Add(entry);
                }
            }
            return true;
        }

        /// <summary>
        /// This reads from arch, not this instance, and replaces rows with a fresh list. The layout
        /// is group listName, a DWORD count, then count Obj-Item groups, each holding one map.
        /// </summary>
        public void GetNameValueArray(ref XMLArchive arch, String listName, ref List<Dictionary<String, String>> rows)
        {
            using (new XMLStartElement(arch, listName))
            {
                rows = new List<Dictionary<string, string>>();
                uint count = 0;
                arch.ReadFromArchive("count", ref count, 0);
                for (uint i = 0; i < count; ++i)
                {
                    Dictionary<String, String> names = new Dictionary<string, string>();
                    arch.ReadFromArchive("Item", ref names);
                    rows.Add(names);
                }
            }
        }


        // ----------------------------------------------------------------------------
        private const String CDATA_START = "<![CDATA[";
        private const String CDATA_END = "]]>";
        /// <summary>
        /// These lengths equal those of CDATA_START and CDATA_END and must be kept in step with
        /// them.
        /// </summary>
        private const int CDATA_START_LEN = 9;
        private const int CDATA_END_LEN = 3;
        private const uint gXMLArchiveVersion = 3;

        private eXMLArchiveMode m_archMode;
        /// <summary>
        /// This is the read cursor, a character index where searches start. Only the read side
        /// moves it.
        /// </summary>
        private uint m_parseLocation;
        private StringBuilder m_xml = new StringBuilder();
    };
}
