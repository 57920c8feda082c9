/*
 * Runs as a helper process for a parent program. It takes commands from a named shared-memory
 * region and answers each one at once with a 4-byte key or status, while the real work runs on
 * thread-pool threads. Main parses the command line, builds the shared region and three named
 * events, and writes a "GO <pid>" greeting. It then loops: wait for data-available, read the
 * command, write the reply, set done. A normal command gets a fresh random key that ProcessReq
 * later fills in m_returnValues, and the parent polls that key with a RETCODE command. Timers and
 * the parent's exit drive shutdown through StartShutdown, and the loop ends only once no worker is
 * still running; the handlers share m_esxHostMap and m_pdfInProgress under locks so they can reuse
 * connections and renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Cache;
using MiveRex.MMF;
using System.Diagnostics;
using System.Timers;
using NAudio.Wave;
using System.Net.Security;
using System.Web;
using CommandLine.Utility;
using System.Collections;
using System.Drawing.Imaging;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using VMWareClient;
using ReqRespDNClient;
using PAWMI;
using EvoPdf;
using System.Text.RegularExpressions;

namespace MiveRex
{
    /// <summary>
    /// All state is static and shared by the main loop, the timer callbacks and the pool workers,
    /// so every dictionary access below is wrapped in a lock on that dictionary itself.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Created in Main with the size and name passed by the parent. The single view
        /// m_dataStream covers the whole region and carries both the incoming command text and the
        /// 4-byte reply written back at offset 0.
        /// </summary>
        static MemoryMappedFile m_mmf = new MemoryMappedFile();
        public static MapViewStream m_dataStream = null;
        /// <summary>
        /// Cleared by StartShutdown. Once it is false the main loop stops accepting new work, but
        /// it keeps running until inProgressRequests reaches zero.
        /// </summary>
        private static bool bKeepRunning = true;
        private static EventWaitHandle shuttingDownNotification = null;
        /// <summary>
        /// Changed only through Interlocked: Main raises it before a request is queued and
        /// ProcessReq lowers it at its end.
        /// </summary>
        private static int inProgressRequests = 0;
        /// <summary>
        /// Keyed by the upper-cased URL plus output extension. Each entry says whether a render is
        /// still running, where its output went and when it last finished, so identical requests
        /// can wait for an earlier result or copy it.
        /// </summary>
        static Dictionary<string, ReportStatus> m_pdfInProgress = new Dictionary<string, ReportStatus>();
        /// <summary>
        /// Maps each reply key handed to the parent to the handler's result. uint.MaxValue marks a
        /// request that is still running, and ProcessReq replaces it with the handler's value or
        /// EXCEPTION_RET_CODE. Entries are added and updated here but not removed, so a key can be
        /// polled any number of times.
        /// </summary>
        static Dictionary<uint, uint> m_returnValues = new Dictionary<uint, uint>();
        /// <summary>
        /// Result stored for a request whose parsing or handler threw an exception.
        /// </summary>
        const uint EXCEPTION_RET_CODE = 0xFFFE1C7B;
        /// <summary>
        /// Connected VMWareHost objects cached by the caller-supplied CID. A worker removes its
        /// host from the map while using it and puts it back afterwards, so two workers never share
        /// one connection object.
        /// </summary>
        static Dictionary<uint, VMWareHost> m_esxHostMap = new Dictionary<uint, VMWareHost>();
        /// <summary>
        /// Set when the ninth argument is exactly "D"; it is only passed on to the PowerShell
        /// handlers.
        /// </summary>
        static bool bDebugging = false;

        /// <summary>
        /// Fires every 15 minutes, since System.Timers.Timer repeats by default, and asks for a
        /// graceful shutdown. New commands are then refused, while queued work and RETCODE polls
        /// are still served.
        /// </summary>
        static void opTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            Request.RecordErrMsg("MiveRex", "Timed out -- trying to shut down");
            StartShutdown(false);
        }

        /// <summary>
        /// Fires after the configured number of minutes and ends the process at once with exit code
        /// 1, whatever work is still running.
        /// </summary>
        static void forceShutdownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Request.RecordErrMsg("MiveRex", "Final time out -- forcing shut down");
            StartShutdown(true);
        }

        /// <summary>
        /// Sent every 2 minutes; the response text and code are ignored, because only the traffic
        /// itself matters.
        /// </summary>
        static void sessionKeepAlive_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Keeps the Session alive for connections longer than 20 mins
            Request r = new Request();
            string sResp = "";
            Request.rrCode rc = 0;

            r.SendRequest((uint)reqRespCollapsedCommand.ReqService_SENDREQUEST_KeepAlive, "",
                ref sResp, ref rc, true, "sessionKeepAlive_Elapsed");
        }

        /// <summary>
        /// Raised only because Main sets EnableRaisingEvents on the parent; the helper then exits
        /// immediately.
        /// </summary>
        static void parentProcess_Exited(object sender, EventArgs e)
        {
            Request.RecordErrMsg("MiveRex", "Parent shutdown -- shutting down NOW");
            StartShutdown(true);
        }

        /// <summary>
        /// Signals the named shutdown event so the parent learns of the shutdown, then drops the
        /// reference so it is not signalled again. A fast shutdown calls Environment.Exit, which
        /// ends the process without waiting for queued workers or the main loop. This is called
        /// from timer threads while Main is still looping.
        /// </summary>
        static void StartShutdown(bool bFastShutdown)
        {
            if (null != shuttingDownNotification) shuttingDownNotification.Set();
            shuttingDownNotification = null;
            bKeepRunning = false;
            if (bFastShutdown) Environment.Exit(1);
        }

        /// <summary>
        /// Expects at least 13 positional arguments: host, port, shared-region size, region name,
        /// data-available event, done event, shutdown event, parent PID, debug flag, log path, log
        /// size limit, thread cap and force-kill minutes. A missing argument, or a non-numeric
        /// value given to a Convert call, throws before any shared object exists.
        /// </summary>
        static void Main(string[] args)
        {
            // The startup timing string records the seconds component of each elapsed span (0 to
            // 59), and is written to the log once the timers are running.
            DateTime startMain = DateTime.Now;
            string sStartupTiming = "";

            // turn on exception handling
            sStartupTiming += string.Format("TS:{0} ", (DateTime.Now - startMain).Seconds);
            Request.EnableExceptionHandling();

            // basic setup
            sStartupTiming += string.Format("EEH:{0} ", (DateTime.Now - startMain).Seconds);
            // These ServicePointManager settings are process-wide, so they apply to every later
            // HttpWebRequest, including Request's calls and DownloadPage. An idle time of -1 keeps
            // idle connections open without limit. Disabling Expect100Continue sends request
            // bodies without waiting for a 100 response, and disabling Nagle sends small packets
            // without delay.
            ServicePointManager.MaxServicePointIdleTime = -1;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(Request.ValidateServerCertificate);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            sStartupTiming += string.Format("SPM:{0} ", (DateTime.Now - startMain).Seconds);

            // get command-line parameters
            Request.sHostServer = args[0];
            Request.sPort = Convert.ToUInt16(args[1]);
            uint maxDataLen = Convert.ToUInt32(args[2]);
            string mmfName = args[3];
            string helperToProgramDataAvailEvt = args[4];
            string programToHelperProcCompEvt = args[5];
            string helperShuttingDownEvt = args[6];
            int myParentPID = Convert.ToInt32(args[7]);
            string debugFlag = args[8];
            if ("D" == debugFlag) bDebugging = true;
            Request.sLogFilePath = args[9];
            // TryParse leaves 0 when the text is not a number, so a bad value and an explicit 0
            // both give the 20,000,000-byte default.
            int.TryParse(args[10], out Request.sMaxLogFileSize);
            if (0 == Request.sMaxLogFileSize) Request.sMaxLogFileSize = 20000000;  // 20 MB
            uint nMaxThreads = Convert.ToUInt32(args[11]);
            uint nForceKillTimer = Convert.ToUInt32(args[12]);
            // Zero selects the defaults of 20 threads and 30 minutes. The same cap is applied to
            // worker and I/O completion threads, and it bounds how many requests run at once. Each
            // successful request also holds its thread for 10 s after finishing.
            if (0 == nMaxThreads) nMaxThreads = 20;
            if (0 == nForceKillTimer) nForceKillTimer = 30;
            ThreadPool.SetMaxThreads((int)nMaxThreads, (int)nMaxThreads);

            sStartupTiming += string.Format("maxT:{0} kTM:{1} ", nMaxThreads, nForceKillTimer);

            // shutdown timers
            System.Timers.Timer opTimeout = null;
            // 15 * 60 * 1000 = 900,000 ms.
            opTimeout = new System.Timers.Timer(15 * 60 * 1000);
            opTimeout.Elapsed += new ElapsedEventHandler(opTimeout_Elapsed);
            opTimeout.Start();

            System.Timers.Timer forceShutdownTimer = null;
            // Computed in uint milliseconds; the default of 30 gives 30 * 60 * 1000 = 1,800,000
            // ms.
            forceShutdownTimer = new System.Timers.Timer(nForceKillTimer * 60 * 1000);
            forceShutdownTimer.Elapsed += new ElapsedEventHandler(forceShutdownTimer_Elapsed);
            forceShutdownTimer.Start();

            System.Timers.Timer sessionKeepAlive = new System.Timers.Timer(2 * 60 * 1000);
            sessionKeepAlive.Elapsed += new ElapsedEventHandler(sessionKeepAlive_Elapsed);
            sessionKeepAlive.Start();

            sStartupTiming += string.Format("PCL:{0} ", (DateTime.Now - startMain).Seconds);
            Request.RecordErrMsg("Helper", string.Format("Helper starting up - {0}, ver={1}, log={2}",
                helperToProgramDataAvailEvt, Assembly.GetExecutingAssembly().GetName().Version, sStartupTiming));

            // Setup the data buffer for communication with the parent using memory-mapped file (shared memory).
            m_mmf.Create(maxDataLen, mmfName);
            m_dataStream = m_mmf.MapView(MapAccess.FileMapAllAccess, 0, maxDataLen);

            // set event handles used to sync with parent
            EventWaitHandle h_dataAvailable = new EventWaitHandle(false, EventResetMode.AutoReset, helperToProgramDataAvailEvt);
            EventWaitHandle h_done = new EventWaitHandle(true, EventResetMode.AutoReset, programToHelperProcCompEvt);
            shuttingDownNotification = new EventWaitHandle(false, EventResetMode.AutoReset, helperShuttingDownEvt);

            // kill oneself of the parent program terminates -- should NOT get this message due to the Exit event handler of the parent!
            Process parent = Process.GetProcessById(myParentPID);
            parent.EnableRaisingEvents = true;
            parent.Exited += new EventHandler(parentProcess_Exited);

            // send a "GO" message to the parent
            string startupMsg = string.Format("GO {0}\0\0", Process.GetCurrentProcess().Id);
            byte[] buffer = Encoding.Unicode.GetBytes(startupMsg);
            m_dataStream.Write(buffer, 0, buffer.Length);

            // halt bkground processing while the user does work
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

            // loop, processing requests from the parent
            string sTime = "";
            // After shutdown is requested the loop keeps serving until every in-progress request
            // finishes. The 5-second wait timeout lets it re-check this condition even when the
            // parent sends nothing.
            while (bKeepRunning || inProgressRequests > 0)
            {
                // wait for the data-available signal from the parent
                if (!h_dataAvailable.WaitOne(new TimeSpan(0, 0, 5), false))
                {
                    // nothing arrived yet -- check the loop condition again
                    continue;
                }

                sTime = "";
                DateTime start = DateTime.Now;

                // read the command from the parent process
                m_dataStream.Seek(0, SeekOrigin.Begin);
                // The full region is read and decoded as UTF-16, then trailing NULs are trimmed,
                // so the command text ends where the NUL padding begins.
                byte[] dataBuffer = new byte[maxDataLen];
                m_dataStream.Read(dataBuffer, 0, (int)maxDataLen);
                string cmd = Encoding.Unicode.GetString(dataBuffer);
                cmd = cmd.TrimEnd('\0');

                sTime += string.Format("Read:{0}ms ", DateTime.Now.Subtract(start).TotalMilliseconds);

                // determine the address where to write the return code
                uint nReturnCodeKey = uint.MaxValue;
                // nReturnCodeKey stays uint.MaxValue for a RETCODE with no '|' part, which the
                // parent reads the same as "still running". A RETCODE command carries the caller's
                // PID as its second space-separated word and the key after '|'. The PID word must
                // be a bare number, so "RETCODE 1234 |5678" parses to PID 1234 and key 5678, while
                // in "RETCODE 1234|5678" the word "1234|5678" cannot be converted.
                if ( (cmd.Length > 7) && (cmd.Substring(0, 7) == "RETCODE") )
                {
                    // this is a RETCODE request - which means that the original process
                    // is polling for status on it's command
                    string[] retCodeWords = cmd.Split(' ');

                    // check for a mismatch (happens sometimes)
                    int nPIDCaller = Convert.ToInt32(retCodeWords[1]);
                    // A poll for another PID gets no reply and no h_done. The data-available event
                    // is set again so the command stays pending for another waiter on the same
                    // event, and the 1-second sleep keeps this loop from taking it straight back.
                    if (nPIDCaller != Process.GetCurrentProcess().Id)
                    {
                        // we got a command for someone else
                        Request.RecordErrMsg("Helper", string.Format("Skipping RETCODE request for PID {0}",
                            nPIDCaller));
                        h_dataAvailable.Set();
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    // get the retval
                    string[] retCodeParts = cmd.Split('|');
                    if (retCodeParts.Length > 1)
                    {
                        uint nReturnCodeCallerKey = Convert.ToUInt32(retCodeParts[1]);
                        lock (m_returnValues)
                        {
                            // A known key returns its stored value: uint.MaxValue while the worker
                            // runs, then the handler's result. An unknown key returns 0xFFFFFFFE.
                            if (m_returnValues.ContainsKey(nReturnCodeCallerKey)) nReturnCodeKey = m_returnValues[nReturnCodeCallerKey];
                            else nReturnCodeKey = 0xFFFFFFFE;
                        }
                    }

                    sTime += string.Format("GetRetCode:{0}ms ", DateTime.Now.Subtract(start).TotalMilliseconds);
                }
                else
                {
                    // check for a shutdown request -- don't want to process new commands if one came in
                    if (!bKeepRunning)
                    {
                        // signal the parent to come get the response
                        h_dataAvailable.Set();
                        // During shutdown a new command gets no key and no h_done; the event is
                        // set again so the command stays pending. RETCODE polls above are still
                        // answered, so callers can collect results of work that is already
                        // running.
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    // this is a normal request -- set the return-code directory key
                    while (true)
                    {
                        // Random.Next returns 0 to int.MaxValue, so a key is at most 0x7FFFFFFF
                        // and can never equal uint.MaxValue or 0xFFFFFFFE. Zero is rejected, and a
                        // key already in the dictionary is drawn again. The key is reserved with
                        // uint.MaxValue inside the lock before the worker exists, so an early
                        // RETCODE poll sees "still running" rather than "unknown".
                        uint rand = 0;
                        while (0 == rand) rand = (uint)new Random().Next();  // make sure not zero
                        nReturnCodeKey = rand;

                        // need thread-safe access
                        lock (m_returnValues)
                        {
                            if (false == m_returnValues.ContainsKey(rand))
                            {
                                // mark it as in process
                                m_returnValues[nReturnCodeKey] = uint.MaxValue;
                                break;
                            }
                        }
                    }

                    sTime += string.Format("SetRetCode:{0}ms ", DateTime.Now.Subtract(start).TotalMilliseconds);

                    // start processing in background thread
                    Interlocked.Increment(ref inProgressRequests);
                    // inProgressRequests is raised before the item is queued, so the loop
                    // condition cannot see zero between queueing and the worker's start.
                    CallParam p = new CallParam();
                    p.cmd = cmd;
                    p.returnCodeKey = nReturnCodeKey;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessReq), p);

                    sTime += string.Format("Queue:{0}ms ", DateTime.Now.Subtract(start).TotalMilliseconds);
                }

                // write return code -- this must be instant to keep original process appropriately responsive
                byte[] arr = BitConverter.GetBytes(nReturnCodeKey);
                // The reply overwrites only the first 4 bytes, in the machine's byte order; on a
                // little-endian machine key 0x12345678 is written as 78 56 34 12. For a normal
                // command this is the new key, and for RETCODE it is the stored status.
                m_dataStream.Seek(0, SeekOrigin.Begin);
                m_dataStream.Write(arr, 0, 4);

                sTime += string.Format("Write:{0}ms ", DateTime.Now.Subtract(start).TotalMilliseconds);

                // signal the calling process -- work has been queued or return code is available
                h_done.Set();

                // Logs the step timings only when one pass took over 5 seconds.
                if (DateTime.Now.Subtract(start).TotalSeconds > 5) 
                    Request.RecordErrMsg("SLOW ", sTime);
            }

            if (null != shuttingDownNotification)
            {
                shuttingDownNotification.Set();
                shuttingDownNotification = null;
            }

            Request.RecordErrMsg("Helper", string.Format("Helper shutting down -- outstanding requests={0}",
                inProgressRequests));
        }

        /// <summary>
        /// Hides the value after a PW switch before the command is logged. The switch is one or two
        /// '-' or '/' characters, then PW in any case, then '=', ':' or whitespace. A quoted value
        /// is replaced whole, so -PW "a b" -USER x becomes -PW *** -USER x, and /pw:secret becomes
        /// /pw:***. A null command is returned as null.
        /// </summary>
        static string MaskPassword(string cmd)
        {
            if (null == cmd) return cmd;
            return Regex.Replace(cmd, @"([-/]{1,2}PW[=:\s]\s*)(""[^""]*""|\S+)", "$1***", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs on a pool thread with the CallParam queued by Main. The command has the form
        /// "NAME|arguments"; text without a '|' makes IndexOf return -1 and Substring throw, which
        /// ends in EXCEPTION_RET_CODE. The result is stored under the request's key, and the
        /// in-progress count is lowered on both the success and exception paths.
        /// </summary>
        static void ProcessReq(Object stateInfo)
        {
            string cmd = "{not set}";

            if (null != stateInfo)
            {
                CallParam p = (CallParam)stateInfo;
                try
                {
                    // dispatch the call based on the command
                    cmd = p.cmd;
                    int iPipe = cmd.IndexOf('|');
                    string[] cmdParts = new string[2];
                    cmdParts[0] = cmd.Substring(0, iPipe);
                    cmdParts[1] = cmd.Substring(iPipe + 1, cmd.Length - (iPipe + 1));

                    // parse all the arguments into a list, so they are proper for CommandLine
                    List<string> lFixedArgs = new List<string>();
                    // Splits the argument text on spaces and tabs outside double quotes. The quote
                    // characters stay in the token, and runs of separators produce no empty
                    // tokens. For -FILE "c:\a b.wav" -DEV 2 the tokens are -FILE, "c:\a b.wav",
                    // -DEV and 2. The '!' case takes no action, so that character stays in its
                    // token like any other.
                    string s = cmdParts[1];
                    int nArgStart = 0;
                    int i = 0;
                    int iEnd = s.Length;
                    bool bWithinQuotes = false;
                    while (i != iEnd)
                    {
                        switch (s[i])
                        {
                            case '"':
                                {
                                    bWithinQuotes = !bWithinQuotes;
                                    break;
                                }
                            case '!':
                                {
                                    // skip this char
                                    break;
                                }
                            case ' ':
                            case '\t':
                                {
                                    if (false == bWithinQuotes)
                                    {
                                        if ((i - nArgStart) > 0)
                                        {
                                            lFixedArgs.Add(s.Substring(nArgStart, i - nArgStart));
                                        }
                                        nArgStart = i + 1;
                                    }
                                    break;
                                }

                        }

                        i++;
                    }
                    if ((i - nArgStart) > 0)
                    {
                        lFixedArgs.Add(s.Substring(nArgStart, i - nArgStart));
                    }
                    Arguments cmdLine = new Arguments(lFixedArgs.ToArray());

                    // log the request
                    Request.RecordErrMsg("Helper.ProcessReq Start", 
                        string.Format("{0}, retKey:{1}", cmdParts[0], p.returnCodeKey));

                    // process based on command type
                    uint retToCaller = 0;
                    // Each handler's uint becomes the value a RETCODE poll returns. SETSSID only
                    // stores the session id and leaves 0. An unknown name gives 0xFFFFFFFE, the
                    // same value a poll for an unknown key returns.
                    switch (cmdParts[0])
                    {
                        case "CHART":
                            retToCaller = HandleChartRequest(cmdLine);
                            break;

                        case "WMI":
                            retToCaller = HandleWMIRequest(cmdLine);
                            break;

                        case "PDF":
                            retToCaller = HandlePDFRequest(cmdLine);
                            break;

                        case "PLAYWAVE":
                            retToCaller = HandlePlayWaveRequest(cmdLine);
                            break;

                        case "ESX":
                            retToCaller = HandleGetESXInfo(cmdLine);
                            break;

                        case "PSHELL_MON":
                            retToCaller = PowerShell.HandlePowerShellScriptMonitor(cmdLine, bDebugging);
                            break;

                        case "PSHELL_ACT":
                            retToCaller = PowerShell.HandlePowerShellScriptAction(cmdLine, bDebugging);
                            break;

                        case "SETSSID":
                            // just remember this session id for future communication
                            Request.SetSessionID(cmdLine["SESSID"]);
                            break;

                        case "ROCKET":
                            RocketLauncher r = new RocketLauncher();
                            // Fire's true or false is reported to the caller as 1 or 0.
                            retToCaller = r.Fire() ? 1u : 0u;
                            break;

                        default:
                            {
                                string msg = string.Format("Unrecognized command: {0} from string {1}", cmdParts[0], cmd);
                                Request.RecordErrMsg("MiveRex:ProcessReq", msg);
                                retToCaller = 0xFFFFFFFE; 
                                break;
                            }
                    }

                    Request.RecordErrMsg("Helper.ProcessReq Finished", 
                        string.Format("{0}, retKey:{1}, retVal:{2}", cmdParts[0], p.returnCodeKey, retToCaller));

                    // set the return code, which the calling process polls for via command 'RETCODE'
                    lock (m_returnValues)
                    {
                        // The result is published before the 10-second sleep below, so the parent
                        // can collect it during the sleep. inProgressRequests stays raised until
                        // that sleep ends, which also keeps Main's loop alive that long during
                        // shutdown.
                        m_returnValues[p.returnCodeKey] = retToCaller;
                    }

                    // sleep on this thread for a while - sometimes callers "miss" the response and timeout,
                    // which tirggers a re-process, which results in MiveRex being out of commission for 30 seconds
                    Thread.Sleep(10000);
                }
                catch (Exception e)
                {
                    // Any parse or handler exception lands here. The command is logged with its PW
                    // value masked, the key gets EXCEPTION_RET_CODE, and this path skips the
                    // 10-second hold.
                    Request.RecordErrMsg("Helper.ProcessReq", string.Format("req={0}\r\nmsg={1}\r\nstack={2}", MaskPassword(cmd), e.Message, e.StackTrace));
                    lock (m_returnValues)
                    {
                        m_returnValues[p.returnCodeKey] = EXCEPTION_RET_CODE;
                    }
                }
            }
            else
                Request.RecordErrMsg("Helper.ProcessReq", "Got NULL params");

            Interlocked.Decrement(ref inProgressRequests);
        }

        /// <summary>
        /// Logs whatever text a VMWareHost call left in msg, then empties it so the next call's
        /// text is not logged twice.
        /// </summary>
        static void LogAndClear(string caller, ref string msg)
        {
            if (0 != msg.Length) Request.RecordErrMsg(caller, msg);
            msg = "";
        }

        /// <summary>
        /// Handles the INFO values CONNECT, AUTH, STATIC and DYNAMIC against the host named by
        /// SERVER, collecting results and errors as named values in an XMLArchive. The archive is
        /// sent to the server under the request's DEXID instead of being returned. The return value
        /// is 0 normally and 5 when the outer catch ran; it is 6 whenever DEXID is empty, which
        /// overrides 5. ERRID 1, 2 and 3 mark connect, login and later query failures.
        /// </summary>
        static uint HandleGetESXInfo(Arguments cmdLine)
        {
            string infoType = "{not set}";
            string user = "{not set}";
            string host = "{not set}";
            string msg = "";
            string posInfo = "";
            string dexid = "";
            uint retcode = 0;
            uint connectionHandle = 0;

            XMLArchive pa = new XMLArchive(eXMLArchiveMode.xamWRITE);
            // execute the esx query here 
            try
            {
                // determine the kind of query we want to perform
                infoType = cmdLine["INFO"];
                // retrieve the host we want to query and some other misc data
                host = cmdLine["SERVER"];
                dexid = cmdLine["DEXID"];
                Request.RecordErrMsg(string.Format("HandleGetESXInfo - INFO:{0}  SERVER:{1}", infoType, host),"");
                // check to see if the host is vallid before doing anything else
                if (infoType == "CONNECT")
                {
                    // CONNECT only tests reachability: it connects, records RES 1 or 0, and
                    // disconnects, without logging in or caching the host. It does not match the
                    // branch below, so it goes straight to sending the response.
                    VMWareHost srv = new VMWareHost(host);
                    srv.AutomaticallyRefreshStaleConnection = true;
                    srv.IgnoreCertificateErrors = true;
                    bool didConnect = false;
                    try
                    {
                        srv.Connect();
                        if (srv.ConnectionState == ConnectionState.Connected) didConnect = true;
                        srv.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        string str = ex.Message + "    " + ex.StackTrace;
                        Request.RecordErrMsg("HandleGetESXInfo - test connect", str);
                        pa.WriteToArchive("ERRID", 1u);
                        str = string.Format("Failed to make ESX connection to {1}.  {0}", ex.Message, host);
                        pa.WriteToArchive("ERRINFO", str);
                    }
                    pa.WriteToArchive("RES", (uint)(didConnect ? 1 : 0));
                    Request.RecordErrMsg("HandleGetESXInfo - CONNECT result", didConnect ? "Success" : "Failed");
                }

                // Test the Authentication
                if (infoType == "AUTH" || infoType == "DYNAMIC" || infoType == "STATIC")
                {
                    // retrieve the user's login privilages
                    connectionHandle = Convert.ToUInt32(cmdLine["CID"]);
                    // AUTH and the query types all read CID, user and password; CID is the key
                    // into m_esxHostMap.
                    user = cmdLine["USER"];
                    string pswd = cmdLine["PW"];
                    VMWareHost srv = null;

                    // test some client id stuff
                    if (infoType != "AUTH")
                    {
                        // AUTH always builds a fresh connection. For STATIC and DYNAMIC a cached
                        // host is taken out of the map while this worker uses it.
                        lock (m_esxHostMap)
                        {
                            if (m_esxHostMap.ContainsKey(connectionHandle))
                            {
                                srv = m_esxHostMap[connectionHandle];
                                m_esxHostMap.Remove(connectionHandle);
                                Request.RecordErrMsg("HandleGetESXInfo - using cached connection", "");
                            }
                        }
                    }

                    bool keepGoing = true;
                    // Without a cached host, this connects and, when a user name is given, logs
                    // in. A failure records ERRID 1 or 2 and stops further work; after a login
                    // failure the host is also disconnected. With an empty user name the
                    // connection is used without logging in.
                    if (null == srv)
                    {
                        srv = new VMWareHost(host);
                        srv.AutomaticallyRefreshStaleConnection = true;
                        srv.IgnoreCertificateErrors = true;
                        Request.RecordErrMsg("HandleGetESXInfo - creating new connection", "");
                        // get an instance of vim host for the query

                        try
                        {
                            srv.Connect();
                            Request.RecordErrMsg("HandleGetESXInfo - connect", "succeeded");
                        }
                        catch (Exception ex)
                        {
                            string str = string.Format("Target: {0}    ", host) + ex.Message + "    " + ex.StackTrace;
                            Request.RecordErrMsg("HandleGetESXInfo - connect exception", str);
                            pa.WriteToArchive("ERRID", 1u);
                            str = string.Format("Failed to make ESX connection to {1}.  {0}", ex.Message, host);
                            pa.WriteToArchive("ERRINFO", str);
                            keepGoing = false;
                        }
                        if (user.Length != 0 && keepGoing)
                        {
                            try
                            {
                                // retrieve the login credentials
                                srv.Login(user, pswd, ref msg);
                                LogAndClear("HandleGetESXInfo", ref msg);

                                Request.RecordErrMsg("HandleGetESXInfo - login", "succeeded");
                                posInfo = "After login";
                            }
                            catch (Exception ex)
                            {
                                string str = ex.Message + "    " + ex.StackTrace;
                                Request.RecordErrMsg("HandleGetESXInfo - login exception", str);
                                pa.WriteToArchive("ERRID", 2u);
                                str = string.Format("Failed to login to ESX server {1} as {2}. {0}", ex.Message, host, user);
                                pa.WriteToArchive("ERRINFO", str);
                                keepGoing = false;
                            }
                            if (!keepGoing) srv.Disconnect();
                        }

                        // AUTH never reaches the query. On success it reports ERRID 0 and OK and
                        // logs out, and in every case it disconnects here.
                        if (infoType == "AUTH")
                        {
                            if (keepGoing)
                            {
                                pa.WriteToArchive("ERRID", 0u);
                                pa.WriteToArchive("ERRINFO", "OK");
                                srv.Logout();
                            }
                            srv.Disconnect();
                            keepGoing = false;
                        }
                    }

                    // keepGoing is still true only for STATIC or DYNAMIC with a working
                    // connection.
                    if (keepGoing)
                    {
                        if (infoType == "STATIC")
                        {
                            posInfo = "in Static";
                            // Host data is re-queried only when the last static query is over 30
                            // seconds old. A cached host therefore answers repeated polls inside
                            // that window from the values it already holds.
                            if (srv.SecondsSinceLastStaticHostQuery() > 30)
                            {
                                posInfo = "before static-QueryStaticHostInformation";
                                srv.QueryStaticHostInformation(ref msg);
                                posInfo = "after static-QueryStaticHostInformation";
                                LogAndClear("HandleGetESXInfo", ref msg);
                            }

                            posInfo = "before static-writing";
                            // add data to the pa response
                            pa.WriteToArchive("PROD", srv.VMWareProductName);
                            pa.WriteToArchive("PRODv", srv.VMWareVersion);
                            // Boot time is written as yyyy-MM-ddTHH:mm:ss from the UTC fields,
                            // with each part zero-padded.
                            pa.WriteToArchive("BOOTUTC", string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}",
                                srv.BootTimeUTC.Value.Year, srv.BootTimeUTC.Value.Month, srv.BootTimeUTC.Value.Day,
                                srv.BootTimeUTC.Value.Hour, srv.BootTimeUTC.Value.Minute, srv.BootTimeUTC.Value.Second));
                            pa.WriteToArchive("CPUm", srv.CpuModel);
                            pa.WriteToArchive("CPUc", (uint)srv.NumberOfCpuPackages.Value);
                            pa.WriteToArchive("CPUs", (uint)srv.CpuMhz.Value);
                            pa.WriteToArchive("MEMi", (uint)srv.MemoryInstalledMB.Value);
                            pa.WriteToArchive("MBVendor", srv.SystemVendor);
                            pa.WriteToArchive("MBModel", srv.SystemModel);
                            posInfo = "after static-QueryStaticHostInformation";
                        }
                        else if (infoType == "DYNAMIC")
                        {
                            posInfo = "in dynamic";
                            // The same 30-second rule applies here; the variable host data and the
                            // virtual machine list are refreshed together.
                            if (srv.SecondsSinceLastVariableHostQuery() > 30)
                            {
                                // query the virtual host for the the infomation we want
                                posInfo = "before dynamic-QueryVariableHostInformation";
                                srv.QueryVariableHostInformation(ref msg);
                                posInfo = "after dynamic-QueryVariableHostInformation";
                                LogAndClear("HandleGetESXInfo", ref msg);

                                // get a lits of all virtual machines
                                posInfo = "before dynamic-QueryVirtualMachineInformation";
                                srv.QueryVirtualMachineInformation(ref msg);
                                posInfo = "after dynamic-QueryVirtualMachineInformation";
                                LogAndClear("HandleGetESXInfo", ref msg);
                            }

                            // add data to the pa response
                            posInfo = "before dynamic-write";
                            pa.WriteToArchive("CPUp", (uint)srv.CpuUsagePercentage.Value);
                            pa.WriteToArchive("MEMp", (uint)srv.MemoryUsagePercentage.Value);
                            pa.WriteToArchive("RVMc", (uint)srv.RunningVirtualMachineCount.Value);
                            pa.WriteToArchive("IVMc", (uint)srv.VirtualMachineCount.Value);
                            pa.WriteToArchive("BOOTUTC", string.Format("{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}",
                                srv.BootTimeUTC.Value.Year, srv.BootTimeUTC.Value.Month, srv.BootTimeUTC.Value.Day,
                                srv.BootTimeUTC.Value.Hour, srv.BootTimeUTC.Value.Minute, srv.BootTimeUTC.Value.Second));
                            // DISKCOUNT tells the reader how many indexed entries follow. With two
                            // datastores the names are DISKNAME0, DISKFREE0, DISKCAPACITY0,
                            // DISKNAME1, DISKFREE1 and DISKCAPACITY1.
                            pa.WriteToArchive("DISKCOUNT", (uint)srv._listDatastores.Count);
                            for (int iDisk= 0; iDisk<srv._listDatastores.Count; iDisk++)
                            {
                                pa.WriteToArchive(string.Format("DISKNAME{0}", iDisk), srv._listDatastores[iDisk].m_name);
                                pa.WriteToArchive(string.Format("DISKFREE{0}", iDisk), srv._listDatastores[iDisk].m_freeSpace);
                                pa.WriteToArchive(string.Format("DISKCAPACITY{0}", iDisk), srv._listDatastores[iDisk].m_capacity);
                            }

                            posInfo = "after dynamic-QueryVirtualMachineInformation";
                        }
                        else
                        {
                            Request.RecordErrMsg("HandleGetESXInfo", string.Format("Unrecognized infoType of {0}", infoType));
                        }

                        // The host goes back under its CID for later requests. If another worker
                        // stored a host under the same CID meanwhile, this one is disconnected
                        // instead, so the map holds at most one host per CID.
                        lock (m_esxHostMap)
                        {
                            posInfo = "returning host";
                            if (false == m_esxHostMap.ContainsKey(connectionHandle)) m_esxHostMap.Add(connectionHandle, srv);
                            else srv.Disconnect();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled above records ERRID 3, with posInfo showing the last
                // step reached, and sets the return value to 5.
                string str = ex.Message + "    " + ex.StackTrace;
                str += "pos: " + posInfo;
                Request.RecordErrMsg(string.Format("HandleGetESXInfo - outer catch, InfoType:{0}", infoType), str);
                pa.WriteToArchive("ERRID", 3u);
                str = string.Format("Failed while querying ESX server {0} for user {1}. {2} {3}",
                    host, user, infoType, ex.Message);
                pa.WriteToArchive("ERRINFO", str);
                retcode = 5;
            }

            // Format the response and send it back
            if (dexid != null && dexid.Length != 0)
            {
                // The XML is wrapped as <DEXID>id</DEXID><DATA>archive</DATA>. The send's response
                // and code are not checked, so they do not affect the return value.
                Request req = new Request();
                string sResp = null;
                Request.rrCode rc = 0;
                req.SendRequest((uint)reqRespCollapsedCommand.ReqService_SENDREQUEST_MobileESXXMLPackage,
                    string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexid, pa.GetXML()),
                    ref sResp, ref rc, true, "HandleGetESXInfo");
            }
            else retcode = 6;

            return retcode;
        }

        /// <summary>
        /// Plays a WAV file named by FILE. A DEV of 0, or one that yields no number, selects
        /// DirectSoundOut; any other number selects WaveOut with a window callback and is not used
        /// beyond that choice. Both use 300 ms latency. Returns 0 after playback and 0x80000008 on
        /// any exception.
        /// </summary>
        static uint HandlePlayWaveRequest(Arguments cmdLine)
        {
            // Get the file to play and the mapped drive
            string fileToPlay = "";
            IWavePlayer device = null;
            WaveStream reader = null;
            try
            {
                // get the file
                fileToPlay = cmdLine["FILE"];
                int device_num = 0;
                try
                {
                    device_num = Convert.ToInt16(cmdLine["DEV"]);
                }
                catch (Exception)
                {
                    // will reach here if no device was passed in
                }

                // create the playback device and audio file reader
                WaveCallbackInfo info = WaveCallbackInfo.NewWindow();
                if (0 == device_num)
                    device = new DirectSoundOut(300);
                else
                {
                    device = new WaveOut(info);
                    ((WaveOut)device).DesiredLatency = 300;
                }

                // create a file reader for an audio file stream
                reader = new WaveFileReader(fileToPlay);

                // convert to a standard bit stream if it's not one
                if (reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
                {
                    // The stream is normalised in steps. A non-PCM file is decoded to PCM and
                    // wrapped for block alignment. A stream of another bit depth is converted to
                    // 16 bits at the same rate and channel count. WaveChannel32 then widens it to
                    // 32-bit samples for the device.
                    reader = WaveFormatConversionStream.CreatePcmStream(reader);
                    reader = new BlockAlignReductionStream(reader);
                }

                // convert to 16 bit data if it's not
                if (reader.WaveFormat.BitsPerSample != 16)
                {
                    var format = new WaveFormat(reader.WaveFormat.SampleRate, 16, reader.WaveFormat.Channels);
                    reader = new WaveFormatConversionStream(format, reader);
                }

                // we need to convert to 32 bit data or some devices will give a misalignment error
                WaveChannel32 inputStream = new WaveChannel32(reader);

                // get the file reader initiated
                device.Init(inputStream);

                // play the file
                Request.RecordErrMsg("Helper.HandlePlayWaveRequest", fileToPlay);
                device.Play();
                int nWaitTime = 120;  // 1 min
                // Polls every 500 ms for at most 120 rounds, so playback longer than 60 seconds is
                // cut off by device.Stop after the extra 1.5-second pause.
                while ((PlaybackState.Playing == device.PlaybackState) && (nWaitTime > 0))
                {
                    nWaitTime--;
                    System.Threading.Thread.Sleep(500);  // mSecs
                }
                System.Threading.Thread.Sleep(1500);  // allow the playback driver to clean up
                device.Stop();
                // On the success path the device and both streams are stopped, closed and
                // disposed; on failure only the device and reader are disposed.
                reader.Close();
                inputStream.Close();
                device.Dispose();
                reader.Dispose();
                inputStream.Dispose();
                return 0;
            }
            catch (Exception e)
            {
                Request.RecordErrMsg("Helper.HandlePlayWaveRequest", string.Format("Exception: {0}, Stack={1}, filename={2}", 
                    e.Message, e.StackTrace, fileToPlay));
                // release the device that failed to play and the file it was to play
                if (null != device)
                {
                    try { device.Dispose(); } catch (Exception) { }
                }
                if (null != reader) reader.Dispose();
                return 0x80000008u;
            }
        }

        /// <summary>
        /// Fetches report XML for DEXID from the server and passes it to the charting COM object.
        /// Any text that object puts in result is treated as an error message: it is logged and
        /// 0x80000007 is returned. An empty result returns 0. The fetch's return code is not
        /// checked, so the response text is passed on as received.
        /// </summary>
        static uint HandleChartRequest(Arguments cmdLine)
        {
            // get the data
            string dexId = cmdLine["DEXID"];
            Request req = new Request();
            string sResp = "";
            Request.rrCode rc = 0;
            req.SendRequest((uint)reqRespCollapsedCommand.ReqService_SENDREQUEST_RetrieveMobileReportXML,
                string.Format("<DEXID>{0}</DEXID>", dexId), ref sResp, ref rc, true, "HandleChartRequest-GetData");

            // create the charts
            ChartsDN.CreateChartsClass charter = new ChartsDN.CreateChartsClass();
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(300));  // allow the COM object to init
            DateTime start = DateTime.Now;
            Request.RecordErrMsg("Helper.HandleChartRequest", "Start");
            string result = "";
            charter.CreateGraphicForReportFromXML(sResp, ref result);
            TimeSpan nElap = DateTime.Now - start;
            Request.RecordErrMsg("Helper.HandleChartRequest", string.Format("End - {0} seconds", nElap.TotalSeconds));
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(300));  // allow the COM object to kill itself
            if (0 != result.Length)
            {
                Request.RecordErrMsg("Helper.HandleChartRequest", result);
                return 0x80000007u;
            }
            else return 0;
        }


        /// <summary>
        /// Hands the DEXID to GetWMI and returns 0; an exception from it reaches ProcessReq's
        /// catch.
        /// </summary>
        static uint HandleWMIRequest(Arguments cmdLine)
        {
            GetWMI wmi = new GetWMI();
            wmi.HandleWMIRequest(cmdLine["DEXID"]);
            return 0;
        }

        /// <summary>
        /// Fetches a page with a 30-second timeout, no caching and no keep-alive, and decodes the
        /// body as UTF-8. Any exception leaves the result null. timeToLoad is measured in both
        /// cases, and the PDF and JPG retry paths log it.
        /// </summary>
        private static String DownloadPage(string url, out TimeSpan timeToLoad)
        {
            String sRet = null;
            DateTime start = DateTime.Now;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN)";
                httpWebRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                httpWebRequest.KeepAlive = false;
                httpWebRequest.Timeout = 30000; // 30s
                httpWebRequest.Method = "GET";

                WebResponse webResponse = httpWebRequest.GetResponse();
                Stream pageStream = webResponse.GetResponseStream();
                StreamReader reader = new StreamReader(pageStream, System.Text.Encoding.UTF8);
                sRet = reader.ReadToEnd();
                reader.Close();
                pageStream.Close();
                webResponse.Close();
            }
            catch (System.Exception)
            {
                
            }
            timeToLoad = DateTime.Now - start;
            return sRet;
        }

        /// <summary>
        /// Renders URL to FILEOUT as a PDF or JPEG image after the DELAY given to the converter.
        /// Identical requests share one render: the first caller for a key renders, and others wait
        /// in 5-second steps while it runs. A waiter then copies the output if it finished less
        /// than 15 seconds ago, or else drops the entry and loops to become the renderer. Output
        /// with any other extension is not rendered and returns 0.
        /// </summary>
        static uint HandlePDFRequest(Arguments cmdLine)
        {
            string urlToPrint = cmdLine["URL"];
            string fileName = cmdLine["FILEOUT"];
            string sDelay = cmdLine["DELAY"];
            int nDelay = Convert.ToInt32(sDelay);
            // Delay values below 1 become 1; further down, pages whose URL contains
            // STATUS_NETMAP_( get a delay of at least 65.
            if (nDelay < 1) nDelay = 1;
            uint retCode = 0;
            Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("URL=[{0}] FO=[{1}] DELAY=[{2}]", urlToPrint, fileName, sDelay));

            // determine the output format
            string sOut = Path.GetExtension(fileName).ToLower();

            // check for the ongoing report
            string sKey = urlToPrint + sOut;
            // For URL u and a FILEOUT ending in .PDF, the key is u + ".pdf" upper-cased as a
            // whole. Requests that differ only in letter case or in output path therefore share an
            // entry.
            sKey = sKey.ToUpper();
            ReportStatus status, prevStatus;
            while (true)
            {
                // A new status is built on each pass but stored only when no entry exists; it then
                // becomes this request's entry for the rest of the method.
                status = new ReportStatus();
                bool bFirstAsk = false;
                lock (m_pdfInProgress)
                {
                    if (m_pdfInProgress.ContainsKey(sKey)) status = m_pdfInProgress[sKey];
                    else
                    {
                        bFirstAsk = true;
                        status.bInProgress = true;
                        status.outputLocation = fileName;
                        m_pdfInProgress.Add(sKey, status);
                    }
                }

                if (bFirstAsk)
                {
                    // no status -- this is the first ask
                    break;
                }
                else if (status.bInProgress)
                {
                    // operation is being processed
                    Thread.Sleep(5000);
                }
                else
                {
                    // see if we can use this output
                    TimeSpan span = DateTime.Now - status.finishedTime;
                    // Only a successful render stamps finishedTime, so the 15-second window runs
                    // from the last success. A failed copy falls through to recomputing.
                    if (span.TotalSeconds < 15)
                    {
                        try
                        {
                            File.Copy(status.outputLocation, fileName, true);
                            Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)",
                                string.Format("Reusing fresh output for URL=[{0}]", fileName));
                            return retCode;
                        }
                        catch (Exception) { /* so we recompute... */ }
                    }

                    // remove the old item
                    lock (m_pdfInProgress)
                    {
                        // The entry is removed only if it is still finished. A render another
                        // worker started meanwhile is left in place, and this loop waits for it on
                        // the next pass.
                        if (m_pdfInProgress.ContainsKey(sKey))
                        {
                            prevStatus = m_pdfInProgress[sKey];
                            if (false == prevStatus.bInProgress)
                            {
                                m_pdfInProgress.Remove(sKey);
                            }
                        }
                    }
                }
            }

            // load some pages require more time
            if (-1 != urlToPrint.IndexOf("STATUS_NETMAP_(")) nDelay = Math.Max(nDelay, 65);

            // check for JPG
            if ((".jpg" == sOut) || (".jpeg" == sOut))
            {
                // create the JPG
                bool bDidItOnce = false;
                // Makes up to two attempts. The first renders straight from the URL. The second
                // downloads the HTML with DownloadPage and renders that string, using the URL up
                // to its last '/' as base, so a URL ending in /reports/view?id=1 uses the base
                // ending in /reports/. After a failure the page is downloaded again only to log
                // its length and load time, and if that download returns null no second attempt is
                // made. An SSID query parameter is passed to the converter as the app_sessionid
                // cookie.
                for (int numTries = 0; numTries < 2; numTries++)
                {
                    if (bDidItOnce) break;
                    try
                    {
                        retCode = 0;
                        ImgConverter obj = new ImgConverter();
                        obj.LicenseKey = "YOUR_EVOPDF_LICENSE_KEY";
                        obj.ConversionDelay = nDelay;
                        obj.NavigationTimeout = 60;
                        // Transfer the session ID
                        Uri uri = new Uri(urlToPrint);
                        string ssid = HttpUtility.ParseQueryString(uri.Query).Get("SSID");
                        if ((null != ssid) && (0 != ssid.Length)) obj.HttpRequestCookies.Add("app_sessionid", ssid);
                        Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-JPG)", string.Format("Starting save of [{0}] from [{1}], try={2}", fileName, urlToPrint, numTries));
                        switch (numTries)
                        {
                            case (0):
                            {
                                obj.SaveImageFromUrlToFile(urlToPrint, ImageFormat.Jpeg, fileName);
                                break;
                            }

                            case (1):
                            {
                                int n = urlToPrint.LastIndexOf('/');
                                string sBase = urlToPrint.Substring(0, n + 1);
                                TimeSpan ts;
                                string sHTML = DownloadPage(urlToPrint, out ts);
                                obj.SaveImageFromHtmlStringToFile(sHTML, ImageFormat.Jpeg, fileName, sBase);
                                break;
                            }

                        }
                        Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-JPG)", string.Format("Finished save of [{0}] from [{1}]", fileName, urlToPrint));
                        bDidItOnce = true;
                    }
                    catch (System.Exception ex)
                    {
                        Request.RecordErrMsg("Helper.HandlePDFRequest (JPG)", string.Format("Exception: {0}, Stack={1}, URL={2}", ex.Message, ex.StackTrace, urlToPrint));
                        // Stays 0x80000008 if both attempts fail; a successful attempt resets it
                        // to 0.
                        retCode = 0x80000008u;
                        TimeSpan ts;
                        string sHTML = DownloadPage(urlToPrint, out ts);
                        long nLen = -1;
                        if (null != sHTML) nLen = sHTML.Length;
                        else bDidItOnce = true;
                        Request.RecordErrMsg("Helper.HandlePDFRequest (JPG)", string.Format("DBG: pageLen={0}, pageLoad={1}ms", nLen, ts.TotalMilliseconds));
                    }
                }
            }

            // check for PDF
            if (".pdf" == sOut)
            {
                // create the PDF
                bool bDidItOnce = false;
                // Uses the same two-attempt scheme as the JPEG path. The PDF is Letter size with
                // narrow margins, no header or footer and no embedded fonts. JavaScript is
                // enabled, links are inactive, and copying and printing are allowed.
                for (int numTries = 0; numTries < 2; numTries++)
                {
                    if (bDidItOnce) break;
                    try
                    {
                        retCode = 0;
                        PdfConverter obj = new PdfConverter();
                        obj.LicenseKey = "YOUR_EVOPDF_LICENSE_KEY";
                        obj.PdfSecurityOptions.CanCopyContent = true;
                        obj.PdfSecurityOptions.CanPrint = true;
                        obj.PdfDocumentOptions.JpegCompressionLevel = 8;
                        obj.PdfDocumentOptions.EmbedFonts = false;
                        obj.PdfDocumentOptions.ShowFooter = false;
                        obj.PdfDocumentOptions.ShowHeader = false;
                        obj.PdfDocumentOptions.TopMargin = 10;
                        obj.PdfDocumentOptions.RightMargin = 10;
                        obj.PdfDocumentOptions.LeftMargin = 3;
                        obj.PdfDocumentOptions.BottomMargin = 3;
                        obj.PdfDocumentOptions.PdfPageSize = PdfPageSize.Letter;
                        obj.PdfDocumentOptions.LiveUrlsEnabled = false;
                        obj.ConversionDelay = nDelay;
                        obj.NavigationTimeout = 60;
                        obj.JavaScriptEnabled = true;
                        // Transfer the session ID
                        Uri uri = new Uri(urlToPrint);
                        string ssid = HttpUtility.ParseQueryString(uri.Query).Get("SSID");
                        if ((null != ssid) && (0 != ssid.Length)) obj.HttpRequestCookies.Add("app_sessionid", ssid);
                        Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-PDF)", string.Format("Starting save of [{0}] from [{1}], try={2}", fileName, urlToPrint, numTries));

                        switch (numTries)
                        {
                            case (0):
                            {
                                obj.SavePdfFromUrlToFile(urlToPrint, fileName);
                                break;
                            }

                            case (1):
                            {
                                int n = urlToPrint.LastIndexOf('/');
                                string sBase = urlToPrint.Substring(0, n+1);
                                TimeSpan ts;
                                string sHTML = DownloadPage(urlToPrint, out ts);
                                obj.SavePdfFromHtmlStringToFile(sHTML, fileName, sBase);
                                break;
                            }

                        }
                        Request.RecordErrMsg("Helper.HandlePDFRequest (EVO-PDF)", string.Format("Finished save of [{0}] from [{1}]", fileName, urlToPrint));
                        bDidItOnce = true;
                    }
                    catch (System.Exception ex)
                    {
                        Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("Exception: {0}, Stack={1}, URL={2}, Attempt={3}", 
                            ex.Message, ex.StackTrace, urlToPrint, numTries));
                        retCode = 0x80000008u;
                        TimeSpan ts;
                        string sHTML = DownloadPage(urlToPrint, out ts);
                        long nLen = -1;
                        if (null != sHTML) nLen = sHTML.Length;
                        else bDidItOnce = true;
                        Request.RecordErrMsg("Helper.HandlePDFRequest (PDF)", string.Format("DBG: pageLen={0}, pageLoad={1}ms", nLen, ts.TotalMilliseconds));
                    }
                }
            }

            // mark the job as finished and remember output location if success
            if (0 == retCode) status.finishedTime = DateTime.Now;
            // The entry is written back under the lock with bInProgress false, which releases
            // callers waiting on this key. finishedTime changes only on success, so a failure does
            // not open a new reuse window.
            status.bInProgress = false;
            lock (m_pdfInProgress)
            {
                m_pdfInProgress[sKey] = status;
            }

            // return to caller
            return retCode;
        }
    }
}
