/*
 * Fetches a WMI query by DEXID and runs WMI_SCRIPT through MiveRex.PowerShell.RunScript with
 * computer, namespace and wql as variables. Each output item becomes a dictionary of property
 * names to string values. Once a DEXID is given, a result package is posted back whether the query
 * worked or not. ERRID is 0 on success, 1 when the query could not be fetched, 2 when the script
 * reported errors and 3 when an exception was thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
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
            // Without a DEXID there is nothing to post the result under, so the method only logs
            // and returns.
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
                // When this fetch fails, rc is the server's code for it and is put into errInfo;
                // the catch path is not involved.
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
                    // The "." default makes Get-WmiObject query the local computer, and root\cimv2
                    // is WMI's default namespace.
                    arch.ReadFromArchive("COMPUTER", ref computer, ".");
                    arch.ReadFromArchive("NAMESPACE", ref wmiNamespace, "root\\cimv2");
                    arch.ReadFromArchive("WQL", ref wql, "");
                    Request.RecordErrMsg("GetWMI.HandleWMIRequest", string.Format("DEXID={0} COMPUTER={1} NAMESPACE={2} WQL={3}", dexid, computer, wmiNamespace, wql));

                    // run the query; an unreachable computer, a bad namespace or query come back as errors
                    Dictionary<string, object> variables = new Dictionary<string, object>();
                    variables["computer"] = computer;
                    variables["namespace"] = wmiNamespace;
                    variables["wql"] = wql;
                    Collection<PSObject> results;
                    // RunScript catches its own failures and sets results to an empty collection
                    // before running, so the loop below runs even when the query failed.
                    string errors = MiveRex.PowerShell.RunScript(WMI_SCRIPT, variables, "GetWMI.HandleWMIRequest", out results);
                    foreach (PSObject row in results)
                    {
                        Dictionary<string, string> names = new Dictionary<string, string>();
                        // The script's leading commas keep each row and each pair as an array
                        // rather than letting the pipeline unroll them; an item of any other shape
                        // makes these casts throw, which ends in the catch with ERRID 3.
                        foreach (object pair in (object[])row.BaseObject)
                        {
                            object[] nv = (object[])pair;
                            // A later property with the same name overwrites the earlier value in
                            // the row.
                            names[Convert.ToString(nv[0])] = Convert.ToString(nv[1]);
                        }
                        rows.Add(names);
                    }
                    // Script errors set ERRID 2, but the rows already read still go out with them.
                    if (0 != errors.Length)
                    {
                        errID = 2;
                        errInfo = errors;
                    }
                }
            }
            catch (Exception ex)
            {
                Request.RecordErrMsg("GetWMI.HandleWMIRequest", string.Format("Exception: {0}, Stack={1}", ex.Message, ex.StackTrace));
                errID = 3;
                // The computer name is "" here if the exception came before the request XML was
                // read.
                errInfo = string.Format("Failed to query WMI on {0}. {1}", computer, ex.Message);
            }
            // Success was already logged with the query details, so only a failing cause is logged
            // again here.
            if (0 != errID) Request.RecordErrMsg("GetWMI.HandleWMIRequest", errInfo);

            // send the rows back
            XMLArchive pa = new XMLArchive(eXMLArchiveMode.xamWRITE);
            pa.WriteToArchive("ERRID", errID);
            pa.WriteToArchive("ERRINFO", errInfo);
            // For example, one row {Name: "C:", Size: "100"} is written as ROWS with count 1 and
            // one Obj-Item with Item_count 2 and two first/second pairs.
            MiveRex.PowerShell.WriteNameValueArray(pa, "ROWS", rows);
            Request reqOut = new Request();
            string sOut = "";
            Request.rrCode rcOut = 0;
            reqOut.SendRequest((uint)reqRespCollapsedCommand.ReqService_SENDREQUEST_WMIResultXMLPackage,
                string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexid, pa.GetXML()), ref sOut, ref rcOut, true, "GetWMI-SendResult");
        }
    }
}
