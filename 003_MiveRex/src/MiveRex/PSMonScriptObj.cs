/*
 * Gives a monitoring script one object, bound at construction to a computer name, machine ID and
 * monitor ID, through which it talks to the service. Most methods build a small tag-delimited
 * payload and send it with Request.SendRequest under a numeric or Request.RequestCode request
 * code; where a value is wanted, they return the reply text. A failed send is logged with
 * Request.RecordErrMsg, not thrown, and bDebugging adds logging around each call. The script
 * reports its outcome by setting Details and FireActions and calling ReportResults, which appends
 * them to multiResults. GetMonitorList and GetServerList hand off to APICalls and return its
 * Hashtables.
 */
using System;
//Reference all the Types used in my script
using ReqRespDNClient;

namespace MiveRex
{
    public class PSMonScriptObj
    {
        //Members
        private String m_compName;
        private UInt32 m_compID;
        /// <summary>
        /// m_monID is exposed only through the private MonID, so scripts cannot read it; requests
        /// for stat IDs, stored values and custom properties carry it in a MONID or OID tag.
        /// </summary>
        private UInt32 m_monID;
        //Accessors
        public string  ComputerName    { get { return m_compName ; } }
        public UInt32 MachineID     { get { return m_compID ;  } }
        private UInt32 MonID         { get { return m_monID ; } }
         
        public String Details = "";
        public bool FireActions = false;
        public bool bDebugging = false;
        /// <summary>
        /// Each ReportResults call appends one (Details, FireActions) pair; nothing in this class
        /// clears the list.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.String, System.Boolean>> multiResults = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.String, System.Boolean>>();

        public PSMonScriptObj(String name, UInt32 compID, UInt32 monID, bool bDebug)
        {
            this.m_compName = name;
            this.m_compID = compID;
            this.m_monID = monID;
            this.bDebugging = bDebug;
        }


        //Stat-Related Methods
        public UInt32 GetStatID(String name)        {
			// request starts as "0" so that, when the send leaves it untouched, the conversion at
			// the end returns 0; a non-numeric reply makes Convert.ToUInt32 throw, and that
			// exception is not caught here.
			String request = "0";
			Request lReq = new Request();
			Request.rrCode lcode = 0;
			if(bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Requesting STATID [MONID:{0}; NAME:{1}; STATID:{2}]", MonID, name, request));
			}

			if(!lReq.SendRequest(248u, String.Format("<MONID>{0}</MONID><STATNAME>{1}</STATNAME>", MonID, name), ref request, ref lcode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Can't Retrieve STATID [MONID:{0}; NAME:{1}; STATID:{2}; RETURN CODE:{3}]", MonID, name, request, lcode)); 
			}
			else
			{
				if(bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", String.Format("Retrieved STATID [MONID:{0}; NAME:{1}; STATID:{2}; RETURN CODE:{3}]", MonID, name, request, lcode));
				}
			}
		    return Convert.ToUInt32(request);
        }
        public void RecordStat(UInt32 statID, float objectValue)
		{
			String request = "";
			Request lReq = new Request();
			Request.rrCode lCode = 0;

			
			if(bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Sending Data from RecordStat [MONID:{0}; STATID:{1}]", MonID, statID));
			}
			// Both values are turned into text with Convert.ToString, which uses the current
			// culture, so 1.5 may be sent as "1,5" under a culture with a comma decimal separator.
			if(!lReq.SendRequest(249u, String.Format("<STATID>{0}</STATID><VAL>{1}</VAL>", Convert.ToString(statID), Convert.ToString(objectValue)), ref request, ref lCode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Send Data from RecordStat. [MONID:{0}; STATID:{1}; RETURN CODE:{2}]", MonID, statID, lCode)); 
			}
			else
			{
				if(bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", String.Format("Sent Data from RecordStat. [MONID:{0}; STATID:{1}; RETURN CODE:{2}]", MonID, statID, lCode));
				}
			}
		}
		/// <summary>
		/// Reads back, by code 250, a value keyed by the same MONID and NAME pair that StoreValue
		/// writes with code 251; the reply text is returned as the send left it, even when the send
		/// failed.
		/// </summary>
		public String GetValue(String name)
		{
			String request = "";
			Request lReq = new Request();
			Request.rrCode lCode = 0;

			//we get the stored value with the monitor name of the given saved value
			if(bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Getting Stored Value for GetValue. [MONID:{0}; NAME:{1}; DATA:{2}]", MonID, name, request));
			}
			if(!lReq.SendRequest(250u, String.Format("<MONID>{0}</MONID><NAME>{1}</NAME>", MonID, name), ref request, ref lCode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Get Stored Value for GetValue. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, lCode, request)); 
			}
			else
			{
				if( bDebugging )
				{
					Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Stored Value for GetValue. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, lCode, request));
				}
			}
			return request;
		}
		
