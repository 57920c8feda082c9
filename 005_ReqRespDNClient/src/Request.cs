using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ReqRespDNClient
{
    // ----------------------------------------------------------------------------
    /// <summary>
    /// High-level wrapper class for sending requests to the ReqResp server.
    /// </summary>
    /// <remarks>
    /// <para>
    /// ReqResp is a client to server request/response http(s) communication library.
    /// It makes making requests from client to server easier to program, while
    /// ensuring security, data integrity, and system reliability.
    /// </para><para>
    /// To learn more about ReqResp, read the Template/PROGRAMSTUDIO/ReqResp_dn.doc
    /// </para>
    /// </remarks>
    public class Request
    {
        /// <summary>
        /// Log file path. When null or empty, messages go only to the console. Surrounding quotes
        /// are trimmed before each use.
        /// </summary>
        public static String sLogFilePath = null;
        /// <summary>
        /// Size limit in bytes. Once the file is larger, rotation keeps everything from byte
        /// 5,000,000 (a quarter of this) onward.
        /// </summary>
        public static int sMaxLogFileSize = 20000000;
        public static String sHostServer = "127.0.0.1"; // Down stair IP address
        /// <summary>
        /// Zero means unset. Both send methods refuse to run until it is set.
        /// </summary>
        public static UInt16 sPort = 0;

        /// <summary>
        /// Reply to this request carries a &lt;SID&gt; that becomes the session ID for all later
        /// requests.
        /// </summary>
        private const int RID_CLIENT_LOGIN = 30;
        /// <summary>
        /// Polling request for long-running transactions. SendRequest does not poll when it is
        /// itself sending this ID.
        /// </summary>
        private const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;

        /// <summary>
        /// When false the payload is encoded as UTF-16. Responses are always decoded as UTF-8
        /// either way.
        /// </summary>
        public bool bForceUTF8;

        /// <summary>
        /// Shared by both handlers, so only the first unhandled exception is logged. The process
        /// exits on every one.
        /// </summary>
        private static bool bFirstException = true;
        /// <summary>
        /// One static cookie jar shared by all instances and threads. Every read and write of it
        /// must hold its lock.
        /// </summary>
        private static CookieContainer cookieContainer = new CookieContainer();
        private static Object logWriteLockObj = new Object();
        /// <summary>
        /// Set by SetSessionID or by a successful RID_CLIENT_LOGIN. Sent as the APP_SESSIONID
        /// header only when non-empty.
        /// </summary>
        private static String appSessionID = null;

        /// <summary>
        /// Any code with the high bit set (&gt;= 0x80000000) is treated as a failure by
        /// SendRequest, including E_UNKNOWN.
        /// </summary>
        public enum rrCode : uint
        {
            S_SUCCESS = 0,
            E_UNKNOWN = 0xFFFFFFFF,

            E_BAD_REQUEST = 0x80000001,
            E_UNKNOWN_REQUESTID = 0x80000002,
            E_BAD_OR_MISSING_PARAMS = 0x80000003,
            E_UNINITIALIZED = 0x80000004,
            E_CANT_CONTACT_HOST = 0x80000005,
            E_MALFORMED_DATA = 0x80000006,
            E_REQUEST_FAILED = 0x80000007,
            E_SERVER_EXCEPTION = 0x80000008,
            E_TIMEOUT = 0x80000009,
            E_TEXT_CONVERSION_ERROR = 0x8000000A,
            E_BAD_SECURITY = 0x8000000B,
            E_COMPRESSION_FAILURE = 0x8000000C,
            E_NO_SESSION = 0x8000000D,
            E_LONG_RUNNING_TXN = 0x8000000E,
            E_CANT_CONVERT_TO_UNICODE = 0x8000000F,
            E_INVALID_SESSIONID = 0x80000010,
            E_SATELLITE_NOT_CONNECTED = 0x80000011,
            E_DISCONNECTED_FROM_THREAD = 0x80000012,
            E_SATELLITES_NOT_SUPPORTED = 0x80000013,
            E_REQRESP_FORM_HEADER = 0x80000014,
            E_WRONG_APP = 0x80000015,
            E_BAD_REQ_DATA = 0x80000016,
            E_SLAVE_NOT_MONITORING = 0x80000017
        };

        public enum RequestCode : uint
        {
            rrSendMail = 252,
            rrSetCustomInfo = 278,
            rrGetSystemInfo = 318
        };

        /// <summary>
        /// Carries the arguments of QuickSendRequest onto the background thread.
        /// </summary>
        private class SendParams
        {

            public Request pThis;

            public UInt32 requestID;

            public String xmlPayload;

            public bool bRetryOnError;

            public String caller;


            /// <summary>
            /// Runs on the background thread. The result and returned data are discarded.
            /// </summary>
            public void DoSend()
            {
                String dummy = "";
                rrCode dummyrr = rrCode.E_UNKNOWN;
                pThis.SendRequest(requestID, xmlPayload, ref dummy, ref dummyrr, bRetryOnError, caller);
            }

        };



        // ----------------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        public Request()
        {

        }

        /// <summary>
        /// Call once at startup, before any form is created: SetUnhandledExceptionMode throws once
        /// a window exists. A second call would subscribe both handlers again.
        /// </summary>
        public static void EnableExceptionHandling()
        {
            //tell .NET that we want to catch unhandled exceptions so we can log them
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            Application.ThreadException += new ThreadExceptionEventHandler(ThreadExceptionHandler);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }

        /// <summary>
        /// Logs only the first exception, then always ends the process with code 4. It never
        /// returns to the message loop.
        /// </summary>
        private static void ThreadExceptionHandler(Object sender, ThreadExceptionEventArgs t)
        {
            if (bFirstException)
            {
                bFirstException = false;

                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}", t.Exception.Message, t.Exception.Source, t.Exception.StackTrace);

                    RecordErrMsg("ThreadExceptionHandler", t.Exception.ToString());
                }
                catch (Exception dummyE)
                {
                    dummyE.ToString();
                }
            }
            Environment.Exit(4);
        }

        /// <summary>
        /// Same rule as ThreadExceptionHandler, but the exit code is 5.
        /// </summary>
        private static void CurrentDomain_UnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {
            if (bFirstException)
            {
                bFirstException = false;
                try
                {
                    String outStr = e.ToString();
                    if (e.ExceptionObject != null)
                    {
                        outStr += "    ";
                        outStr += e.ExceptionObject.ToString();
                    }
                    RecordErrMsg("CurrentDomain_UnhandledException", outStr);
                }
                catch (Exception dummyE)
                {
                    dummyE.ToString();
                }
            }
            Environment.Exit(5);
        }

        /// <summary>
        /// Replaces any session ID taken from a login reply. Null or empty stops the header from
        /// being sent.
        /// </summary>
        public static void SetSessionID(String sessID)
        {
            appSessionID = sessID;
        }

        // ===========================================================================

        /// <summary>
        /// Send a request to Python.
        /// </summary>
        /// <param name="apiFunction">Specifies the API function to call</param>
        /// <param name="parameters">Parameters appended to the URL.</param>
        /// <param name="returnedData"></param>
        /// <param name="bRetryOnError">Retry if the call fails to reach the server. (Just safety net the cUI should be up)</param>
        /// <returns>false if the result of the send fails.</returns>
        public bool SendExternalAPIRequest(String apiFunction, String parameters, ref String returnedData, bool bRetryOnError, String caller)
        {
            // ==========================================file=================================

            if (sHostServer == null || sHostServer.Length < 2)
            {
                // A host shorter than two characters, or null, is rejected before any network
                // work.
                RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), "Host not set");
                return false;
            }
            if (sPort == 0 || sPort > 65535)
            {
                RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), "Port not set");
                return false;
            }

            // Null parameters are treated as none, giving a URL with only the API argument.
            if (parameters == null)
            {
                parameters = "";
            }

            // Some paranoid security settings. We are ok with this ssl cert.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            // These are process-wide settings and affect every HttpWebRequest in the process, not
            // only this class.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;

            bool bRetVal = false;
            // At most two attempts. Without bRetryOnError there is exactly one.
            int iTryNum = 0;
            do
            {
                if (iTryNum != 0)
                {
                    RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), "Retrying previous failed call");
                }

                try
                {
                    String url = String.Format("{0}:{1}?API={2}", sHostServer, sPort, apiFunction);

                    // Example: parameters "a=1" or "&a=1" both give "...?API=X&a=1".
                    if (parameters != null && parameters.Length != 0)
                    {
                        // Add a '&' unless the parameter string already begins with one
                        if (parameters[0] != '&')
                        {
                            url += '&';
                        }

                        url += parameters;
                    }

                    Uri uri = new Uri(url);

                    // Setup the request and put the requestID on the URL.
                    // Should really use GET method but that requires an addon headr to validate USA params.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    // Each request gets its own container seeded from the shared jar. The lock
                    // keeps other sending threads from changing the jar mid-copy.
                    request.CookieContainer = new CookieContainer();
                    lock (cookieContainer)
                    {
                        CookieCollection tempCookies = cookieContainer.GetCookies(uri);
                        request.CookieContainer.Add(tempCookies);
                    }

                    // Impersonate Vista so Commsvr doesn't try funky workarounds
                    request.UserAgent = String.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN)");

                    // make data is current and not cached by root proxies
                    request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                    // A new connection is opened for every call.
                    request.KeepAlive = false;
                    // 30,000 ms, covering both the connect and the response.
                    request.Timeout = (30 * 1000);

                    request.Method = "GET";

                    if (appSessionID != null && appSessionID.Length != 0)
                    {
                        request.Headers.Add(String.Format("APP_SESSIONID:{0}", appSessionID));
                    }

                    // Do the send..server should process the request and embed the reply in the
                    // server Response.
                    WebResponse response = request.GetResponse();
                    System.IO.Stream responseStream = response.GetResponseStream();
                    System.IO.StreamReader readStream = new System.IO.StreamReader(responseStream, new System.Text.UTF8Encoding());
                    // The reply is decoded as UTF-8 regardless of what the server declares.
                    returnedData = readStream.ReadToEnd();
                    bRetVal = true;
                    response.Close();


                    // Copies cookies the server set on this request back into the shared jar for
                    // later requests.
                    lock (cookieContainer)
                    {
                        CookieCollection tempCookies = request.CookieContainer.GetCookies(uri);
                        cookieContainer.Add(tempCookies);
                    }


                }
                catch (Exception e)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}, Host={3}:{4}",
                                    e.Message, e.Source, e.StackTrace, sHostServer, sPort.ToString());
                    RecordErrMsg(String.Format("SendExternalAPIRequest[{0}]", caller), sb.ToString());
                }
                if (!bRetryOnError)
                {
                    break;
                }
            } while (++iTryNum < 2);

            return bRetVal;
        }

        /// <summary>
        /// Fire-and-forget: returns at once, and the outcome is only visible in the log.
        /// </summary>
        public void QuickSendRequest(UInt32 requestID, String xmlPayload, bool bRetryOnError, String caller)
        {
            SendParams sendParams = new SendParams();
            sendParams.pThis = this;
            sendParams.requestID = requestID;
            sendParams.xmlPayload = xmlPayload;
            sendParams.bRetryOnError = bRetryOnError;
            sendParams.caller = caller;
            // A new Thread is a foreground thread by default, so the process stays alive until
            // this send finishes.
            Thread backgroundSender = new Thread(sendParams.DoSend);
            backgroundSender.Start();
        }

        /// <summary>
        /// Send a request to Python.
        /// </summary>
        /// <param name="requestID">Specifies the request to send</param>
        /// <param name="xmlPayload">Data to send in the (xml) payload.</param>
        /// <param name="returnedData"></param>
        /// <param name="bRetryOnError">Retry once if the call fails to hit the server.</param>
        /// <returns>false if the result of the send fails.</returns>
        public bool SendRequest(uint requestID, String xmlPayload, ref String returnedData, ref rrCode retCode, bool bRetryOnError, String caller)
        {
            // ==========================================file=================================

            retCode = rrCode.E_UNKNOWN;
            // The same host, port and request-ID checks as SendExternalAPIRequest. Each failure is
            // logged and returns false without sending.
            if (sHostServer == null || sHostServer.Length < 2)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "Host not set");
                return false;
            }
            if (sPort == 0 || sPort > 65535)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "Port not set");
                return false;
            }
            if (xmlPayload == null)
            {
                xmlPayload = "";
            }
            // Request ID 0 is refused.
            if (requestID == 0)
            {
                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "RID not set");
                return false;
            }

            // Some paranoid security settings. We are ok with this ssl cert.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;

            // At most two attempts. A parsed reply returns from inside the loop, so only failures
            // reach the retry check.
            int iTryNum = 0;
            do
            {
                if (iTryNum != 0)
                {
                    RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), "Retrying previous failed call");
                }

                try
                {
                    // Example: port 8443, RID 318 gives "<host>:8443/SIMPLEREQUEST?RID=318".
                    String url = String.Format("{0}:{1}/SIMPLEREQUEST?RID={2}", sHostServer, sPort, requestID);

                    Uri uri = new Uri(url);

                    // Setup the request and put the requestID on the URL.
                    // Should really use GET method but that requires an addon headr to validate USA params.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.CookieContainer = new CookieContainer();
                    lock (cookieContainer)
                    {
                        CookieCollection tempCookies = cookieContainer.GetCookies(uri);
                        request.CookieContainer.Add(tempCookies);
                    }

                    // Impersonate Vista so Commsvr doesn't try funky workarounds
                    request.UserAgent = String.Format("Mozilla/4.0 (compatible; MSIE+9.0; PA_ReqRespDN)");

                    // make data is current and not cached by root proxies
                    request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                    request.KeepAlive = false;
                    request.Timeout = (30 * 1000);

                    // Convert XML payload to ansi or unicode
                    // Or use post/stream XML payload
                    request.Method = "GET";
                    byte[] dataToSend = null;

                    // Byte count depends on the encoding: "abc" is 3 bytes as UTF-8 and 6 as
                    // UTF-16.
                    if (bForceUTF8)
                    {
                        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                        dataToSend = encoding.GetBytes(xmlPayload);
                    }
                    else
                    {
                        System.Text.UnicodeEncoding encoding = new System.Text.UnicodeEncoding();
                        dataToSend = encoding.GetBytes(xmlPayload);
                    }

                    // An empty payload stays a GET with no body. Any bytes turn it into a POST
                    // with an explicit length.
                    if (dataToSend.Length != 0)
                    {
                        request.Method = "POST";
                        request.ContentType = "application/octet-stream";
                        request.ContentLength = dataToSend.Length;
                    }

                    // Headers must be added before GetRequestStream, since they cannot change once
                    // the body stream is open.
                    if (appSessionID != null && appSessionID.Length != 0)
                    {
                        request.Headers.Add(String.Format("APP_SESSIONID:{0}", appSessionID));
                    }

                    if (dataToSend.Length != 0)
                    {
                        System.IO.Stream requestStream = request.GetRequestStream();
                        requestStream.Write(dataToSend, 0, dataToSend.Length);
                        requestStream.Close();
                    }

                    // Do the send..server should process the request and embed the reply in the
                    // server Response.
                    WebResponse response = request.GetResponse();
                    System.IO.Stream responseStream = response.GetResponseStream();
                    System.IO.StreamReader readStream = new System.IO.StreamReader(responseStream, new System.Text.UTF8Encoding());
                    String outString = readStream.ReadToEnd();
                    response.Close();

                    lock (cookieContainer)
                    {
                        CookieCollection tempCookies = request.CookieContainer.GetCookies(uri);
                        cookieContainer.Add(tempCookies);
                    }

                    // Crack the response and return the rcVal and rcData.
                    if (outString.IndexOf("RC:") == 0)
                    {
                        // Without a newline cr1 is -1 and Substring throws. The outer catch logs
                        // it and the try counts as failed.
                        int cr1 = outString.IndexOf("\n");
                        String rcValStr = outString.Substring(3, cr1 - 3);

                        try
                        {
                            // A non-numeric code throws here. The inner catch logs it and the loop
                            // retries if allowed.
                            retCode = (rrCode)Convert.ToUInt32(rcValStr);
                            returnedData = outString.Substring(cr1 + 1, outString.Length - (cr1 + 1));


                            // If they have kicked this off in the background we will have to continually call
                            // GetLongRunningResult to see when it actually completes.
                            if (rrCode.E_LONG_RUNNING_TXN == retCode)
                            {
                                // When polling, hand the raw status back so the polling loop below
                                // decides whether to continue.
                                if (RID_GET_LONG_RUNNING_TXN_RESULT == requestID)
                                {
                                    // If they're calling us because of this then step out so we don't get an infinite loop.
                                    // Let the caller handle getting out of this.
                                    return true;
                                }

                                // Loop until the thing is done.
                                do
                                {
                                    // Each poll overwrites returnedData, so the next async ID is
                                    // read from the latest reply.
                                    int idStart = returnedData.IndexOf("<ASYNCREQID>");
                                    int idEnd = returnedData.IndexOf("</ASYNCREQID>");

                                    if (idStart == -1 || idEnd == -1)
                                    {
                                        RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID),
                                            String.Format("Got E_LONG_RUNNING_TXN but missing ASYNCREQID"));
                                        break;
                                    }

                                    // 12 = len("<ASYNCREQID>").
                                    idStart += 12;

                                    String asyncReqID = returnedData.Substring(idStart, idEnd - idStart);


                                    // The return value is ignored. The nested call resets retCode
                                    // to E_UNKNOWN on entry, so a failed poll ends the loop and is
                                    // reported as an error below.
                                    SendRequest(RID_GET_LONG_RUNNING_TXN_RESULT, String.Format("<ASYNCREQID>{0}</ASYNCREQID>", asyncReqID), ref returnedData, ref retCode, true, caller);

                                } while (retCode == rrCode.E_LONG_RUNNING_TXN);
                            }

                            // Also catches the result of a failed poll, which is left as
                            // E_UNKNOWN.
                            if ((uint)(retCode) >= 0x80000000)
                            {
                                RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID),
                                    String.Format("HTTPRequest failed with code {2}.  Payload=[{0}].  RetData=[{1}].  Host={3}:{4}",
                                     xmlPayload, returnedData, retCode, sHostServer, sPort.ToString()));

                                return false;
                            }

                            // check for RID_CLIENT_LOGIN req
                            if (retCode == 0 && requestID == RID_CLIENT_LOGIN)
                            {
                                // this is a login successful, so we have a SID that we can put into all 
                                // outgoing responses
                                int findStart = returnedData.IndexOf("<SID>");
                                int findEnd = returnedData.IndexOf("</SID>");
                                if (-1 != findStart && -1 != findEnd)
                                {
                                    findStart += 5;                                         // 5 = len("<SID>")
                                    // Stored statically, so every later request from any instance
                                    // sends it. If either tag is missing, the previous ID is kept.
                                    appSessionID = returnedData.Substring(findStart, findEnd - findStart);
                                }
                            }
                            return true;
                        }
                        catch (Exception e)
                        {
                            RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID),
                                String.Format("Exception parsing result from web: Msg={0}, Source={1}, Stack={2}.  rcVal={3}, Data={4}",
                                e.Message, e.Source, e.StackTrace, rcValStr, outString));
                        }
                    }
                    else
                    {
                        // Only a reply that begins with "RC:" is accepted. Anything else counts as
                        // a failed try.
                        RecordErrMsg(String.Format("SendRequest[{0}:{1}] - data = {2}", caller, requestID, outString),
                                    String.Format("unrecognized response -- no RC:"));
                        returnedData = "Error - Unrecognized Response";
                    }
                }
                catch (Exception e)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}, Host={3}:{4}",
                                    e.Message, e.Source, e.StackTrace, sHostServer, sPort.ToString());
                    RecordErrMsg(String.Format("SendRequest[{0}:{1}]", caller, requestID), sb.ToString());
                }
                if (!bRetryOnError)
                {
                    break;
                }
            } while (++iTryNum < 2);

            // Reached only when every attempt failed.
            return false;
        }


        // ----------------------------------------------------------------------------
        /// <summary>
        /// All https call via HttpWebRequest come through this call.
        /// This function is used to verify the identity of the server certificate.
        /// We pretty much just want to highlight when this condition occurs.
        /// I believe in spite of this error with the https all data sent back and forth
        /// is still encrypted and AFAIK ok from security angle.
        /// </summary>
        public static bool ValidateServerCertificate(
                    object sender,
                    X509Certificate certificate,
                    X509Chain chain,
                    SslPolicyErrors sslPolicyErrors)
        {
            bool bOk = false;

            // Filter out name mismatch and chain problems.  The self signed cert apparently pops these
            // policyerrors.  However, don't want to turn those off so we at least catch
            // when we're not using https.
            SslPolicyErrors remainingErrors = (sslPolicyErrors & ~(SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors));
            if (SslPolicyErrors.None == remainingErrors)
            {
                bOk = true;
            }

            if (!bOk)
            {
                Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
            }

            // Do not allow this client to communicate with unauthenticated servers.
            return bOk;
        }

        // -------------------------------------------------------------------------
        public static void RecordErrMsg(String caller, String msg)
        {
            // One lock covers console output, rotation and the append, so lines from different
            // threads never interleave.
            lock (logWriteLockObj)
            {
                // Don't want loss of a log file to take us down.
                try
                {
                    Console.WriteLine(msg);
                }
                catch (Exception dummyE)
                {
                    dummyE.ToString();
                }

                // The console always gets the message. The file only does when the path, caller
                // and message are all set.
                if (sLogFilePath == null || msg == null || caller == null || sLogFilePath.Length == 0)
                {
                    return;
                }

                try
                {
                    // Don't want the log file to become too large.
                    sLogFilePath = sLogFilePath.Trim('\"');
                    // FileInfo.Length throws when the file does not exist yet. The outer catch
                    // swallows that and the append below creates the file.
                    FileInfo theFileInfo = new FileInfo(sLogFilePath);
                    if (theFileInfo.Length > sMaxLogFileSize)
                    {
                        try
                        {
                            using (FileStream dest = System.IO.File.Open(sLogFilePath + ".tmp", FileMode.Create))
                            using (FileStream source = System.IO.File.Open(sLogFilePath, FileMode.Open))
                            {
                                // Example: a 20,000,001-byte file keeps its last 15,000,001 bytes.
                                // The first kept line may start mid-line.
                                source.Position = sMaxLogFileSize / 4;
                                byte[] buffer = new byte[1000000];

                                while (true)
                                {
                                    int bytesRead = source.Read(buffer, 0, buffer.Length);
                                    if (bytesRead == 0)
                                    {
                                        break;
                                    }
                                    dest.Write(buffer, 0, bytesRead);
                                }
                            }

                        }
                        catch (Exception dummyE)
                        {
                            // keep the log as it is when it could not be copied
                            dummyE.ToString();
                            // Rethrowing skips the delete and rename, so the original file stays.
                            throw;
                        }
                        // The original must be deleted first, because MoveTo fails when the
                        // destination exists.
                        theFileInfo.Delete();
                        theFileInfo = new FileInfo(sLogFilePath + ".tmp");
                        theFileInfo.MoveTo(sLogFilePath);
                    }
                }
                catch (Exception dummyE)
                {
                    dummyE.ToString();
                }

                try
                {
                    // Need a timestamp b/w log entries to make sense of it.
                    Process currProc = Process.GetCurrentProcess();
                    // Executable name: the text after the last backslash of the module path.
                    String[] parts = currProc.MainModule.FileName.Split('\\');
                    String fileName = parts[parts.Length - 1];
                    int tid = Thread.CurrentThread.ManagedThreadId;
                    DateTime time = DateTime.Now;
                    // Line layout: "MM-DD-YYYY, HH:MM:SS.mmm, TID:nnnnn, PID:nnnnn, exe, caller:
                    // msg".
                    String timestamp = String.Format("{0}-{1}-{2}, {3}:{4}:{5}.{6}, TID:{7}, PID:{8}, {9}, {10}: {11}",
                        time.Month.ToString("D2"), time.Day.ToString("D2"), time.Year.ToString("D4"),
                        time.Hour.ToString("D2"), time.Minute.ToString("D2"), time.Second.ToString("D2"), time.Millisecond.ToString("D3"),
                        tid.ToString("D5"), currProc.Id.ToString("D5"), fileName, caller, msg
                        );
                    // AppendText creates the file when it is missing, including right after
                    // rotation.
                    using (System.IO.StreamWriter logFile = System.IO.File.AppendText(sLogFilePath))
                    {
                        logFile.WriteLine(timestamp);
                        logFile.Flush();
                    }
                }
                catch (Exception dummyE)
                {
                    dummyE.ToString();
                }
            }
        }
    }
}
