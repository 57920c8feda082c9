/*
 * Holds the context of one alert for an action script. Serialize fills the private fields, the
 * script rows and the name/value lists from an XMLArchive, and the getters and column properties
 * then expose them. The calls that set or read custom properties, send mail or fetch inventory
 * values each build a short tag-delimited string and pass it to Request.SendRequest. Failures are
 * logged through Request.RecordErrMsg, and progress is also logged when debugging was enabled at
 * construction. The monitor, server and acknowledgement calls go through APICalls instead.
 * Serialize must run first, because its compID is the fallback computer for several calls.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using ReqRespDNClient;

namespace MiveRex
{
    public class PSActScriptObj
    {
        /// <summary>
        /// Passed to SendRequest and RecordErrMsg so that log entries from this class can be told
        /// apart.
        /// </summary>
        const string MODULE_NAME = "PSActScriptObj";

        uint compID = 0;
        uint monID = 0;
        string monitorTypeStr = "";
        string monitorTitle = "";
        int escalationStep = 0;
        string monitorCustomMessage = "";
        string details = "";
        eMonitorStatus status = eMonitorStatus.msUNKNOWN;
        string group = "";
        string groupPath = "";
        string machine = "";
        string alias = "";
        string machineIP = "";
        string statusText = "";
        string inErrorStr = "";
        uint secondsInError = 0;
        long uniqueErrorID = 0;
        long ackedTime = 0;
        string ackedBy = "";
        uint actionType = 0;
        /// <summary>
        /// Set once by the constructor; when true, the outgoing requests also log their start and
        /// their successful completion, not just their failures.
        /// </summary>
        bool bDebugging = false;


        /// <summary>
        /// Each entry is one row of script results, mapping a column name such as "CurrentValue" or
        /// "State" to its text; the column properties read from it.
        /// </summary>
        public List<Dictionary<string, string>> scriptRows = new List<Dictionary<string, string>>();
        /// <summary>
        /// Each name maps to a list of strings; Serialize replaces the whole dictionary on every
        /// call.
        /// </summary>
        public Dictionary<string, List<string>> nameValues = new Dictionary<string, List<string>>();
        public long uniqueID = 0;

        public PSActScriptObj(bool bDebug)
        {
            bDebugging = bDebug;
        }

        /// <summary>
        /// Reads every field from the archive in a fixed order. Each key is followed by the default
        /// used for it, so the key order here has to match the order of the archive's contents.
        /// </summary>
        public void Serialize(XMLArchive arch)
        {
            arch.ReadFromArchive("compID", ref compID, 0);
            arch.ReadFromArchive("monID", ref monID, 0);
            arch.ReadFromArchive("m_monitorTypeStr", ref monitorTypeStr, "");
            // This second read targets monID again, so monID ends up holding whatever this read
            // leaves in it.
            arch.ReadFromArchive("m_monitorID", ref monID, 0);
            arch.ReadFromArchive("m_monitorTitle", ref monitorTitle, "");
            arch.ReadFromArchive("m_escalationStep", ref escalationStep, 0);
            arch.ReadFromArchive("m_monitorCustomMessage", ref monitorCustomMessage, "");
            arch.ReadFromArchive("m_resultDescription", ref details, "");
            arch.ReadFromArchive("m_status", ref status, 0);


            // The same count variable is reused for the script rows and then for the name/value
            // pairs.
            uint count = 0;
            uint i = 0;

            arch.ReadFromArchive("scriptRowCount", ref count, 0);

            // Clearing first means a repeated Serialize call replaces the rows rather than
            // appending to the earlier ones.
            scriptRows.Clear();
            for (i = 0; i < count; i++)
            {
                Dictionary<string, string> dct = new Dictionary<string, string>();

                // Every row is read under the same "row" key, once per counted item; with a count
                // of 0, the list stays empty.
                arch.ReadFromArchive("row", ref dct);

                scriptRows.Add(dct);
            }

            arch.ReadFromArchive("nvCount", ref count, 0);

            nameValues.Clear();
            for (i = 0; i < count; i++)
            {
                string name = "";
                arch.ReadFromArchive("first", ref name, "");
                List<string> value = new List<string>();
                arch.ReadFromArchive("second", ref value);
                // Assigning through the indexer means that a duplicate name keeps only the value
                // read last, without throwing.
                nameValues[name] = value;
            }

            arch.ReadFromArchive("m_uniqueErrorID", ref uniqueErrorID, 0);
            arch.ReadFromArchive("m_ackedTime", ref ackedTime, 0);
            arch.ReadFromArchive("m_ackedBy", ref ackedBy, "");

            arch.ReadFromArchive("group", ref group, "");
            arch.ReadFromArchive("groupPath", ref groupPath, "");
            arch.ReadFromArchive("machine", ref machine, "");
            arch.ReadFromArchive("alias", ref alias, "");
            arch.ReadFromArchive("machineIP", ref machineIP, "");
            arch.ReadFromArchive("statusText", ref statusText, "");
            arch.ReadFromArchive("secInError", ref secondsInError, 0);
            arch.ReadFromArchive("inErrorStr", ref inErrorStr, "");
            arch.ReadFromArchive("actType", ref actionType, 0);
        }

        /// <summary>
        /// Takes a 1-based row index: with three rows, index 3 reads scriptRows[2] and index 4
        /// returns "". A row without the key also yields "".
        /// </summary>
        private string Retrive_ScriptRows_Data(string keyName, int index)
        {
            string retVal = "";
            Dictionary<string, string> currentRow = null;

            if (scriptRows.Count < index)
                return retVal;

            currentRow = scriptRows[index - 1];

            if (currentRow.ContainsKey(keyName))
            {
                currentRow.TryGetValue(keyName, out retVal);
            }

            return retVal;
        }

        /// <summary>
        /// Collects the key's value from each row that has it, in row order. Rows without the key
        /// are skipped, so the array can be shorter than scriptRows and positions in different
        /// columns may not line up.
        /// </summary>
        private System.Array Retrive_ScriptRows_Column(string keyName)
        {
            List<string> retVal = new List<string>();
            string val;
            foreach (Dictionary<string, string> currentRow in scriptRows)
            {
                if (currentRow.ContainsKey(keyName))
                {
                    val = "";
                    currentRow.TryGetValue(keyName, out val);
                    retVal.Add(val);
                }
            }

            return retVal.ToArray(); 
        }

        //PUBLIC SETTER FUNCTIONS

        public void SetComputerCustomPropByID(int computerID, string propName, string propVal)
        {
            // A computerID of 0 falls back to the alert's own computer, taken from Serialize.
            if(0 == computerID)
                computerID = (int)compID;

            string resp = "";
            Request.rrCode reqCode = 0;
            Request req = new Request();

            // The name and value are inserted into the tags exactly as given; any failure is only
            // logged, with the return code and response, and nothing is returned to the caller.
            string request = string.Format("<TYPE>C</TYPE><ID>{0}</ID><NAME>{1}</NAME><VAL>{2}</VAL>",
                computerID, propName, propVal);
            if (!req.SendRequest((uint)Request.RequestCode.rrSetCustomInfo, request, ref resp, ref reqCode, true, MODULE_NAME))
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Failed to SetComputerCustomPropByID. [CID:{0}; NAME:{1}; VAL:{2}; RETURN CODE:{3}; DATA:{4}]", computerID, propName, propVal, reqCode, resp));
            }
        }

        //PUBLIC MONITOR FUNCTIONS

        public uint CompID { get { return compID; } }
        public uint MonID { get { return monID; } }

        public string MonitorType { get { return monitorTypeStr; } }
        public string MonitorTitle { get { return monitorTitle; } }
        public string Details { get { return details; } }
        public int EscalationStep { get { return escalationStep; } }
        public string MonitorMsg { get { return monitorCustomMessage; } }
        public eMonitorStatus Status { get { return status; } }

        public void SendMail(string toAddress, string fromAddress, string emailSubject, string emailBody)
        {
            string resp = "";
            Request req = new Request();
            Request.rrCode reqCode = 0;

            // Debug messages go through the same RecordErrMsg call as errors, so they land in the
            // same log.
            if (bDebugging)
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Sending Email [To: {0}; FROM: {1}]", toAddress, fromAddress));
            }

            // Subject and body are placed in the request but left out of every log line; only the
            // addresses and the return code are logged.
            if (!req.SendRequest((uint)Request.RequestCode.rrSendMail, string.Format("<TO>{0}</TO><FROM>{1}</FROM><SUBJECT>{2}</SUBJECT><BODY>{3}</BODY>",
                toAddress, fromAddress, emailSubject, emailBody), ref resp, ref reqCode, true, MODULE_NAME))
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Failed to Send Email [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, reqCode));
            }
            else if (bDebugging)
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Sending Email Complete [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, reqCode));
            }
        }

        //Return Inventory value for the computer - if 0 provided in the var - for the monitored computer else the one mentioned in parameter
        public string InventoryValue(uint propertyID, uint computerID = 0)
        {
            string resp = "";
            Request req = new Request();
            Request.rrCode reqCode = 0;

            // A computerID of 0 means the computer that raised the alert, as the comment above
            // says.
            if (0 == computerID)
                computerID = compID;

            if (bDebugging)
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Getting Inventory Value. [PropID:{0}; CompID:{1}]", propertyID, computerID));
            }

            if (!req.SendRequest((uint)Request.RequestCode.rrGetSystemInfo, string.Format("<PID>{0}</PID><CID>{1}</CID>",
                propertyID, computerID), ref resp, ref reqCode, true, MODULE_NAME))
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Failed to Get Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, reqCode, resp));
            }
            else if (bDebugging)
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Received Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, reqCode, resp));
            }

            // resp is returned whether or not the request succeeded; a failure shows up only in
            // the log, not as an exception.
            return resp;
        }

        /// <summary>
        /// The column properties return one array per column name, built fresh from scriptRows on
        /// each read, so changes made to a returned array are not kept.
        /// </summary>
        public System.Array CurrentValue
        {
            get
            {
                return Retrive_ScriptRows_Column("CurrentValue");
            }
        }

        public System.Array Extra1
        {
            get
            {
                return Retrive_ScriptRows_Column("Extra1");
            }
        }

        public System.Array Extra2
        {
            get
            {
                return Retrive_ScriptRows_Column("Extra2");
            }
        }

        public System.Array Item
        {
            get
            {
                return Retrive_ScriptRows_Column("Item");
            }
        }

        public System.Array ItemType
        {
            get
            {
                return Retrive_ScriptRows_Column("ItemType");
            }
        }

        public System.Array LimitValue
        {
            get
            {
                return Retrive_ScriptRows_Column("LimitValue");
            }
        }

        public System.Array State
        {
            get
            {
                return Retrive_ScriptRows_Column("State");
            }
        }

        //PUBLIIC GETTER FUNCTIONS
        public string Group { get { return group; } }
        public string GroupPath { get { return groupPath; } }
        public string Machine { get { return machine; } }
        public string MachineAlias { get { return alias; } }
        public string MachineIP { get { return machineIP; } }
        /// <summary>
        /// Returns the same field as CompID.
        /// </summary>
        public uint MachineID { get { return (compID); } }
        public uint SecondsInError { get { return (secondsInError); } }
        public string StatusText { get { return statusText; } }
        public string TimeInErrorStr { get { return inErrorStr; } }

        public long AlertID { get { return (uniqueErrorID); } }

        /// <summary>
        /// Converts the stored acknowledgement time through Conversion each time the property is
        /// read; the stored value itself is never changed.
        /// </summary>
        public DateTime AckedTime
        {
            get
            {
                Conversion conv = new Conversion();
                return conv.Time_tToDateTime(ackedTime);
            }
        }

        public string AckedBy { get { return (ackedBy); } }
        public uint ActionType { get { return (actionType); } }
        /// <summary>
        /// Returns the same field as ActionType.
        /// </summary>
        public uint AlertType { get { return (actionType); } }

        /// <summary>
        /// Looks up a custom property by monitor ID: the request sends monID with an object type of
        /// 1 and the property name. As in InventoryValue, resp is returned even when the request
        /// fails, and the failure is only logged.
        /// </summary>
        public string CustomProp(string custPropName)
        {
            string resp = "";
            Request req = new Request();
            Request.rrCode reqCode = 0;

            if (bDebugging)
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Custom Prop Request [MONID:{0}; CUSTPROPNAME:{1}]", monID, custPropName));
            }

            if (!req.SendRequest((uint)Request.RequestCode.rrSetCustomInfo, string.Format("<OID>{0}</OID><OT>1</OT><NAME>{1}</NAME>",
                monID, custPropName), ref resp, ref reqCode, true, MODULE_NAME))
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Failed to Get Custom Value for CustomProp. [MONID:{0}; CUSTPROPNAME:{1}; RETURN CODE:{2}]", monID, custPropName, reqCode));
            }
            else if (bDebugging)
            {
                Request.RecordErrMsg(MODULE_NAME, string.Format("Custom Prop Request Complete [MONID:{0}; CUSTPROPNAME:{1}; RETURN CODE:{2}]", monID, custPropName, reqCode));
            }

            return resp;
        }

        public string ProdVer
        {
            get
            {
                string retVal = "";

                // Reports the file version of the assembly that contains this class, not the
                // version of the calling process.
                System.Reflection.Assembly asemb = System.Reflection.Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asemb.Location);
                retVal = fvi.FileVersion.ToString();

                return retVal;

            }

        }

        public Hashtable GetMonitorList(int compID = -1)
        {
            Hashtable retVal = new Hashtable();

            // -1 selects the alert's computer.
            if (compID == -1)
                compID = Convert.ToInt32(this.MachineID);

            try
            {
                APICalls apiCalls = new APICalls();
                // The alert's machine name is passed along with the computer ID, whichever
                // computer was asked for.
                retVal = apiCalls.CreateMonitorList(compID, this.machine);
            }
            catch(Exception ex)
            {
                string tmp = ex.ToString();
            }

            return retVal;
        }

        public Hashtable GetServerList(int groupID = -1, int includeChildGroups = -1)
        {
            Hashtable retVal = new Hashtable();

            // A -1 for either argument is replaced by 0 before the call; every other value is
            // passed on as given.
            if (groupID == -1)
                groupID = 0;

            if (includeChildGroups == -1)
                includeChildGroups = 0;

            try
            {
                APICalls apiCalls = new APICalls();
                retVal = apiCalls.CreateServerList(groupID, includeChildGroups, this.machine);
            }
            catch (Exception ex)
            {
                string tmp = ex.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// The ackedBy parameter hides the field of the same name, so the field is neither read nor
        /// changed here. Exceptions are caught and discarded, so a failed acknowledgement is not
        /// reported to the caller.
        /// </summary>
        public void AcknowledgeAlert(long errID, int ackAlerts, string ackedBy)
        {
            try
            {
                APICalls apiCalls = new APICalls();
                apiCalls.ackAlert(errID, ackAlerts, ackedBy);
            }
            catch (Exception ex)
            {
                string tmp = ex.ToString();
            }
        }
    }
}
