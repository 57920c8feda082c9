using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using ReqRespDNClient;

namespace PAWMI
{
    /// <summary>
    /// Runs the WMI query the server keeps under a DEXID (COMPUTER, NAMESPACE, WQL) through
    /// Get-WmiObject and sends the rows back under the same DEXID: ERRID and ERRINFO, then the list
    /// ROWS of name/value rows in the shape XMLArchive.GetNameValueArray reads.
    /// </summary>
    public class GetWMI
    {
        // each row goes out as one array of [name, value] pairs
        const string WMI_SCRIPT = "Get-WmiObject -ComputerName $computer -Namespace $namespace -Query $wql | ForEach-Object { ,@($_.PSObject.Properties | " +
            "Where-Object { $_.MemberType -in 'Property', 'NoteProperty' -and $_.Name -notlike '__*' } | ForEach-Object { ,@($_.Name, [string]$_.Value) }) }";

        public void HandleWMIRequest(string dexid)
        {
            if (null == dexid || 0 == dexid.Length)
            {
                Request.RecordErrMsg("GetWMI.HandleWMIRequest", "No DEXID");
                return;
            }

            uint errID = 0;
            string errInfo = "OK";
            string computer = "", wmiNamespace = "", wql = "";
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            try
            {
                // get the request
                Request req = new Request();
                string sResp = "";
                Request.rrCode rc = 0;
                if (!req.SendRequest((uint)reqRespCollapsedCommand.ReqService_SENDREQUEST_RetrieveWMIRequestXML,
                    string.Format("<DEXID>{0}</DEXID>", dexid), ref sResp, ref rc, true, "GetWMI-GetRequest"))
                {
                    errID = 1;
                    errInfo = string.Format("Failed to get the WMI request for DEXID {0}, code {1}", dexid, rc);
                }
                else
                {
                    XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
                    arch.SetXML(sResp);
                    arch.ReadFromArchive("COMPUTER", ref computer, ".");
                    arch.ReadFromArchive("NAMESPACE", ref wmiNamespace, "root\\cimv2");
                    arch.ReadFromArchive("WQL", ref wql, "");
                    Request.RecordErrMsg("GetWMI.HandleWMIRequest", string.Format("DEXID={0} COMPUTER={1} NAMESPACE={2} WQL={3}", dexid, computer, wmiNamespace, wql));

                    // run the query
                    Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
                    runspace.Open();
                    Pipeline pipeLine = runspace.CreatePipeline();
                    runspace.SessionStateProxy.SetVariable("computer", computer);
                    runspace.SessionStateProxy.SetVariable("namespace", wmiNamespace);
                    runspace.SessionStateProxy.SetVariable("wql", wql);
                    pipeLine.Commands.AddScript(WMI_SCRIPT);
                    Collection<PSObject> results = pipeLine.Invoke();
                    foreach (PSObject row in results)
                    {
                        Dictionary<string, string> names = new Dictionary<string, string>();
                        foreach (object pair in (object[])row.BaseObject)
                        {
                            object[] nv = (object[])pair;
                            names[Convert.ToString(nv[0])] = Convert.ToString(nv[1]);
                        }
                        rows.Add(names);
                    }

                    // an unreachable computer, a bad namespace or query come back as errors
                    StringBuilder errors = new StringBuilder();
                    while (!pipeLine.Error.EndOfPipeline)
                    {
                        PSObject value = pipeLine.Error.Read() as PSObject;
                        ErrorRecord r = (null != value) ? value.BaseObject as ErrorRecord : null;
                        if (null != r) errors.AppendLine(r.Exception.Message);
                    }
                    if (0 != errors.Length)
                    {
                        errID = 2;
                        errInfo = errors.ToString().Trim();
                    }
                    pipeLine.Dispose();
                    runspace.Close();
                    runspace.Dispose();
                }
            }
            catch (Exception ex)
            {
                Request.RecordErrMsg("GetWMI.HandleWMIRequest", string.Format("Exception: {0}, Stack={1}", ex.Message, ex.StackTrace));
                errID = 3;
                errInfo = string.Format("Failed to query WMI on {0}. {1}", computer, ex.Message);
            }
            if (0 != errID) Request.RecordErrMsg("GetWMI.HandleWMIRequest", errInfo);

            // send the rows back
            XMLArchive pa = new XMLArchive(eXMLArchiveMode.xamWRITE);
            pa.WriteToArchive("ERRID", errID);
            pa.WriteToArchive("ERRINFO", errInfo);
            using (new XMLStartElement(pa, "ROWS"))
            {
                pa.WriteToArchive("count", (uint)rows.Count);
                foreach (Dictionary<string, string> names in rows)
                {
                    using (new XMLStartElement(pa, "Obj-Item"))
                    {
                        pa.WriteToArchive("Item_count", (uint)names.Count);
                        foreach (KeyValuePair<string, string> nv in names)
                        {
                            pa.WriteToArchive("first", nv.Key);
                            pa.WriteToArchive("second", nv.Value);
                        }
                    }
                }
            }
            Request reqOut = new Request();
            string sOut = "";
            Request.rrCode rcOut = 0;
            reqOut.SendRequest((uint)reqRespCollapsedCommand.ReqService_SENDREQUEST_WMIResultXMLPackage,
                string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexid, pa.GetXML()), ref sOut, ref rcOut, true, "GetWMI-SendResult");
        }
    }
}
