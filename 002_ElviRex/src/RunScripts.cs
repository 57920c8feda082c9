/*
 * Collects hardware, operating-system, update, antivirus and scheduled-task data from the local or
 * a named Windows computer, packs it into one JSON document and sends it with the Request class of
 * ReqRespDNClient. StartScripts drives the run: it reads the command line, starts two timers, runs
 * each collector in turn, then sends and exits. Most collectors run an embedded PowerShell script
 * through LoadRunScript, turn each returned name into a snake_case key with
 * ConvertPSNameToClassName, and copy matching values into data objects or lists held in instance
 * fields. The send-data timer shares those fields and can fire on a pool thread while collectors
 * still run, so writers and BuildReturnString take globalLock. GetParametersUsingTicket must run
 * before StartTimers, which reads killTime and sets the start time that GetTimerValue measures
 * from, and the process ends through Environment.Exit with an ExitCode value.
 */
#region Include Files
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Timers;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Text;
using ReqRespDNClient;
using CommandLine.Utility;
using ElviRex;
using Microsoft.Win32;
using Newtonsoft.Json;
#endregion

//
//   This application collects system data from the Windows platform.  It uses PowerShell, WMI, CIM and the Registry to collect this data.
//
//   During this process, the main loop runs each collection in turn.
//       1. Get AntiVirus Product
//       4. Get CPU Information
//       6. Get Drive Information
//       7. Get Disk Space Information
//      10. Get Windows Updte Information
//      14. Get Scheduled Task Information
//      15. Get System Information
//
//   Once complete, the data collected from those functions is collated and sent to a database using the ReqRespDNClient Library.
//
//   Debugs are controlled by turning on the logging during invocation.
//   Please use common logging methods: ERROR, DEB, NORMAL or HIGH
//

namespace ElviRex
{
    /// <summary>
    /// Holds one run's collected data in instance fields. The two timers and the logging switches
    /// are static and so shared by every instance in the process, and calling StartTimers again
    /// replaces the timers stored there.
    /// </summary>
    public class RunScripts
    {
        /// <summary>
        /// Receives Constants.errorLog whenever BuildReturnString runs; a non-empty value is added
        /// to the JSON as the log_entries string.
        /// </summary>
        public string errorLog = "";
          
        /// <summary>
        /// Result of BuildReturnString: FILE_CODE_GOOD when the JSON text was built,
        /// FILE_CODE_ERROR when building threw. PutParametersUsingTicket2 sends only on GOOD and
        /// otherwise exits with EXIT_CODE_RETURN_FILE_ERROR.
        /// </summary>
        public enum ReturnFileCode
        {
            /// <summary>
            /// File was written ok
            /// </summary>
            FILE_CODE_GOOD = 0,
            /// <summary>
            /// File ws not written
            /// </summary>
            FILE_CODE_ERROR = 1,
        };

        // PASD Return Codes
        public enum ExitCode
        {
            /// <summary>
            /// Set on success or when the parent process closes
            /// </summary>
            EXIT_CODE_GOOD = 0,
            /// <summary>
            /// Raised when argument parsing throws, when HOST is absent, when StartTimers fails,
            /// and by the catch in PutParametersUsingTicket2.
            /// </summary>
            EXIT_CODE_ERROR = 1,
            /// <summary>
            /// Used by the catch in StartScripts for any exception that reaches it.
            /// </summary>
            EXIT_CODE_TOP_EXCEPTION = 2,
            /// <summary>
            /// Used when the drop-dead timer fires before the run has ended by another path.
            /// </summary>
            EXIT_CODE_SCRIPT_TIMEOUT = 3,
            /// <summary>
            /// Used when all three send attempts in PutParametersUsingTicket2 fail.
            /// </summary>
            EXIT_CODE_HTTP_CONNECTION_ERROR = 4,
            /// <summary>
            /// Used when BuildReturnString reports FILE_CODE_ERROR.
            /// </summary>
            EXIT_CODE_RETURN_FILE_ERROR = 5,
            /// <summary>
            /// Used when Request.sPort is 0 after the PORT argument is handled; a PORT value
            /// outside 0 to 65535 throws instead and gives EXIT_CODE_ERROR.
            /// </summary>
            EXIT_CODE_PORT_NUMBER_ERROR = 6,
            EXIT_CODE_MAIN_EXCEPTION = 7,
            /// <summary>
            /// Used after the send-data timer has sent whatever had been collected when it fired.
            /// </summary>
            EXIT_CODE_DATA_INCOMPLETE = 8,
        };

        /// <summary>
        /// Total run time in milliseconds before the drop-dead timer ends the process. The TO
        /// argument gives minutes, so TO=5 becomes 300000, and without TO it is 720000 (12
        /// minutes). StartTimers converts it to UInt32 and derives the send-data interval from it.
        /// </summary>
        private double killTime = 0;
        
        /// <summary>
        /// Set together with jsonOutPutFile by the OUTPUT argument; when true,
        /// PutParametersUsingTicket2 writes the JSON it sent to that path after the send attempts.
        /// </summary>
        private bool saveOutPut = false;
        private string jsonOutPutFile = "";

        /// <summary>
        /// Values kept in CPUInfomation.complete_code. Each CPU record starts as InCompleteCode and
        /// is switched to CompleteCode when accepted, unless Error_Handler has replaced it with an
        /// eight-character code taken from an error value.
        /// </summary>
        static private string CompleteCode = "1";
        static private string InCompleteCode = "0";

        /// <summary>
        /// Static so the Elapsed handlers and StartScripts reach the same instances; StartScripts
        /// stops both after a normal send so that neither callback starts during the final exit.
        /// </summary>
        static private System.Timers.Timer dropDeadTimer = null;
        static private System.Timers.Timer sendDataTimer = null;
        /// <summary>
        /// Monitor for the collected-data fields. Collectors hold it for their whole parse and
        /// BuildReturnString takes it per section, so a send started by sendDataTimer on a pool
        /// thread never serializes a section while its collector is writing it. Being an interned
        /// string literal, it is the same object as any other lock on this literal text in the
        /// process.
        /// </summary>
        private string globalLock = "lock";
        // Logging switch
        public static bool logging = false;
        /// <summary>
        /// Gates the DEB: messages, which pass this flag to Constants.Logging instead of logging.
        /// The DEBUG argument sets it, after the first NORMAL: lines of the run have already been
        /// written.
        /// </summary>
        public static bool bDebugLogging = false;
        /// <summary>
        /// Path from the LOG argument, also handed to Request.sLogFilePath so the request library
        /// logs there too; it stays empty when LOG is absent.
        /// </summary>
        public static string logLocation = "";


        /// <summary>
        /// compID and groupID are copied into the JSON as given; both stay empty unless CID or GID
        /// is on the command line.
        /// </summary>
        private string compID = "";
        private string groupID = "";
        /// <summary>
        /// Computer that the scripts and the registry read target, passed to each script as
        /// $computername. It defaults to the local machine name, "." is mapped to that name, and a
        /// GID argument forces it back to the local name even when COMPUTER was given.
        /// </summary>
        public string requestedComp = "";

        /// <summary>
        /// Process named by the PID argument; its Exited event runs parentProcess_Exited, which
        /// ends this process without sending data.
        /// </summary>
        Process parentProcess = null;

        /// <summary>
        /// Per-section result lists filled by the collectors. They are typed as List&lt;Object&gt;
        /// so JsonConvert serializes each element by its runtime type, and a list reaches the JSON
        /// only when it holds at least one element.
        /// </summary>
        List<Object> diskInformation = new List<Object>();
        List<Object> diskSpaceList = new List<Object>();
        List<Object> cpuList = new List<Object>();
        List<Object> tasksList = new List<Object>();
        List<Object> appList = new List<Object>();

        /// <summary>
        /// Single-object sections; BuildReturnString includes each one only when its IsThereData is
        /// true. BIOSInfomation replaces bi with a new object for every row it reads.
        /// </summary>
        WindowsUpdates wu = new WindowsUpdates();
        AVInformation avi = new AVInformation();
        SystemInfomation si = new SystemInfomation();
        BIOSInformation bi = new BIOSInformation();

        /// <summary>
        /// Default session state from which OpenPipeline creates every runspace, so each script
        /// starts with the default commands and none of the variables set by earlier scripts.
        /// </summary>
        InitialSessionState iss = InitialSessionState.CreateDefault();
        /// <summary>
        /// Set at the end of StartTimers; GetTimerValue reports time elapsed since it.
        /// </summary>
        private DateTime startDate;

        /// <summary>
        /// Replaced by OpenPipeline for each LoadRunScript call and disposed by ClosePipeLine, so
        /// only one script at a time can use these fields.
        /// </summary>
        Runspace runspace;
        Pipeline pipeLine;