		// <Summary>
		// Set the custom property with name propName and value propValue for the
		// computer with ID computerID
		// <Parameters>
		// computerID = 0 will set the custom property for the computer being monitored.
		// </Summary>
		public void SetComputerCustomPropByID(Int32 computerID, String propName, String propVal)
		{
			// 0 selects this object's own computer; m_compID is cast to Int32, so an ID above
			// Int32.MaxValue becomes negative.
			if(0 == computerID)
				computerID = (Int32)m_compID;

			String request = "";
			Request.rrCode lcode = 0;
			Request r = new Request();

			// The payload names the target with TYPE C and ID; success is not logged, even when
			// bDebugging is set.
			if( !r.SendRequest((uint)Request.RequestCode.rrSetCustomInfo, String.Format("<TYPE>C</TYPE><ID>{0}</ID><NAME>{1}</NAME><VAL>{2}</VAL>", computerID, propName, propVal), ref request, ref lcode, true, "PSMonScriptObj"))
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to SetComputerCustomPropByID. [CID:{0}; NAME:{1}; VAL:{2}; RETURN CODE:{3}; DATA:{4}]", computerID, propName, propVal, lcode, request));
		}


		/// <summary>
		/// Sends under rrSetCustomInfo with the monitor ID as OID and OT fixed at 1, and returns
		/// request as the send left it.
		/// </summary>
		public String CustomProp(String name)
		{
			String request = "";
			Request lReq = new Request();
			Request.rrCode lCode = 0;

			//we get the custom property with the monitor name of the given property name
			if(bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Getting Custom Value for CustomProp. [MONID:{0}; NAME:{1}; DATA:{2}]", MonID, name, request));
			}
			if(!lReq.SendRequest((uint)Request.RequestCode.rrSetCustomInfo, String.Format("<OID>{0}</OID><OT>1</OT><NAME>{1}</NAME>", MonID, name), ref request, ref lCode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Get Custom Value for CustomProp. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, lCode, request)); 
			}
			else
			{
				if( bDebugging )
				{
					Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Custom Value for CustomProp. [MONID:{0}; NAME:{1}; RETURN CODE:{2}; DATA:{3}]", MonID, name, lCode, request));
				}
			}
		   
