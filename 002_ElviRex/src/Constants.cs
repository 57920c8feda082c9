using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ElviRex
{
    //
    //  CLASS:  Constants
    //
    //  DESCRIPTION:    This constants class provides definitions for the agent class library
    //
    //

    public class Constants
    {
        /// <summary>
        /// Collects every error line in memory for the whole process lifetime and is never cleared
        /// here.
        /// </summary>
        public static string errorLog = "";
        public static string logLocation = "";
        public static bool logErrorToFile = false;
        public static bool bLogToOutputDebugString = false;

        #region Logging

        //
        //  Output debug strings - use DebugView from Microsoft / SysInternals for Win32 systems
        //
        //  NOTE: When logging in this class -- the logging routines below -- this is a special case
        //  that gets used in release versions.
        //
        #region Debug use only
        [DllImport( "kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);
        //
        // Call via:
        //              Constants.OutputDebugString("[Some debug string goes here]\r\n");
        //
        #endregion

        public class LoggingCodes
        {
            public const String LOGGING_NORMAL = "NORMAL:";
            public const String LOGGING_ERROR = "ERROR:";
            public const String LOGGING_DEBUG = "DEB:";
        }

        // Method to assist with logging
        public static void Logging(string level, Exception ex, string message, ref bool logging, ref string logfile)
        {
            try
            {
                // Each call overwrites the shared file settings, so the last caller decides
                // whether and where every later line is written.
                logErrorToFile = logging;
                logLocation = logfile;
                string tempErrorString = "";
                DateTime dtNow = DateTime.Now;
                // Our overall message format is: dateTime + thread ID + process ID + Message
                String dateTime = String.Format("{0:MM'-'dd'-'yyyy',' HH:mm:ss.fff}", dtNow);
                // Write messages
                String msg = message;
                // Write Exception if supplied
                StringBuilder buf = new StringBuilder();
                switch (level)
                {
                    //
                    //  This should be a simple "LOGGING" statement with no additional messages or information.
                    //  Unknown levels are logged the same way.
                    //
                    case LoggingCodes.LOGGING_NORMAL:
                    // Unknown levels fall through to the normal branch, so the level text is not
                    // written and no exception detail appears.
                    default:
                        buf.Append(CleanUpString(msg));
                        break;
                    //
                    //  This should be a single line of DEBUG data with no additional conversations
                    //
                    case LoggingCodes.LOGGING_DEBUG:
                        buf.AppendFormat("{0} {1}", level, CleanUpString(msg));
                        break;
                    //
                    //  Errors include the exception details if supplied
                    //
                    case LoggingCodes.LOGGING_ERROR:
                        if (null != ex)
                        {
                            // Exception text is cleaned like the message, so quotes, backslashes
                            // and line breaks cannot split one entry across lines.
                            buf.AppendFormat("{0} {1}, Source={2}, Stack={3}, Msg={4}", level, CleanUpString(ex.Message), CleanUpString(ex.Source), CleanUpString(ex.StackTrace), CleanUpString(msg));
                            if (null != ex.InnerException)
                                buf.AppendFormat(" [INNER EXCEPTION: {0} Source={1} ]", CleanUpString(ex.InnerException.Message), CleanUpString(ex.InnerException.Source));
                        }
                        else
                        {
                            buf.AppendFormat("{0} {1}", level, CleanUpString(msg));
                        }
                        break;
                }
                Process currentProcess = Process.GetCurrentProcess();
                int nManagedThreadID = Thread.CurrentThread.ManagedThreadId;
                // Ids are zero padded to five digits, so thread 7 prints as 00007; larger ids
                // print in full.
                tempErrorString = String.Format("{0}, TID:{1}, PID:{2}, {3}", dateTime, nManagedThreadID.ToString("00000"), currentProcess.Id.ToString("00000"), buf.ToString());

                // Errors raised while writing are swallowed by the catch below, so a bad log path
                // never reaches the caller.
                RecordLogLine(level, tempErrorString);

            }
            catch (Exception e)
            {
                // this wouldn't be an approved way of logging ...
                string err = e.ToString();
            }

        }

        //
        //  RecordLogLine - records a single log line to the location noted above in the above mentioned file
        //
        //  Also -- OutputDebugString can be used for debug (i.e. watch event log from Microsoft Systinternal utilities)
        //
        private static void RecordLogLine(string level, string tempErrorString)
        {
            // Compared against the constant, so a caller passing "ERROR" without the colon is not
            // kept in memory.
            if (level == LoggingCodes.LOGGING_ERROR)
            {
                // The verbatim string appends the four characters backslash r backslash n, not an
                // actual line break.
                errorLog += tempErrorString + @"\r\n";
            }

            //
            //  Allow OutputDebugString to be turned off
            //
            if (bLogToOutputDebugString)
                OutputDebugString(tempErrorString + "\r\n");

            // The file is opened, written and closed on every line, so nothing stays locked
            // between calls, at the cost of speed.
            if (logErrorToFile)
            {
                StreamWriter writer = FindLogFile();
                writer.WriteLine(tempErrorString);
                writer.Flush();
                writer.Close();
                writer.Dispose();
            }

        }

        //
        //  recordJSONFile() - Records the json output to a file
        //
        public static void recordJSONFile(string stJSONOutput, string jsonOutFile)
        {
            try
            {
                // This constructor overwrites any existing file; a failure leaves no output and is
                // logged as an error.
                StreamWriter writer = new StreamWriter(jsonOutFile);
                writer.WriteLine(stJSONOutput);
                writer.Flush();
                writer.Close();
                writer.Dispose();
            }
            catch (Exception e)
            {
                string err = e.ToString();
                Logging(LoggingCodes.LOGGING_ERROR, e, "Exception recordJSONFile", ref logErrorToFile, ref logLocation);
            }
        }

       //
       // FindLogFile()
       //
        private static StreamWriter FindLogFile()
        {
            StreamWriter writer;
            // A new file is created when none exists, otherwise lines are appended; an empty
            // logLocation makes both calls throw.
            if (!File.Exists(logLocation))
            {
                writer = new StreamWriter(logLocation);
            }
            else
            {
                writer = File.AppendText(logLocation);
            }
            return writer;

        }

        private static string CleanUpString(string text)
        {
            try
            {
                // just return the text
                if (string.IsNullOrEmpty(text))
                    return "";

                // if there is a quote in the text, change it to a single quote
                if (-1 != text.IndexOf("\""))
                {
                    // The double quote becomes a single quote, so a message like say "hi" becomes
                    // say 'hi'.
                    StringBuilder sb = new StringBuilder(text);
                    sb = sb.Replace("\"", "'");
                    text = sb.ToString();
                }

                // change any backward slash to a double slash
                text = text.Replace("\\", "\\\\");

                // make the carriage returns and paragraph marks readable
                text = text.Replace("\r\n", @"\r\n").Replace("\r", @"\r").Replace("\n", @"\n");
            }
            catch (Exception ex)
            {
                // Logging here passes false, so a failure inside cleanup also turns off file
                // logging for later calls.
                bool logging = false;
                string logfile = "";
                Constants.Logging(Constants.LoggingCodes.LOGGING_ERROR, ex, "Exception CleanUpString", ref logging, ref logfile);
            }
            return text;
        }
        #endregion
    }
}