        /// <summary>
        /// Runs the whole job on the calling thread. Arguments come first because StartTimers reads
        /// killTime, then the timers, then each collector, then the send and the exit. Each
        /// collector catches its own exceptions, so one failure leaves the others running. Both the
        /// normal path and the catch end in CloseApp2, which exits the process.
        /// </summary>
        public string StartScripts()
        {
            try
            {
                // Must come first: it sets killTime, the target computer, the host and the port,
                // and it may exit the process on a bad or missing value.
                GetParametersUsingTicket();
                StartTimers();

                // Collectors run in this order, but BuildReturnString writes sections in its own
                // fixed order; this order only decides which sections already exist if a timer
                // fires midway.
                AntiVirusInforamtion();
                CPUInformation();
                DriveInformation2();
                DiskSpaceInformation();
                ScheduledTasks2();
                SystemInformation();
                WindowsSystemUpdates();

                // Finish sending the data
                PutParametersUsingTicket2();

                // Close timers
                sendDataTimer.Stop();
                // Both timers are stopped before the exit call so that neither Elapsed handler can
                // start a second send or a timeout exit in between.
                dropDeadTimer.Stop();

                // Closing Application
                CloseApp2(ExitCode.EXIT_CODE_GOOD);
            }
            catch (Exception e)
            {
                String str = e.ToString();
                // Logs the exception with the numeric exit code, 2, before exiting with that code.
                Constants.Logging("ERROR:", e, string.Format("Exception StartScripts Error Code: {0}", Convert.ToInt16(ExitCode.EXIT_CODE_TOP_EXCEPTION)), ref logging, ref logLocation);
                CloseApp2(ExitCode.EXIT_CODE_TOP_EXCEPTION);
            }
            return (" ");
        }

        /// <summary>
        /// Reads one value from a fixed registry key on requestedComp through
        /// GetAntiVirus.GetRegistryKeyValue. It returns true only when the value reads as the
        /// string "1"; any other value, or an exception, gives false.
        /// </summary>
        private bool CheckMyRegistryValue()
        {
            bool state = false;
            string subkey = "SOFTWARE\\Obtebex";
            string MyKeyName = "MyDebugSwitch";
            try
            {
                string MyKeyValue = GetAntiVirus.GetRegistryKeyValue(subkey, MyKeyName, requestedComp);
                Constants.Logging("NORMAL:", null, string.Format("CheckMyRegistryValue is {0}. Writing output file: {0}", MyKeyValue, jsonOutPutFile), ref bDebugLogging, ref logLocation);
                // This works for both REGISTRY_TYPES, REG_SZ and REG_DWORD
                if (MyKeyValue == "1")
                {
                    state = true;
                }
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception CheckMyRegistryValue: ", ref logging, ref logLocation);
            }
            return state;
        }

