/*
 * Wraps external API calls made through Request.SendExternalAPIRequest: acknowledging an alert,
 * and fetching server or monitor lists that come back as XML. Both list methods hand the reply to
 * CreateAPIHashtable. It turns each matching element into an entry keyed by its ID attribute,
 * whose value is a Hashtable of the element's other attributes. Failures are logged with
 * Request.RecordErrMsg and reach the caller as text: appended to the returned string, or added as
 * a Hashtable key with a null value. Conversion separately turns seconds since the Unix epoch into
 * a DateTime.
 */
using System;
using System.Xml;
using ReqRespDNClient;
using System.Management.Automation;

using System.Collections;
namespace MiveRex
{
    public class APICalls
    {
        /// <summary>
        /// Returns the raw reply text of the ACK_ALERT call; on a failed call the failure message
        /// is appended to whatever the call left in result.
        /// </summary>
        public String ackAlert(long errID, int ackAlerts, String ackedBy)
        {
            String result = "";
            try
            {
                String debugSearchTag = "APICalls-AcknowledgeAlert";
                Request req = new Request();
                // ackedBy is URL encoded, so '&' or '=' in it stays part of its value.
                if ( !req.SendExternalAPIRequest ( "ACK_ALERT", "&ERRID=" + errID + "&ACKALERTS=" + ackAlerts+ "&ACKBY=" + System.Web.HttpUtility.UrlEncode(ackedBy), ref result, false, debugSearchTag))
                { 
                    Request.RecordErrMsg(debugSearchTag, String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy));
                    result += String.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy);
                }
            }
            catch (System.Exception sysE)
            {
                // The exception is only turned into text and dropped, so the caller gets result as
                // it stood when the exception was raised.
                String error = sysE.ToString();
            }
            return result;
        }

        //*****************************************************************
        //Create the Server List
        //*****************************************************************/
        public System.Collections.Hashtable CreateServerList(int groupID, int includeChildGroups, String ComputerName)
        {
            //The resultant hashtable
            System.Collections.Hashtable CreateServerListHTable = new System.Collections.Hashtable();

            try
            {
                String request = "";
                String debugSearchTag = "APICalls-CreateServerList";
                String xmlSearchTag = "server";
                Request req = new Request();
                if(!req.SendExternalAPIRequest("GET_SERVER_LIST", "&GID="+ groupID + "&ALL=" + includeChildGroups +"&XML=1", ref request, false, debugSearchTag))
                {
                    Request.RecordErrMsg(debugSearchTag, String.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID));
                    // On failure the table holds a single entry whose key is the error text and
                    // whose value is null, so a failure reaches the caller as data rather than as
                    // an exception.
                    CreateServerListHTable.Add(String.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID), null);
                }
                else
                {
                    CreateAPIHashtable(xmlSearchTag, ref request, ref CreateServerListHTable);
                }
            }
            catch (System.Exception sysE)
            {
                // CreateAPIHashtable catches its own exceptions, so this catch is reached only by
                // failures in creating the Request or sending it.
                string error = sysE.ToString();
            }
            return CreateServerListHTable;
        }

        //*****************************************************************
        //Create the Monitor List
        //*****************************************************************/
        public System.Collections.Hashtable CreateMonitorList(int compID, String ComputerName)
        {
            //The resultant hashtable
            System.Collections.Hashtable CreateMonitorListHTable = new System.Collections.Hashtable();

            try
            {
                String request = "";
                String debugSearchTag = "APICalls-CreateMonitorList";
                String xmlSearchTag = "monitor";
                Request req = new Request();
                if(!req.SendExternalAPIRequest("GET_MONITOR_INFO", "&CID="+ compID + "&FORMAT_DATE=1", ref request, false, debugSearchTag))
                {
                    Request.RecordErrMsg(debugSearchTag, String.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID));
                    // Same convention as CreateServerList: the error text becomes a key with a
                    // null value.
                    CreateMonitorListHTable.Add(String.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID), null);
                }
                else
                {
                    CreateAPIHashtable(xmlSearchTag, ref request, ref CreateMonitorListHTable);
                }
            }
            catch (System.Exception sysE)
            {
                string error = sysE.ToString();
            }
            return CreateMonitorListHTable;
        }

        //*****************************************************************
        //*Since both server and monitors return the exact XML format with
        // only one difference in the first element search tag, this function
        // will run for all of them
        //E.g Both have the format <Items><Server><ATTRIBUTE EXAMPLE="Example Attribute"/></Server></Items>
        //    The only difference is in the search tag
        //    "server"      vs.     "monitor"
        //With the variable String xmlSearchTag this function will handle both
        //  of them
        //*****************************************************************/
        public void CreateAPIHashtable(String xmlSearchTag, ref String returnedAPIString, ref System.Collections.Hashtable mainList)
        {
            try
            {
                // id is declared outside the node loop, so a node without an ID attribute reuses
                // the previous node's ID; Hashtable.Add then throws on the duplicate key and the
                // catch below ends the loop. If the first node lacks ID, its key is the empty
                // string.
                String id = "";

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(returnedAPIString);

                // GetElementsByTagName matches element names case-sensitively and at any depth in
                // the document.
                XmlNodeList nodeList = xmldoc.GetElementsByTagName(xmlSearchTag);

                for(int i=0; i<nodeList.Count; ++i)
                {
                    System.Collections.Hashtable attributeList = new System.Collections.Hashtable();

                    foreach(XmlAttribute xmla in nodeList[i].Attributes)
                    {
                        // Only the attribute name is upper-cased for the test, so "id", "Id" and
                        // "ID" all become the key; every other attribute keeps its original name
                        // and value.
                        switch (xmla.Name.ToUpper())
                        {
                            case "ID":
                                id = xmla.Value;
                                break;
                            default:
                                attributeList.Add(xmla.Name, xmla.Value);
                                break;
                        }
                    }
                    // Example: <server ID="7" NAME="x"/> adds key "7" mapped to a table holding
                    // NAME → x. A reply with no matching elements leaves mainList unchanged.
                    mainList.Add(id, attributeList);
                }
            }
            catch (System.Exception sysE)
            {
                // Malformed XML from LoadXml also ends up here. As with a failed call, the error
                // text goes into mainList as one more key with a null value.
                String error = sysE.ToString();
                // The indexer is used instead of Add, so a repeated failure message overwrites its
                // entry instead of throwing.
                mainList[String.Format("Failed to read API {0} list. {1}", xmlSearchTag, sysE.Message)] = null;
            }
        }
    }

    public class Conversion
    {
        /// <summary>
        /// Adds time_TDate seconds to midnight of the Unix epoch; for example 90 gives the epoch
        /// plus one minute thirty seconds, and a negative value lands before it. The result's Kind
        /// is Unspecified, not Utc.
        /// </summary>
        public DateTime Time_tToDateTime(long time_TDate)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0,0,0,0);

            DateTime dtDateTime = epoch.AddSeconds(time_TDate);

            return dtDateTime;
        }
    }
}