			return request;
		}
		//This function needs to be called by the monitor to report the results
		//of the monitoring.  There has to just be one final call made to this function
		//With the one pair that you actually want to track
		public void ReportResults()
		{
		   // Details and FireActions are copied into a new pair at call time, so later changes to
		   // them do not alter an entry already added; calling twice adds two entries.
		   System.Collections.Generic.KeyValuePair<string, bool> pair = new
		   System.Collections.Generic.KeyValuePair<string,bool>(Details, FireActions);
		   multiResults.Add(pair);
		}
        public String InventoryValue(UInt32 propertyID, UInt32 computerID = 0)
        {
			String request = "";
			Request lReq = new Request();
			Request.rrCode lCode = 0;

            // Default 0 selects the monitored computer (m_compID), the same rule
            // SetComputerCustomPropByID applies.
            if(0 == computerID)
                computerID = m_compID;
			if(bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Getting Inventory Value. [PropID:{0}; CompID:{1}]", propertyID, computerID));
			}
			if(!lReq.SendRequest((uint)Request.RequestCode.rrGetSystemInfo, String.Format("<PID>{0}</PID><CID>{1}</CID>", propertyID, computerID), ref request, ref lCode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Get Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, lCode, request)); 
			}
			else
			{
				if( bDebugging )
				{
					Request.RecordErrMsg("PSMonScriptObj", String.Format("Received Inventory Value. [PropID:{0}; CompID:{1}; RETURN CODE:{2}; DATA:{3}]", propertyID, computerID, lCode, request));
				}
			}
		   
			return request;
        }
        /// <summary>
        /// Only hands the message to the service under rrSendMail; the body is placed between the
        /// tags as given, and nothing is returned to the caller.
        /// </summary>
        public void SendMail(String toAddress, String fromAddress, String emailSubject, String emailBody)
        {
			String request = "";
			Request lReq = new Request();
			Request.rrCode lCode = 0;

			if(bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Sending Email Inforamtion. [TO:{0}; FROM:{1}]", toAddress, fromAddress));
			}
			if(!lReq.SendRequest((uint)Request.RequestCode.rrSendMail, String.Format("<TO>{0}</TO><FROM>{1}</FROM><SUBJECT>{2}</SUBJECT><BODY>{3}</BODY>", toAddress, fromAddress, emailSubject, emailBody), ref request, ref lCode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Send Email Information to the service from SendMail. [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, lCode)); 
			}
			else
			{
				if(bDebugging)
				{
					Request.RecordErrMsg("PSMonScriptObj", String.Format("Sent Email Information to the service from SendMail. [TO:{0}; FROM:{1}; RETURN CODE:{2}]", toAddress, fromAddress, lCode));
				}
			}
        }
        public void StoreValue(String name, String value)
        {
			String request = "";
			Request lReq = new Request();
			Request.rrCode lCode = 0;

			if(bDebugging)
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Sending StoreValue to Service. [MONID:{0}; NAME:{1}]", MonID, name));
			}
			// The MONID and NAME tags here are the same keys GetValue sends, so a value stored
			// under a name can be read back by that name.
			if(!lReq.SendRequest(251u, String.Format("<MONID>{0}</MONID><NAME>{1}</NAME><VAL>{2}</VAL> ", MonID, name, value), ref request, ref lCode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", String.Format("Failed to Send StoreValue to Service. [MONID:{0}; NAME:{1}; RETURN CODE:{2}]", MonID, name, lCode)); 
			}
			else
			{
				if(bDebugging)
				{
			      Request.RecordErrMsg("PSMonScriptObj", String.Format("Sent StoreValue to Service. [MONID:{0}; NAME:{1}; RETURN CODE:{2}]", MonID, name, lCode));
				}
			}
        }
        /// <summary>
        /// Values 4 and 5 have no name; a reply carrying them still casts into the enum as an
        /// unnamed value.
        /// </summary>
        public enum MonitorStatusCodes
        {
            msUNKNOWN = 0,
            msOK = 1,
            msALERT = 2,
            msERROR = 3,
            msDISABLED = 6
        }
        /// <summary>
        /// computerName and monitorName come from the arguments, not from this object; value goes
        /// out as the MTy field tagged with "eMonitorType", and a failed send returns msUNKNOWN.
        /// </summary>
        public PSMonScriptObj.MonitorStatusCodes GetMonitorStatus(String computerName, String monitorName, int value)
        {
			String request = "";
			PSMonScriptObj.MonitorStatusCodes mscRetVal = MonitorStatusCodes.msUNKNOWN;
			Request lReq = new Request();
			Request.rrCode lCode = 0;
            XMLArchive xmlOut = new XMLArchive(eXMLArchiveMode.xamWRITE);

            xmlOut.WriteToArchive("OC", computerName);
            xmlOut.WriteToArchive("OSGuess", "");
            xmlOut.WriteToArchive("MT", monitorName);
            xmlOut.WriteToArchive("MTy",Convert.ToString(value), "eMonitorType");

			if (!lReq.SendRequest(202u, xmlOut.GetXML(), ref request, ref lCode, true, "PSMonScriptObj"))
			{
				Request.RecordErrMsg("PSMonScriptObj", "Failed to send value to the service to save.");
			}
			else
			{
                string startSearch = "<STAT>";
				string endSearch = "</STAT>";
				string requestTrimmed = "";
				// The status is the text between the first <STAT> and the next </STAT>: for a
				// reply "<R><STAT>2</STAT></R>", requestTrimmed is "2</STAT></R>", which yields 2,
				// msALERT. If </STAT> is missing, Substring gets length -1 and throws, uncaught
				// here.
				requestTrimmed = request.Substring(request.IndexOf(startSearch) + startSearch.Length);
                mscRetVal = (MonitorStatusCodes)Convert.ToUInt16(requestTrimmed.Substring(0, requestTrimmed.IndexOf(endSearch)));
			}
            return mscRetVal;
        }

        /// <summary>
        /// Returns CreateMonitorList's table as is; a failed API call arrives as an entry whose key
        /// is the error text and whose value is null.
        /// </summary>
        public System.Collections.Hashtable GetMonitorList(int compID = -1)
        {
            System.Collections.Hashtable hashtable = new System.Collections.Hashtable();
            // -1 selects this monitor's computer.
            if(compID == -1)
                compID = Convert.ToInt32(MachineID);
            try
            {
                APICalls apiCalls = new APICalls();
                hashtable = apiCalls.CreateMonitorList(compID, ComputerName); 
            }
            catch (System.Exception exception)
            {
                String error = exception.ToString();
            }
            return hashtable;
        }

        public System.Collections.Hashtable GetServerList(int groupID = -1, int includeChildGroups = -1)
        {
            System.Collections.Hashtable hashtable = new System.Collections.Hashtable();
            // Both -1 defaults become 0, so a call with no arguments sends GID=0 and ALL=0.
            if(groupID == -1)
                groupID = 0;
            if(includeChildGroups == -1)
                includeChildGroups = 0;
            try
            {
                 APICalls apiCalls = new APICalls();
                 hashtable = apiCalls.CreateServerList(groupID, includeChildGroups, ComputerName); 
            }
            catch (System.Exception exception)
            {
                string error = exception.ToString();
            }
            return hashtable;
        }
    }
}