        /// <summary>
        /// Reads the process command line into fields and into the static settings of Request.
        /// Switches such as ODS and DEBUG are tested only for a non-null lookup result, and their
        /// values are not read. Any exception, such as a non-numeric TO, PORT or PID, is logged and
        /// ends the process with EXIT_CODE_ERROR.
        /// </summary>
        private void GetParametersUsingTicket()
        {
            try
            {
                // GetCommandLineArgs returns the executable path as its first element, followed by
                // the arguments; the keyed lookups below read from the Arguments object built from
                // this array.
                string[] args = System.Environment.GetCommandLineArgs();
                Arguments CommandLine = new Arguments(args);
                // Collects a summary of the settings, each piece starting with ", ", which is
                // logged once all arguments are processed.
                string ret = "";
                
                // Turn on logging to use Debug View app
                if (CommandLine["ODS"] != null)
                    Constants.bLogToOutputDebugString = true;
                else
                    Constants.bLogToOutputDebugString = false;

                // Turn on logging if LOG is in the command line
                if (CommandLine["LOG"] != null)
                {
                    // LOG is read before anything is logged, so the starting lines below already
                    // go to this path.
                    logging = true;
                    logLocation = CommandLine["LOG"];
                    // The request library gets the same log path, so its messages land next to
                    // this class's messages.
                    Request.sLogFilePath = logLocation;
                }

                if (CommandLine["TO"] != null)
                {
                    // The TO value is in minutes: TO=5 gives 300000 ms and TO=1.5 gives 90000 ms.
                    // A non-numeric value throws and ends the run through the catch below.
                    killTime = TimeSpan.FromMinutes(Convert.ToDouble(CommandLine["TO"])).TotalMilliseconds;
                } 
                else
                {
                    // 720000 ms is 12 minutes, which puts the send-data timer at 11 minutes.
                    killTime = 720000; // 12 minutes 
                }

                // Set the computer name to the name we would like to connect to or default
                if (CommandLine["COMPUTER"] != null)
                {
                    requestedComp = CommandLine["COMPUTER"];
                    // "." is shorthand for the local computer and is replaced by its name.
                    if (requestedComp == ".")
                        requestedComp = Environment.MachineName;
                }
                else
                {
                    requestedComp = Environment.MachineName;
                }

                // This is the first line in the log
                Constants.Logging("NORMAL:", null, string.Format("**** Starting ElviRex on {0} User:{1} ", requestedComp.ToUpper(), System.Security.Principal.WindowsIdentity.GetCurrent().Name), ref logging, ref logLocation);
                // Written before DEBUG is read, so these two lines depend only on LOG.
                Constants.Logging("NORMAL:", null, string.Format("Starting GetParametersUsingTicket on {0}", requestedComp.ToUpper()), ref logging, ref logLocation);

                // Check the command line for debug mode being on
                if (CommandLine["DEBUG"] != null)
                {
                    // DEB: messages start from here; the checks later in this method already
                    // follow it.
                    bDebugLogging = true;
                }
                ret += String.Format(", Debug Set: {0}", bDebugLogging);

                // Save Output Flag
                if (CommandLine["OUTPUT"] != null)
                {
                    // The OUTPUT value is both the switch and the file path; without OUTPUT no
                    // copy is written.
                    saveOutPut = true;
                    jsonOutPutFile = CommandLine["OUTPUT"];
                }
                ret += String.Format(", Output File Location: {0}", jsonOutPutFile);


                // Process the Component ID
                if (CommandLine["CID"] != null)
                {
                    compID = CommandLine["CID"];
                }
                ret += String.Format(", compID: {0}", compID);

                // Process the GroupID
                if (CommandLine["GID"] != null)
                {
                    // A group run always targets the local computer: whatever COMPUTER gave is
                    // replaced, and the replacement is only noted when DEBUG is on.
                    groupID = CommandLine["GID"];
                    if (requestedComp != null && requestedComp != "")
                    {
                        Constants.Logging("DEB:", null, string.Format("Computer name \"{0}\" was entered on the command line when using a Group ID \"{1}\". Computer name will be reset.", requestedComp.ToUpper(), groupID), ref bDebugLogging, ref logLocation);
                    }
                    requestedComp = Environment.MachineName;
                }
                ret += String.Format(", Group ID: {0}", groupID);


                // Set the Port
                if (CommandLine["PORT"] != null)
                {
                    // Convert.ToUInt16 accepts 0 to 65535. A value such as 70000 throws
                    // OverflowException, which the outer catch turns into EXIT_CODE_ERROR rather
                    // than the port error below.
                    Request.sPort = Convert.ToUInt16(CommandLine["PORT"]);
                }
                ret += String.Format(", Port: {0}", Request.sPort);
                // A port of zero ends the run here, whether it came from PORT=0 or PORT was absent
                // and Request.sPort held zero. CloseApp2 does not return, so the HOST check is not
                // reached.
                if (0 == Request.sPort)
                {
                    Constants.Logging("DEB:", null, string.Format("BAD PORT: {0}", Request.sPort), ref bDebugLogging, ref logLocation);
                    CloseApp2(ExitCode.EXIT_CODE_PORT_NUMBER_ERROR);
                }

                // Set the Host
                if (CommandLine["HOST"] != null)
                {
                    Request.sHostServer = CommandLine["HOST"];
                }
                else
                {
                    // HOST is required; without it the run ends with EXIT_CODE_ERROR before any
                    // collection starts.
                    Constants.Logging("DEB:", null, string.Format("Missing host"), ref bDebugLogging, ref logLocation);
                    CloseApp2(ExitCode.EXIT_CODE_ERROR);
                }

                // PID
                if (CommandLine["PID"] != null)
                {
                    // PID must parse as Int32, or the outer catch ends the run. A PID that parses
                    // but names no running process only loses the parent watch, because the inner
                    // catch swallows the lookup failure.
                    int PID = Convert.ToInt32(CommandLine["PID"]);
                    try
                    {
                        parentProcess = Process.GetProcessById(PID);
                        // Without EnableRaisingEvents the Exited event is not raised, and
                        // parentProcess_Exited would not run.
                        parentProcess.EnableRaisingEvents = true;
                        parentProcess.Exited += new EventHandler(parentProcess_Exited);
                    }
                    catch (Exception e)
                    {
                        string ex = e.ToString();
                    }
                }

                // Writes the summary, for example " Parameters on PC1: , Debug Set: False, Output
                // File Location: , compID: 7, Group ID: , Port: 8080".
                Constants.Logging("NORMAL:", null, string.Format(" Parameters on {0}: " + ret, requestedComp.ToUpper()), ref logging, ref logLocation);
                Constants.Logging("NORMAL:", null, string.Format("Finished GetParametersUsingTicket on {0}", requestedComp.ToUpper()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                // Any exception while parsing, including those from the Convert calls, ends the
                // run with EXIT_CODE_ERROR (1).
                Constants.Logging("ERROR:", e, "Exception GetParametersUsingTicket", ref logging, ref logLocation);
                CloseApp2(ExitCode.EXIT_CODE_ERROR);
            }
        }

        // Build the return data and send it to the server
        private void PutParametersUsingTicket2()
        {
            // Builds the JSON with BuildReturnString and sends it with up to three SendRequest
            // attempts. It runs on the main thread at the end of StartScripts and on a pool thread
            // from SendData_Elapsed. On total failure it still writes the OUTPUT copy and then
            // exits with EXIT_CODE_HTTP_CONNECTION_ERROR; an exception exits at once with
            // EXIT_CODE_ERROR.
            string data = "";
            string jsonAsString = "";
            bool bResults = true;

            Request reqResp = new Request();
            // Filled by SendRequest with the library's result code, which is logged in hex on each
            // failed try.
            Request.rrCode rc = 0;
            

            Constants.Logging("NORMAL:", null, string.Format("Starting PutParametersUsingTicket on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            try
            {
                ReturnFileCode retFileCode = ReturnFileCode.FILE_CODE_ERROR;

                // data holds the JSON only when the result is FILE_CODE_GOOD; on error it stays
                // empty.
                retFileCode = BuildReturnString(ref data);
                switch (retFileCode)
                {
                    // Write File OK
                    case ReturnFileCode.FILE_CODE_GOOD:

                        // Send the datas
                        for (int i = 1; i < 4; i++)
                        {
                            // i counts tries 1 to 3, and a successful send breaks out at once, so
                            // the sleeps only follow failures. jsonAsString receives the reply,
                            // which this method does not read further.
                            if (false == reqResp.SendRequest(232, data, ref jsonAsString, ref rc, true, "ElviRex-PutData"))
                            {
                                // The back-off grows with the try number: 2000, 4000 and 6000 ms,
                                // so three failures add 12 seconds before the exit.
                                System.Threading.Thread.Sleep(i * 2000);
                                Constants.Logging("DEB:", null, string.Format("PutParametersUsingTicket can't send returnJSONString on {0} [{1}] (TRY# {2}, RC: {3}) ", requestedComp.ToUpper(), GetTimerValue(), i, rc.ToString("X")), ref bDebugLogging, ref logLocation);
                                if (i == 3)
                                {
                                    bResults = false;
                                    Constants.Logging("ERROR:", null, string.Format("PutParametersUsingTicket Could Not Send Data for {0} After 3 Tries [Exit Return Code: {1}]", requestedComp.ToUpper(), Convert.ToInt16(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR)), ref logging, ref logLocation);
                                }
                            }
                            else
                            {
                                Constants.Logging("NORMAL:", null, string.Format("Finished PutParametersUsingTicket on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                                break;
                            }
                        }
                        // Write a copy of the return string to a file
                        if (saveOutPut)
                        {
                            // The copy is written whether or not the send succeeded, and before
                            // the failure exit below.
                            Constants.recordJSONFile(data, jsonOutPutFile);
                            Constants.Logging("DEB:", null, string.Format("Save OutPut is TRUE. Writing output file to: {0}", jsonOutPutFile), ref bDebugLogging, ref logLocation);
                        }
                        if (!bResults)
                            CloseApp2(ExitCode.EXIT_CODE_HTTP_CONNECTION_ERROR);
                        break;
                    
                    // Error on writing file
                    case ReturnFileCode.FILE_CODE_ERROR:
                    // default shares the error branch, so any other value is treated as a build
                    // failure.
                    default:
                        Constants.Logging("DEB:", null, string.Format("ERROR: Return JSON file error."), ref bDebugLogging, ref logLocation);
                        CloseApp2(ExitCode.EXIT_CODE_RETURN_FILE_ERROR);
                        break;
                }
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception PutParametersUsingTicket", ref logging, ref logLocation);
                // Exits directly rather than through CloseApp2, so the final close line is not
                // logged on this path.
                Environment.Exit(Convert.ToInt16(ExitCode.EXIT_CODE_ERROR));
            }
        }

        // Used for starting a new PowerShell session (pipeline) to execute commands
        private void OpenPipeline()
        {
            // Creates and opens a new runspace from iss and a pipeline in it, storing both in
            // fields for LoadRunScript to fill and run. A failure is logged, not rethrown, so the
            // caller carries on with whatever the fields then hold.
            try
            {
                Constants.Logging("DEB:", null, "Starting OpenPipeline", ref bDebugLogging, ref logLocation);
                // Create the Runspace
                runspace = RunspaceFactory.CreateRunspace(iss);
                // Open the Runspace 
                runspace.Open();
                // Command we are about to perform 
                pipeLine = runspace.CreatePipeline();

                Constants.Logging("DEB:", null, "Finished OpenPipeline", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception OpenPipeline", ref logging, ref logLocation);
            }
        }

        // Used for closing a PowerShell session (pipeline) after executing commands are complete
        private void ClosePipeLine()
        {
            // Stops and disposes the pipeline, then closes and disposes the runspace, pairing with
            // the OpenPipeline call of the same LoadRunScript. Exceptions are only logged, and an
            // exception in one step skips the steps after it.
            try
            {
                Constants.Logging("DEB:", null, "Starting ClosePipeline", ref bDebugLogging, ref logLocation);

                pipeLine.Stop();
                pipeLine.Dispose();

                runspace.Close();
                runspace.Dispose();

                Constants.Logging("DEB:", null, "Finished ClosePipeline", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception ClosePipeline", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Runs one embedded script in a fresh runspace and returns its output. fileName is the
        /// full manifest resource name, such as "ElviRex.Script_SystemInfo.txt". A missing
        /// resource makes the StreamReader constructor throw, and then null is returned. Script
        /// errors are only logged and do not turn the result into null.
        /// </summary>
        private Collection<PSObject> LoadRunScript(string fileName)
        {
            // objsArray stays null until Invoke returns, which is how callers tell a failed run
            // from one that produced no output.
            Collection<PSObject> objsArray = null;
            try
            {
                Constants.Logging("DEB:", null, "Starting LoadRunScript", ref bDebugLogging, ref logLocation);

                string script;
                // Exposed to the script as $Log once the runspace exists, so the script can call
                // into this LoggingScripts instance.
                LoggingScripts logger = new LoggingScripts();

                // Open the PowerShell Session
                OpenPipeline();

                // Read in the script to run
                StreamReader sr = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName));

                // Load the logging for use with debugView
                runspace.SessionStateProxy.SetVariable("Log", logger);

                // Pass the WMI remote system into the PowerShell session
                pipeLine.Commands.AddScript("$computername='" + CodeGeneration.EscapeSingleQuotedStringContent(requestedComp) + "'");

                // Read in the script, run it, and retrieve the results as an object
                script = sr.ReadToEnd();
                pipeLine.Commands.AddScript(script);
                Constants.Logging("DEB:", null, "Pipeline Commands read in", ref bDebugLogging, ref logLocation);
                // Invoke blocks until both scripts finish; no limit is set here, only the process
                // timers bound it.
                objsArray = pipeLine.Invoke();

                // Non-terminating script errors don't throw. They collect in the Error stream, and
                // this block turns each ErrorRecord into lines for command name and message,
                // position, category and error id, then logs them.
                if (pipeLine.Error.Count > 0)
                {
                    StringBuilder stringb = new StringBuilder();
                    // Read drains the stream one item at a time until EndOfPipeline turns true;
                    // items that are not ErrorRecord objects are skipped.
                    while (!pipeLine.Error.EndOfPipeline)
                    {
                        var value = pipeLine.Error.Read() as PSObject;
                        if (value != null)
                        {
                            var errorRecord = value.BaseObject as ErrorRecord;
                            if (errorRecord != null)
                            {
                                stringb.AppendLine(errorRecord.InvocationInfo.MyCommand.Name + " : " + errorRecord.Exception.Message);
                                stringb.AppendLine(errorRecord.InvocationInfo.PositionMessage);
                                stringb.AppendLine(string.Format("+ CategoryInfo: {0}", errorRecord.CategoryInfo));
                                stringb.AppendLine(string.Format("+ FullyQualifiedErrorId: {0}", errorRecord.FullyQualifiedErrorId));
                            }
                        }
                    }
                    Constants.Logging("DEB:", null, string.Format("PipeLine Error - [Time:{0}] [Mesage:{1}]", GetTimerValue(), stringb.ToString()), ref bDebugLogging, ref logLocation);
                    // Both lines pass bDebugLogging, so neither is written unless DEBUG was given.
                    Constants.Logging("NORMAL:", null, string.Format("PipeLine Error - [Time:{0}] [Mesage:{1}]", GetTimerValue(), stringb.ToString()), ref bDebugLogging, ref logLocation);
                }

                // Close the PowerShell Session
                ClosePipeLine();

                // Close open file handles
                sr.Close();
                sr.Dispose();

                Constants.Logging("DEB:", null, "Finished LoadRunScript", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                // On failure the runspace is still closed, and objsArray keeps the value it had
                // when the exception arose, so a throw after Invoke still returns the output.
                Constants.Logging("ERROR:", e, "Exception LoadRunScript", ref logging, ref logLocation);
                // Close the PowerShell Session the script failed in
                ClosePipeLine();
            }

            return objsArray;
        }

        /// <summary>
        /// Runs an embedded script through a PowerShell instance with its own runspace and no $Log
        /// variable. It starts the run with BeginInvoke, waits up to 240000 ms (four minutes) on
        /// the wait handle, then collects the items from EndInvoke and drops null ones. Unlike
        /// LoadRunScript it never returns null: a failure gives the collection as filled so far,
        /// possibly empty.
        /// </summary>
        private Collection<PSObject> LoadRunScriptAsync(string fileName)
        {
            Collection<PSObject> objsArray = new Collection<PSObject>();

            try
            {
                Constants.Logging("DEB:", null, "Starting LoadRunScript", ref bDebugLogging, ref logLocation);

                string script;

                // Read in the script to run
                StreamReader sr = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName));

                // Start a new empty PowerShell session
                PowerShell powerShell = PowerShell.Create().AddScript("$computername='" + CodeGeneration.EscapeSingleQuotedStringContent(requestedComp) + "'");

                script = sr.ReadToEnd();
                powerShell.Commands.AddScript(script);
                Constants.Logging("DEB:", null, "Pipeline Commands read in", ref bDebugLogging, ref logLocation);

                IAsyncResult results = powerShell.BeginInvoke();
                results.AsyncWaitHandle.WaitOne(240000, true);

                foreach (PSObject outputLine in powerShell.EndInvoke(results))
                {
                    if (outputLine != null)
                    {
                        objsArray.Add(outputLine);
                    }
                }
                sr.Close();
                sr.Dispose();
                Constants.Logging("DEB:", null, "Finished LoadRunScript", ref bDebugLogging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in LoadRunScript", ref logging, ref logLocation);
            }

            return objsArray;
        }

        // Collects Windows Update Data
        private void WindowsSystemUpdates()
        {
            // Runs the update script and reads each returned row as a two-element array, name then
            // value. critical_count, important_count and optional_count are summed into
            // wu.total_count, titles is only logged, and error or notification-level rows are
            // logged. Any such row, or any unknown name, leaves wu.total_count null, so no count
            // is reported from that run.
            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting WindowsSystemUpdates on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> objsArray;

                string resource = "ElviRex.Script_WindowsUpdates2.txt";

                // The total count of updates to be returned to the main program
                bool isComplete = false;
                bool noErrors = true;
                // Int16 running sum of the three counts; for example rows of 2, 7 and 1 give 10.
                short total_Count = 0;

                // Pass the resource name of the PS file that we want to open and examine
                objsArray = LoadRunScript(resource);

                // check for result
                Constants.Logging("NORMAL:", null, string.Format(" WU: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()),ref logging, ref logLocation);
                if (objsArray != null)
                {
                    // start parsing script return
                    lock (globalLock)
                    {
                        foreach (PSObject objInScript in objsArray)
                        {
                            // A row that is not an object[] makes this cast throw, and the outer
                            // catch then ends the whole method, leaving wu.total_count as it was
                            // before.
                            string itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                            ushort item = 0;
                            string itemValue = "";

                            // These four names carry text; every other name, known or not, must
                            // carry a value Convert.ToUInt16 accepts. A null value reads as 0,
                            // while a negative or above-65535 value throws and ends the method.
                            if (itemName != "update_session_error" && itemName != "reliability_records_error" && itemName != "titles" && itemName != "autoupdate_notification_level")
                            {
                                item = Convert.ToUInt16(((object[])objInScript.BaseObject)[1]);
                                if (!isComplete)
                                {
                                    isComplete = true;
                                }
                            }
                            else
                            {
                                // A null text value becomes an empty string rather than throwing
                                // in ToString.
                                if(((object[])objInScript.BaseObject)[1] == null)
                                {
                                    itemValue = "";
                                }
                                else
                                {
                                    itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString());
                                }
                            }

                            switch (itemName)
                            {
                                case "critical_count":
                                    // The sum is converted back to Int16, so a total above 32767
                                    // throws OverflowException and ends the method without setting
                                    // the count.
                                    total_Count = Convert.ToInt16(total_Count + item);
                                    break;
                                case "important_count":
                                    total_Count = Convert.ToInt16(total_Count + item);
                                    break;
                                case "optional_count":
                                    total_Count = Convert.ToInt16(total_Count + item);
                                    break;

                                // Old data that is no longer used
                                case "total_updates_current_month":
                                    break;
                                case "failed_updates_current_month":
                                    break;
                                case "total_updates_last_month":
                                    break;
                                case "failed_updates_last_month":
                                    break;

                                // New data for debug logging
                                case "titles":
                                    Constants.Logging("NORMAL:", null, string.Format("{0} - List of Updates, {1}", requestedComp.ToUpper(),itemValue), ref logging, ref logLocation);
                                    break;

                                // Error code cases
                                case "update_session_error":
                                    noErrors = false;
                                    Constants.Logging("ERROR:", null, string.Format("WindowsSystemUpdates: UpdateSessionError Error from {0}, {1}",requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                    // Looks for one fixed code in the upper-cased message to
                                    // choose between the two ERROR: texts; both branches leave
                                    // noErrors false.
                                    if (itemValue.ToUpper().IndexOf("800706BA") != -1)
                                    {
                                        Constants.Logging("ERROR:", null, string.Format(" ********** Exception Error Code 800706BA **********   This error occurs when PASystemDetials can't run because RPC is not running on {0}. PASystemDetials returns \"1\" to the main service to flag the use of PAExec on the next run of PASystemDetials on {1}. ", requestedComp.ToUpper(), requestedComp.ToUpper()), ref logging, ref logLocation);
                                    }
                                    else
                                    {
                                        Constants.Logging("ERROR:", null, string.Format("An error has occurs with WindowsSystemUpdates. PASystemDetials returns \"1\" to the main service to flag the use of PAExec on the next run of PASystemDetials on {0}. ", requestedComp.ToUpper()), ref logging, ref logLocation);
                                    }
                                    break;
                                case "autoupdate_notification_level":
                                    // Any notification-level row, whatever its value, also
                                    // withholds the count.
                                    noErrors = false;
                                    Constants.Logging("ERROR:", null, string.Format("WindowsSystemUpdates: Autoupdate Notification Level for {0} is set to {1}", requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                    break;
                                case "reliability_records_error":
                                    noErrors = false;
                                    Constants.Logging("ERROR:", null, string.Format("WindowsSystemUpdates: ReliabilityRecordsError Error from {0}, {1}", requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                    break;

                                // Unknown names arrive here only after their value converted to
                                // UInt16; they also withhold the count.
                                default:
                                    noErrors = false;
                                    Constants.Logging("DEB:", null, string.Format("Item: {0} did not match class member name in the WindowsSystemUpdates class.", itemName), ref bDebugLogging, ref logLocation);
                                    break;
                            }
                        }
                        // With any flagged row, total_count is set to null rather than to the
                        // partial sum.
                        if (noErrors)
                        {
                            wu.total_count = Convert.ToUInt16(total_Count);
                        }
                        else
                        {
                            wu.total_count = null;
                        }
                    } // lock (globalLock)

                    // Logs the raw sum even when the stored count was set to null.
                    Constants.Logging("NORMAL:", null, string.Format(" WU: Total Count of Updates [Server:{0} Count:{1}] [{2}]", requestedComp.ToUpper(), Convert.ToUInt16(total_Count), GetTimerValue()), ref logging, ref logLocation);
                }
                else
                {
                    // A null result means the script could not be loaded or run; wu is left
                    // unchanged.
                    Constants.Logging("DEB:", null, "WindowsSystemUpdates LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished WindowsSystemUpdates on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in WindowsSystemUpdates", ref logging, ref logLocation);
            }
        }

        // Collects AntiVirus Data
        private void AntiVirusInforamtion()
        {
            // Has no script of its own: GetAntiVirus.FindAVProduct is given requestedComp and
            // fills avi through the ref parameter. The call runs inside globalLock because it
            // writes a field that BuildReturnString reads.
            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting AntiVirusInforamtion on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                GetAntiVirus av = new GetAntiVirus();
                string AV_Ret = "";
                lock (globalLock)
                {
                    AV_Ret = av.FindAVProduct(requestedComp, ref avi);
                }
                
                Constants.Logging("NORMAL:", null, string.Format("Finished AntiVirusInforamtion on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in AntiVirusInforamtion", ref logging, ref logLocation);
            }
        }

        // Collects System Information Data
        private void SystemInformation()
        {
            // Runs the system-info script and copies each [name, value] row into the matching si
            // field, converting numeric ones with Convert and the two CIM datetimes with ParseCIM.
            // Error rows and unknown names are logged at ERROR and leave si unchanged. A null
            // value, or a value the numeric conversion rejects, throws, and the outer catch then
            // ends the parsing while keeping the rows already copied.
            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting SystemInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                Collection<PSObject> objsArray;
                string resource = "ElviRex.Script_SystemInfo.txt";

                // Pass the resource name of the PS file that we want to open and examine
                objsArray = LoadRunScript(resource);

                // check for result
                Constants.Logging("NORMAL:", null, string.Format(" SI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                if (objsArray != null)
                {
                    lock (globalLock)
                    {
                        // start parsing script return
                        foreach (PSObject objInScript in objsArray)
                        {
                            // For a two-element row the loop body runs once; each pass reads
                            // elements 0 and 1 of the row.
                            for (int i = 0; i < ((object[])objInScript.BaseObject).Length - 1; i++)
                            {
                                String itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                // The value is trimmed before CleanUpString replaces its double
                                // quotes; a null value throws here.
                                String item = CleanUpString(((object[])objInScript.BaseObject)[1].ToString().Trim());

                                switch (itemName)
                                {
                                    case "current_time_zone":
                                        // Convert.ToInt16 takes a signed whole number, so "-300"
                                        // is stored as -300; other text throws.
                                        si.current_time_zone = Convert.ToInt16(item);
                                        break;

                                    case "daylight_in_effect":
                                        si.daylight_in_effect = item;
                                        break;

                                    case "domain":
                                        si.domain = item;
                                        break;

                                    case "description":
                                        si.description = item;
                                        break;

                                    case "manufacturer":
                                        si.manufacturer = item;
                                        break;

                                    case "model":
                                        si.model = item;
                                        break;

                                    case "number_of_processors":
                                        si.number_of_processors = Convert.ToUInt32(item);
                                        break;

                                    case "system_type":
                                        si.system_type = item;
                                        break;

                                    case "total_physical_memory":
                                        si.total_physical_memory = Convert.ToUInt64(item);
                                        break;

                                    case "caption":
                                        si.caption = item;
                                        break;

                                    case "o_s_architecture":
                                        si.os_architecture = item;
                                        break;

                                    case "version":
                                        si.version = item;
                                        break;

                                    case "last_boot_up_time":
                                        // ParseCIM returns DateTime.MinValue for anything it
                                        // cannot read, and that becomes a null field. A readable
                                        // value is stored in the sortable "s" pattern
                                        // yyyy-MM-ddTHH:mm:ss, dropping milliseconds and the UTC
                                        // offset.
                                        DateTime bootDate = ParseCIM(item);
                                        if (bootDate != DateTime.MinValue)
                                        {
                                            si.last_boot_up_time = bootDate.ToString("s");
                                        }
                                        else
                                        {
                                            si.last_boot_up_time = null;
                                        }
                                        break;

                                    case "local_date_time":
                                        DateTime localDate = ParseCIM(item);
                                        if (localDate != DateTime.MinValue)
                                        {
                                            si.local_date_time = localDate.ToString("s");
                                        }
                                        else
                                        {
                                            si.local_date_time = null;
                                        }
                                        break;

                                    case "size_stored_in_paging_files":
                                        si.size_stored_in_paging_files = Convert.ToUInt64(item);
                                        break;

                                    case "firewall_enabled":
                                        si.firewall_enabled = Convert.ToUInt16(item);
                                        break;

                                    case "computer_system_error":
                                        Constants.Logging("ERROR:", null, string.Format("System Information Error from {0}, {1}", requestedComp.ToUpper(), item), ref logging, ref logLocation);
                                        // These error rows are logged with their value and leave
                                        // the matching si fields as they were.
                                        i++;
                                        break;

                                    case "operating_system_error":
                                        Constants.Logging("ERROR:", null, string.Format("Operating Information Error from {0}, {1}", requestedComp.ToUpper(), item), ref logging, ref logLocation);
                                        i++;
                                        break;

                                    case "firewall_enabled_error":
                                        Constants.Logging("ERROR:", null, string.Format("Firewall Enabled Error from {0}, {1}", requestedComp.ToUpper(), item), ref logging, ref logLocation);
                                        i++;
                                        break;

                                    default:
                                        // Unlike in WindowsSystemUpdates, an unknown name here is
                                        // logged at ERROR and does not stop other fields from
                                        // being set.
                                        Constants.Logging("ERROR:", null, string.Format("Item: {0} did not match class member name in the SystemInformation class.", itemName), ref logging, ref logLocation);
                                        break;
                                }
                            }
                        }
                    } // lock (globalLock)
                }
                else
                {
                    Constants.Logging("DEB:", null, "SystemInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished SystemInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in SystemInformation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Builds one CPUInfomation per script output object and adds it to cpuList when it had a
        /// non-empty name or an error row. An output object is either an array of [name, value]
        /// pairs or a single flat [name, value] pair. The inner loop first treats element i as a
        /// pair and, when that cast fails, falls back to reading the object itself as the pair.
        /// </summary>
        private void CPUInformation()
        {
            Collection<PSObject> objsArray;
            CPUInfomation cpu;

            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting CPUInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                string resource = "ElviRex.Script_CPUInformation.txt";

                // Pass the resource name of the PS file that we want to open and examine
                objsArray = LoadRunScript(resource);

                // check for result
                Constants.Logging("NORMAL:", null, string.Format(" CI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                if (objsArray != null)
                {
                    // start parsing script return
                    lock (globalLock)
                    {
                        foreach (PSObject objInScript in objsArray)
                        {
                            cpu = new CPUInfomation();
                            cpu.complete_code = InCompleteCode;

                            // Set by a non-empty name or an error row; only then is this CPU
                            // record added.
                            bool acceptObject = false;

                            for (int i = 0; i < ((object[])objInScript.BaseObject).Length; i++)
                            {
                                string itemName = null;
                                string itemValue = null;
                                bool badObj = false;
                                try
                                {
                                    // Casting element i to object[] throws InvalidCastException
                                    // when the object is a flat pair, because element 0 is then
                                    // the name itself; badObj then selects the flat reading.
                                    itemName = ConvertPSNameToClassName(((object[])((object[])objInScript.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception e)
                                {
                                    badObj = true;
                                    String str = e.ToString();
                                }
                                if (!badObj)
                                    itemValue = CleanUpString(((object[])((object[])objInScript.BaseObject)[i])[1].ToString());
                                else try
                                    {
                                        itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString());
                                        // Skips the value element of a flat pair so the next pass
                                        // does not treat it as a name; with two elements this ends
                                        // the loop.
                                        i++;
                                    }
                                    catch (Exception e)
                                    {
                                        // If the flat reading also throws, itemName stays null and
                                        // the switch falls to default, which logs an empty item
                                        // name.
                                        String str = e.ToString();
                                    }
                                switch (itemName)
                                {
                                    case "name":
                                        cpu.name = itemValue;
                                        // An empty name keeps acceptObject unchanged, so without
                                        // an error row the record is dropped.
                                        if (itemValue == "" || itemValue is null) { }
                                        else
                                            acceptObject = true;
                                        break;

                                    case "number_of_cores":
                                        // CleanUpString has already turned null into "", and
                                        // Convert.ToUInt32("") throws FormatException, so an empty
                                        // core count or clock speed ends parsing for all remaining
                                        // CPUs.
                                        cpu.number_of_cores = Convert.ToUInt32(itemValue);
                                        break;

                                    case "max_clock_speed":
                                        cpu.max_clock_speed = Convert.ToUInt32(itemValue);
                                        break;

                                    case "processor_id":
                                        cpu.processor_id = itemValue;
                                        break;

                                    case "device_id":
                                        cpu.device_id = itemValue;
                                        break;

                                    case "error":
                                        // complete_code is passed by ref so Error_Handler can
                                        // replace the "0" with the code it finds; the record is
                                        // accepted even with no name.
                                        Error_Handler("CPUInformation", requestedComp.ToUpper(), itemValue, ref cpu.complete_code);
                                        acceptObject = true;
                                        break;

                                    default:
                                        Constants.Logging("ERROR:", null, string.Format("Item: {0} did not match class member name in the CPUInformation class.", itemName), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (acceptObject)
                            {
                                // A code still at "0" means no hex code replaced it, including an
                                // error row without one, so such a record is marked complete.
                                if (cpu.complete_code == InCompleteCode) cpu.complete_code = CompleteCode;
                                cpuList.Add(cpu);
                                acceptObject = false;
                            }
                        }
                    } // lock (globalLock)
                }
                else
                {
                    Constants.Logging("DEB:", null, "CPUInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished CPUInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in CPUInformation", ref logging, ref logLocation);
            }
        }
        /// <summary>
        /// Logs a collector's error value for requestedComp and, when the value contains "0x",
        /// copies the eight characters after the first "0x" into complete_code; "failed 0x1234ABCD"
        /// sets it to "1234ABCD". Fewer than eight characters after "0x" make Substring throw into
        /// the caller's outer catch. One specific code gets a longer message, and every other value
        /// is logged with the calling function's name.
        /// </summary>
        private void Error_Handler(string callingFunc, string requestedComp, string itemValue, ref string complete_code)
        {
            // Check to see if it is a real WMI error code
            if (itemValue.IndexOf("0x") != -1)
                complete_code = itemValue.Substring(itemValue.IndexOf("0x") + 2, 8);

            if (complete_code == "800706BA")
            {
                Constants.Logging("ERROR:", null, string.Format(" ********** Exception Error Code {0} **********   This error occurs when PASystemDetials can't run because RPC is not running on {1}. PASystemDetials returns \"1\" to the main service to flag the use of PAExec on the next run of PASystemDetials on {1}. ", complete_code, requestedComp.ToUpper()), ref logging, ref logLocation);
            }
            else
            {
                Constants.Logging("ERROR:", null, string.Format("{0} Error from {1}, {2}", callingFunc, requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
            }
        } 

        /// <summary>
        /// Builds one ScheduledTasks per script output object, with the same pair-or-flat reading
        /// as CPUInformation, and adds it to tasksList. bErrored is set once per object and not
        /// reset inside the inner loop, so an object read in the flat form, such as a single error
        /// pair, is not added, while a nested object with no matching names still is.
        /// </summary>
        private void ScheduledTasks2()
        {
            Collection<PSObject> objsArray;
            ScheduledTasks task;

            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting ScheduledTasks2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                task = new ScheduledTasks();

                 string resource = "ElviRex.Script_SchTasksInfo.txt";
                
                objsArray = LoadRunScript(resource);

                Constants.Logging("NORMAL:", null, string.Format(" ST: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                // check for result
                if (objsArray != null)
                {
                    // start parsing script return
                    lock (globalLock)
                    {
                        foreach (PSObject objInScript in objsArray)
                        {
                            bool bErrored = false;
                            // A fresh object per output row, so fields never carry over between
                            // tasks.
                            task = new ScheduledTasks();
                            for (int i = 0; i < ((object[])objInScript.BaseObject).Length; i++)
                            {
                                String itemName = null;
                                String itemValue = null;

                                try
                                {
                                    itemName = ConvertPSNameToClassName(((object[])((object[])objInScript.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception e)
                                {
                                    bErrored = true;
                                    String str = e.ToString();
                                }
                                if (!bErrored)
                                    itemValue = CleanUpString(((object[])((object[])objInScript.BaseObject)[i])[1].ToString());
                                else try
                                    {
                                        itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString());
                                        // Skips the value element of a flat pair so it is not read
                                        // as the next name.
                                        i++;
                                    }
                                    catch (Exception e)
                                    {
                                        String str = e.ToString();                                
                                    }

                                switch (itemName)
                                {
                                    case "name":
                                        task.task_name = itemValue;
                                        break;

                                    case "state":
                                        task.status = itemValue;
                                        break;

                                    case "last_run_time":
                                        try
                                        {
                                            // Convert.ToDateTime reads the text with the current
                                            // culture. Text it can't read, including the empty
                                            // string CleanUpString makes from null, sets
                                            // last_run_time to null, while a DateTime.MinValue
                                            // result leaves the field untouched.
                                            DateTime dt = Convert.ToDateTime(itemValue);
                                            if (dt != DateTime.MinValue)
                                                task.last_run_time = dt.ToString("s");
                                        }
                                        catch
                                        {
                                            task.last_run_time = null;
                                        }
                                        break;
                                    case "last_task_result":
                                        // An empty result is sent as null instead of "".
                                        if (itemValue != "")
                                            task.last_result = itemValue;
                                        else
                                            task.last_result = null;
                                        break;

                                    case "error":
                                        Constants.Logging("ERROR:", null, string.Format("ScheduledTasks2 Error from {0}, {1}", requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                        break;

                                    default:
                                        Constants.Logging("ERROR:", null, string.Format("Item: {0} did not match class member name in the ScheduledTasks2 class.", itemName), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (!bErrored)
                                tasksList.Add(task);
                        }

                    } // lock (globalLock)
                }
                else
                {
                    Constants.Logging("DEB:", null, "ScheduledTasks2 LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished ScheduledTasks2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in ScheduledTasks2", ref logging, ref logLocation);
            }
        } // ScheduledTasks2()

        /// <summary>
        /// Builds one DriveInfomation per script output object, reading pairs as in CPUInformation,
        /// and adds it to diskInformation only when a media_type value contains the lower-case text
        /// "hard disk". badObj is reset for every element, so a flat pair is read once through the
        /// fallback and the loop then ends.
        /// </summary>
        private void DriveInformation2()
        {
            Collection<PSObject> objsArray;
            DriveInfomation drive;

            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting DriveInformation2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                drive = new DriveInfomation();
                
                string resource = "ElviRex.Script_HardDiskInfo.txt";

                // Pass the resource name of the PS file that we want to open and examine
                objsArray = LoadRunScript(resource);

                // check for result
                Constants.Logging("NORMAL:", null, string.Format(" DI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                if (objsArray != null)
                {
                    // start parsing script return
                    lock (globalLock)
                    {
                        foreach (PSObject objInScript in objsArray)
                        {
                            // Only a matching media_type row sets this, so an object without one
                            // is never added.
                            bool addObj = false;
                            drive = new DriveInfomation();
                            for (int i = 0; i < ((object[])objInScript.BaseObject).Length; i++)
                            {
                                String itemName = null;
                                String itemValue = null;
                                bool badObj = false;
                                try
                                {
                                    itemName = ConvertPSNameToClassName(((object[])((object[])objInScript.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception e)
                                {
                                    badObj = true;
                                    String str = e.ToString();
                                }
                                if (!badObj)
                                    itemValue = CleanUpString(((object[])((object[])objInScript.BaseObject)[i])[1].ToString());
                                else try
                                    {
                                        itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception e)
                                    {
                                        String str = e.ToString();
                                    }

                                switch (itemName)
                                {
                                    case "index":
                                        drive.index = itemValue;
                                        break;

                                    case "media_type":
                                        // IndexOf is case-sensitive, so "Fixed hard disk media"
                                        // marks the drive for adding and "Fixed Hard Disk" does
                                        // not; media_type itself is not stored.
                                        if (itemValue.IndexOf("hard disk") != -1)
                                            addObj = true;
                                        break;

                                    case "status":
                                        drive.status = itemValue;
                                        break;

                                    case "disk_drive_error":
                                        // An error row is logged and never sets addObj, so an
                                        // object holding only an error is not added.
                                        Constants.Logging("ERROR:", null, string.Format("DriveInformation2 Error from {0}, {1}", requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                        break;

                                    default:
                                        Constants.Logging("ERROR:", null, string.Format("Item: {0} did not match class member name in the DriveInformation2 class.", itemName), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (addObj)
                            {
                                diskInformation.Add(drive);
                            }
                        }

                    } // lock (globalLock)
                }
                else
                {
                    Constants.Logging("DEB:", null, "DriveInformation2 LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished DriveInformation2 on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in DriveInformation2", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Builds one DiskSpaceInformation per output object, reading pairs as in CPUInformation,
        /// and adds it to diskSpaceList only when its size is above zero. free_space and size must
        /// be whole numbers within the UInt64 range; an empty or negative value throws and ends
        /// parsing for every remaining disk.
        /// </summary>
        private void DiskSpaceInformation()
        {
            Collection<PSObject> objsArray;
            DiskSpaceInformation disk;

            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting DiskSpaceInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                disk = new DiskSpaceInformation();

                string resource = "ElviRex.Script_DiskSpaceInfo.txt";

                // Pass the resource name of the PS file that we want to open and examine
                objsArray = LoadRunScript(resource);

                // check for result
                Constants.Logging("NORMAL:", null, string.Format(" DS: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                if (objsArray != null)
                {
                    // start parsing script return
                    lock (globalLock)
                    {
                        foreach (PSObject objInScript in objsArray)
                        {
                            bool addObj = false;

                            disk = new DiskSpaceInformation();
                            for (int i = 0; i < ((object[])objInScript.BaseObject).Length; i++)
                            {
                                String itemName = null;
                                String itemValue = null;
                                bool badObj = false;
                                try
                                {
                                    itemName = ConvertPSNameToClassName(((object[])((object[])objInScript.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception e)
                                {
                                    badObj = true;
                                    String str = e.ToString();
                                }
                                if (!badObj)
                                    itemValue = CleanUpString(((object[])((object[])objInScript.BaseObject)[i])[1].ToString());
                                else try
                                    {
                                        itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception e)
                                    {
                                        String str = e.ToString();
                                    }

                                switch (itemName)
                                {
                                    case "name":
                                        disk.name = itemValue;
                                        break;

                                    case "free_space":
                                        disk.free_space = Convert.ToUInt64(itemValue);
                                        break;

                                    case "size":
                                        disk.size = Convert.ToUInt64(itemValue);
                                        // A size of "0" leaves addObj false, so that volume is
                                        // skipped.
                                        if (disk.size > 0)
                                            addObj = true;
                                        break;

                                    case "disk_space_error":
                                        Constants.Logging("ERROR:", null, string.Format("Disk Space Error from {0}, {1}", requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                        // Increments i so the element after an error pair is
                                        // skipped as well.
                                        i++;
                                        break;

                                    default:
                                        Constants.Logging("ERROR:", null, string.Format("Item: {0} did not match class member name in the DiskSpaceInformation class.", itemName), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (addObj)
                            {
                                diskSpaceList.Add(disk);
                            }
                        }

                    } // lock (globalLock)
                }
                else
                {
                    Constants.Logging("DEB:", null, "DiskSpaceInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished DiskSpaceInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in DiskSpaceInformation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Builds one AppInventory per output object from display_name, display_version and
        /// publisher pairs, reading them as in ScheduledTasks2 and adding each object to appList
        /// unless it was read in the flat form. A null value in a nested pair becomes an empty
        /// string instead of throwing.
        /// </summary>
        private void AppInventoryInformation()
        {
            Collection<PSObject> objsArray;
            AppInventory app;

            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting AppInventoryInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                app = new AppInventory();

                string resource = "ElviRex.Script_AppInventoryInfo.txt";

                // Pass the resource name of the PS file that we want to open and examine
                objsArray = LoadRunScript(resource);

                // check for result
                Constants.Logging("NORMAL:", null, string.Format(" AI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                if (objsArray != null)
                {
                    // start parsing script return
                    lock (globalLock)
                    {
                        foreach (PSObject objInScript in objsArray)
                        {
                            // Not reset inside the inner loop, so one flat reading keeps this
                            // object out of appList.
                            bool bErrored = false;
                            app = new AppInventory();

                            for (int i = 0; i < ((object[])objInScript.BaseObject).Length; i++)
                            {
                                String itemName = null;
                                String itemValue = null;

                                try
                                {
                                    itemName = ConvertPSNameToClassName(((object[])((object[])objInScript.BaseObject)[i])[0].ToString());
                                }
                                catch (Exception e)
                                {
                                    bErrored = true;
                                    String str = e.ToString();
                                }
                                if (!bErrored)
                                    if (((object[])((object[])objInScript.BaseObject)[i])[1] == null)
                                        itemValue = "";
                                    else 
                                        itemValue = CleanUpString(((object[])((object[])objInScript.BaseObject)[i])[1].ToString());
                                else try
                                    {
                                        itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception e)
                                    {
                                        String str = e.ToString();
                                    }
                                switch (itemName)
                                {
                                    case "display_name":
                                        app.display_name = itemValue;
                                        break;
                                    case "display_version":
                                        app.display_version = itemValue;
                                        break;
                                    case "publisher":
                                        app.publisher = itemValue;
                                        break;
                                    case "error":
                                        Constants.Logging("ERROR:", null, string.Format("AppInventoryInformation Error from {0}, {1}", requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                        break;

                                    default:
                                        Constants.Logging("ERROR:", null, string.Format("Item: {0} did not match class member name in the AppInventoryInformation class.", itemName), ref logging, ref logLocation);
                                        break;
                                }
                            }
                            if (!bErrored)
                                appList.Add(app);
                        }

                    } // lock (globalLock)
                }
                else
                {
                    Constants.Logging("DEB:", null, "AppInventoryInformation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished AppInventoryInformation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in AppInventoryInformation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Reads each output object as a single flat [name, value] pair and stores serial_number in
        /// bi. A new BIOSInformation replaces bi for every object, so after the loop bi holds only
        /// the last object's data, and a last object without a serial_number row leaves bi empty.
        /// Each pass of the inner loop rereads the same elements 0 and 1.
        /// </summary>
        private void BIOSInfomation()
        {
            Collection<PSObject> objsArray;

            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting BIOSInfomation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                string resource = "ElviRex.Script_BIOSInfo.txt";

                // Pass the resource name of the PS file that we want to open and examine
                objsArray = LoadRunScript(resource);

                // check for result
                Constants.Logging("NORMAL:", null, string.Format(" BI: Script Completed on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                if (objsArray != null)
                {
                    // start parsing script return
                    lock (globalLock)
                    {
                        foreach (PSObject objInScript in objsArray)
                        {
                            bi = new BIOSInformation();

                            for (int i = 0; i < ((object[])objInScript.BaseObject).Length; i++)
                            {
                                String itemName = null;
                                String itemValue = null;
                                bool badObj = false;
                                try
                                {
                                    itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                }
                                catch (Exception e)
                                {
                                    badObj = true;
                                    String str = e.ToString();
                                }
                                if (!badObj)
                                {
                                    itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString().Trim());
                                }
                                else try
                                    {
                                        itemName = ConvertPSNameToClassName(((object[])objInScript.BaseObject)[0].ToString());
                                        itemValue = CleanUpString(((object[])objInScript.BaseObject)[1].ToString());
                                        i++;
                                    }
                                    catch (Exception e)
                                    {
                                        String str = e.ToString();
                                    }
                                switch (itemName)
                                {
                                    case "serial_number":
                                        bi.serial_number = itemValue;
                                        break;

                                    case "bios_error":
                                        Constants.Logging("ERROR:", null, string.Format("BIOSInfomation Error from {0}, {1}", requestedComp.ToUpper(), itemValue), ref logging, ref logLocation);
                                        break;

                                    default:
                                        Constants.Logging("ERROR:", null, string.Format("Item: {0} did not match class member name in the BIOSInfomation class.", itemName), ref logging, ref logLocation);
                                        break;
                                }
                            }
                        }
                    } // lock (globalLock)
                }
                else
                {
                    Constants.Logging("DEB:", null, "BIOSInfomation LoadRunScript returned NULL", ref bDebugLogging, ref logLocation);
                }
                Constants.Logging("NORMAL:", null, string.Format("Finished BIOSInfomation on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception in BIOSInfomation", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Turns a PascalCase property name into the snake_case keys the collectors switch on. An
        /// underscore goes before every upper-case letter after the first character unless the
        /// previous character is a space, then everything is lower-cased. "CriticalCount" becomes
        /// "critical_count" and "OSArchitecture" becomes "o_s_architecture", the key
        /// SystemInformation matches.
        /// </summary>
        private string ConvertPSNameToClassName(string text)
        {
            StringBuilder sb = null;
            try
            {
                // null or empty input returns "", which matches no case and falls to each switch's
                // default.
                if (string.IsNullOrEmpty(text)) return "";

                // A capacity of twice the length covers the worst case of an underscore before
                // every character.
                sb = new StringBuilder(text.Length * 2);
                sb.Append(text[0]);

                for (int i = 1; i < text.Length; i++)
                {
                    if (char.IsUpper(text[i]) && text[i - 1] != ' ') sb.Append('_');
                    sb.Append(text[i]);
                }
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception ConvertPSNameToClassName", ref logging, ref logLocation);
            }
            return sb.ToString().ToLower();
        } // ConvertPSNameToClassName()

        //*************************************************************************

        // This function builds the JSON string that is sent to the server.
        // Each collected section is added under the header structure of "properties" : {}
        private ReturnFileCode BuildReturnString(ref string returnJSONString)
        {
            // Assembles the JSON text by string concatenation: the properties header, then compID,
            // compName and groupID as strings, then each non-empty section serialized by
            // Newtonsoft.Json under its key in a fixed order, then log_entries, then the closing
            // braces. Every section header starts with a comma because groupID is always written
            // just before. The result reaches returnJSONString only when building succeeds, so on
            // an exception the caller's string is unchanged.
            try
            {
                Constants.Logging("NORMAL:", null, string.Format("Starting BuildReturnString {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                string returnJSONString2 = "";

                // Opens two objects, which the two braces of jsonFooter close together.
                string commonHeader = "{\"properties\": {";
                string wuHeader = ",\"windows_updates\": ";
                string avHeader = ",\"antivirus_information\": ";
                string systemInfoHeader = ",\"system_information\": ";
                string cpuHeader = ",\"cpu_information\": ";
                string diskInfoHeader = ",\"drive_information\": ";
                string diskSpaceHeader = ",\"drive_space_information\": ";
                string tasksHeader = ",\"scheduled_task_information\": ";
                string appInfoHeader = ",\"application_information\": ";
                string bioInfoHeader = ",\"bios_information\": ";

                string jsonFooter = "}}";

                // With CID 7, no GID, one CPU and nothing else, the text reads {"properties":
                // {"compID":"7","compName":"PC1","groupID":"","cpu_information": [{...}]}}.
                returnJSONString2 = commonHeader;
                returnJSONString2 += String.Format("\"compID\":\"{0}\",", compID);
                returnJSONString2 += String.Format("\"compName\":\"{0}\",", requestedComp);
                returnJSONString2 += String.Format("\"groupID\":\"{0}\"", groupID);

                // Each section takes the lock on its own, so a collector can run between two
                // sections, but no section is serialized while its collector is still writing it.
                lock (globalLock)
                {
                    if (wu.IsThereData)
                    {
                        returnJSONString2 += wuHeader;
                        string strWU = ConverterObjectToJson(wu);
                        returnJSONString2 += strWU;
                    }
                }
                lock (globalLock)
                {
                    if (avi.IsThereData)
                    {
                        returnJSONString2 += avHeader;
                        string strAV = ConverterObjectToJson(avi);
                        returnJSONString2 += strAV;
                    }
                }
                lock (globalLock)
                {
                    if (si.IsThereData)
                    {
                        returnJSONString2 += systemInfoHeader;
                        string strSI = ConverterObjectToJson(si);
                        returnJSONString2 += strSI;
                    }
                }
                lock (globalLock)
                {
                    // Lists are emitted only when non-empty, so an empty section is left out
                    // rather than sent as [].
                    if (cpuList.Count >= 1)
                    {
                        returnJSONString2 += cpuHeader;
                        string strCPU = ConverterObjectToJson(cpuList);
                        returnJSONString2 += strCPU;
                    }
                }
                lock (globalLock)
                {
                    if (diskInformation.Count >= 1)
                    {
                        returnJSONString2 += diskInfoHeader;
                        string strDI = ConverterObjectToJson(diskInformation);
                        returnJSONString2 += strDI;
                    }
                }
                lock (globalLock)
                {
                    if (diskSpaceList.Count >= 1)
                    {
                        returnJSONString2 += diskSpaceHeader;
                        string strDS = ConverterObjectToJson(diskSpaceList);
                        returnJSONString2 += strDS;
                    }
                }
                lock (globalLock)
                {
                    if (tasksList.Count >= 1)
                    {
                        returnJSONString2 += tasksHeader;
                        string strST = ConverterObjectToJson(tasksList);
                        returnJSONString2 += strST;
                    }
                }
                lock (globalLock)
                {
                    if (appList.Count >= 1)
                    {
                        returnJSONString2 += appInfoHeader;
                        string strAI = ConverterObjectToJson(appList);
                        returnJSONString2 += strAI;
                    }
                }
                lock (globalLock)
                {
                    if (bi.IsThereData)
                    {
                        returnJSONString2 += bioInfoHeader;
                        string strBI = ConverterObjectToJson(bi);
                        returnJSONString2 += strBI;
                    }
                }
                // Refreshed from Constants.errorLog on every build and inserted as a quoted string
                // only when non-empty.
                errorLog = Constants.errorLog;
                if (errorLog != null && errorLog != "")
                {
                    returnJSONString2 += String.Format(",\"log_entries\": \"{0}\"", errorLog);
                }
                returnJSONString2 += jsonFooter;

                Constants.Logging("NORMAL:", null, string.Format("Finishing BuildReturnString {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);

                returnJSONString = returnJSONString2;

                return ReturnFileCode.FILE_CODE_GOOD;
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception BuildReturnString", ref logging, ref logLocation);
                return ReturnFileCode.FILE_CODE_ERROR;
            }
        }

        /// <summary>
        /// Serializes without indentation; for the List&lt;Object&gt; sections each element is
        /// written by its runtime type, giving a JSON array of objects.
        /// </summary>
        private string ConverterObjectToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Starts the drop-dead timer at killTime and the send-data timer one minute earlier, then
        /// records startDate. With the 720000 ms default they fire after 12 and 11 minutes; with
        /// TO=1.5 the values are 90000 and 30000 ms, logged as 1 and 0 mins because of the integer
        /// division. Both timers keep the default AutoReset of true, and each handler closes its
        /// own timer.
        /// </summary>
        private void StartTimers()
        {
            try
            {
                // Convert.ToUInt32 rounds a fractional millisecond value to the nearest whole
                // number.
                UInt32 timeLimit = Convert.ToUInt32(killTime);
                
                dropDeadTimer = new System.Timers.Timer(timeLimit);
                dropDeadTimer.Elapsed += new ElapsedEventHandler(DropDead_Elapsed);
                dropDeadTimer.Start();
                Constants.Logging("NORMAL:", null, string.Format("Starting Drop Dead Timer on {0} RunTime={1} mins", requestedComp.ToUpper(), (timeLimit / 1000 / 60)), ref logging, ref logLocation);

                // Send data should always be 1 minute less than the drop dead timer so we don't collide
                UInt32 sendTimer = timeLimit - 60000;
                // Its Elapsed handler runs on a pool thread while StartScripts keeps collecting on
                // its own thread.
                sendDataTimer = new System.Timers.Timer(sendTimer);
                sendDataTimer.Elapsed += new ElapsedEventHandler(SendData_Elapsed);
                sendDataTimer.Start();
                Constants.Logging("NORMAL:", null, string.Format("Starting Send Data Timer on {0} RunTime={1} mins", requestedComp.ToUpper(), (sendTimer / 1000 / 60)), ref logging, ref logLocation);

                // Set after both timers start, so elapsed times in the log count from here.
                startDate = DateTime.Now;
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception StartTimers", ref logging, ref logLocation);
                CloseApp2(ExitCode.EXIT_CODE_ERROR);
            }
        }

        /// <summary>
        /// Ends the process with EXIT_CODE_SCRIPT_TIMEOUT (3) once the full run time passes,
        /// whatever is still running, including a send started by the send-data timer.
        /// </summary>
        private void DropDead_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Closing the timer first stops AutoReset from raising Elapsed again while the
                // exit runs.
                dropDeadTimer.Close();
                Constants.Logging("NORMAL:", null, string.Format("#### DropDead_Elapsed Closing Application on {0}. [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                CloseApp2(ExitCode.EXIT_CODE_SCRIPT_TIMEOUT);
            }
            catch (Exception err)
            {
                Constants.Logging("ERROR:", err, "#### Exception DropDead_Elapsed", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Sends the data gathered so far, even with collectors unfinished, then exits with
        /// EXIT_CODE_DATA_INCOMPLETE (8). If the build or every send attempt fails,
        /// PutParametersUsingTicket2 has already exited with its own code, so 8 is only returned
        /// after a send that succeeded.
        /// </summary>
        private void SendData_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                PutParametersUsingTicket2();
                sendDataTimer.Close();
                CloseApp2(ExitCode.EXIT_CODE_DATA_INCOMPLETE);
                Constants.Logging("NORMAL:", null, string.Format("#### SendData_Elapsed Data Sent Incomplete Data for {0}. [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            }
            catch (Exception err)
            {
                Constants.Logging("ERROR:", err, "#### Exception SendData_Elapsed", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Raised when the PID process ends; it ends this process with EXIT_CODE_GOOD (0) through
        /// CloseApp without sending any data collected so far.
        /// </summary>
        private void parentProcess_Exited(object sender, EventArgs e)
        {
            try
            {
                // the parent may close before StartTimers has made the timer
                if (null != dropDeadTimer) dropDeadTimer.Close();
                Constants.Logging("NORMAL:", null, string.Format("Parent Closing Application on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
                CloseApp();
            }
            catch (Exception err)
            {
                Constants.Logging("ERROR:", err, "#### Exception parentProcess_Exited", ref logging, ref logLocation);
            }
        }

        /// <summary>
        /// Logs the closing line and exits with 0; Environment.Exit does not return, so no code
        /// after a call to it runs.
        /// </summary>
        private void CloseApp()
        {
            // This the last line in the log
            Constants.Logging("NORMAL:", null, string.Format("**** Close ElviRex on {0} [{1}]", requestedComp.ToUpper(), GetTimerValue()), ref logging, ref logLocation);
            Environment.Exit(Convert.ToInt16(ExitCode.EXIT_CODE_GOOD));
        }

        /// <summary>
        /// Logs the enum name, such as EXIT_CODE_SCRIPT_TIMEOUT, and exits with its number, 3 in
        /// that case.
        /// </summary>
        private void CloseApp2(ExitCode exitCode)
        {
            // This the last line in the log
            Constants.Logging("NORMAL:", null, string.Format("**** Close ElviRex on {0} [Exit Code: {1}] [{2}]", requestedComp.ToUpper(), exitCode, GetTimerValue()), ref logging, ref logLocation);
            Environment.Exit(Convert.ToInt16(exitCode));
        }

        /// <summary>
        /// Reads a CIM datetime of the form yyyyMMddHHmmss.ffffff followed by a UTC offset. It
        /// keeps the text up to the dot plus three digits, which must be 18 characters long, and
        /// reads year 0-3, month 4-5, day 6-7, hour 8-9, minute 10-11, second 12-13 and
        /// milliseconds 15-17, ignoring the offset. Anything else returns DateTime.MinValue, which
        /// callers treat as no date.
        /// </summary>
        private DateTime ParseCIM(string date)
        {
            // MinValue doubles as the failure result, so callers test against it.
            DateTime newDate = DateTime.MinValue;
            try
            {
                Constants.Logging("DEB:", null, ("Starting ParseCIM"), ref bDebugLogging, ref logLocation);
                if (date != null && date.IndexOf('.') != -1)
                {
                    // A 14-digit prefix gives 14 + 1 + 3 = 18 characters; fewer than three
                    // characters after the dot make Substring throw, which the catch turns into
                    // DateTime.MinValue.
                    string subDate = date.Substring(0, date.IndexOf('.') + 4);
                    if (subDate.Length == 18)
                    {
                        int year = Convert.ToInt32(subDate.Substring(0, 4));
                        int month = Convert.ToInt32(subDate.Substring(4, 2));
                        int day = Convert.ToInt32(subDate.Substring(6, 2));
                        int hour = Convert.ToInt32(subDate.Substring(8, 2));
                        int min = Convert.ToInt32(subDate.Substring(10, 2));
                        int sec = Convert.ToInt32(subDate.Substring(12, 2));
                        // These are the first three fraction digits, so ".123456" gives 123 ms.
                        int msec = Convert.ToInt32(subDate.Substring(15, 3));

                        // Out-of-range parts, such as month 13, make the constructor throw and
                        // likewise give DateTime.MinValue.
                        newDate = new DateTime(year, month, day, hour, min, sec, msec);
                    }
                    else
                    {
                        Constants.Logging("DEB:", null, "ParseCIM newDate length is not 18", ref bDebugLogging, ref logLocation);
                    }
                    Constants.Logging("DEB:", null, ("Finished ParseCIM"), ref bDebugLogging, ref logLocation);
                }
                else
                {
                    Constants.Logging("DEB:", null, ("ParseCIM - WMI date not formated correctly"), ref bDebugLogging, ref logLocation);
                }
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception ParseCIM", ref logging, ref logLocation);
            }

            return newDate;
        }

        // This function will clean up any string that is bound for Sentinel
        // The try catch needed to be added because if we get a null or empty data we crash the system
        private string CleanUpString(string text)
        {
            try
            {
                // Callers get "" instead of null, so their == "" checks cover missing values; the
                // numeric Convert calls in the collectors still throw on it.
                if (string.IsNullOrEmpty(text)) return "";
                
                if (-1 != text.IndexOf("\""))
                {
                    StringBuilder sb = new StringBuilder(text);
                    sb = sb.Replace("\"", "'");
                    text = sb.ToString();
                }
                // A value a"b becomes a'b. Backslashes and line breaks stay as they are: the JSON
                // serializer escapes them.
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception CleanUpString", ref logging, ref logLocation);
            }
            return text;
        }
        
        /// <summary>
        /// Formats time since startDate as hh:mm:ss.fff for log lines; for example 75500 ms gives
        /// "00:01:15.500". Only the Hours, Minutes, Seconds and Milliseconds parts are used, so
        /// whole days are dropped.
        /// </summary>
        private String GetTimerValue()
        {
            String strTimer = null;
            try
            {
                TimeSpan logTime = DateTime.Now - startDate;

                strTimer = String.Format("{0:00}:{1:00}:{2:00}.{3:000}",
                logTime.Hours, logTime.Minutes, logTime.Seconds,
                logTime.Milliseconds);
            }
            catch (Exception e)
            {
                Constants.Logging("ERROR:", e, "Exception GetTimerValue", ref logging, ref logLocation);
            }
            return strTimer;
        }
    }
}
