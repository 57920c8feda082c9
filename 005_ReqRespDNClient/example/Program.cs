// Example for ReqRespDNClient: talks to a ReqResp server (e.g. stubs/ReqRespServer with its sample data).
// usage: ReqRespDNClient.Example.exe <host url e.g. http://127.0.0.1> <port> <logfile>
using System;
using System.Threading;
using ReqRespDNClient;

class Program
{
    static void Send(Request req, uint requestID, string payload)
    {
        string data = "";
        Request.rrCode rc = Request.rrCode.E_UNKNOWN;
        bool ok = req.SendRequest(requestID, payload, ref data, ref rc, true, "Example");
        Console.WriteLine("RID {0} -> {1}, RC {2} (0x{3:X8}), data: {4}", requestID, ok, rc, (uint)rc, data);
    }

    static int Main(string[] args)
    {
        Request.EnableExceptionHandling();
        Request.sLogFilePath = args[2];
        Request.sHostServer = args[0];
        Request.sPort = Convert.ToUInt16(args[1]);
        Request req = new Request();

        // Login: the SID it answers goes with every later request as APP_SESSIONID.
        Send(req, 30, "<USER>example</USER>");

        // Inventory values of computer 1, then a request ID the server does not know.
        Send(req, (uint)Request.RequestCode.rrGetSystemInfo, "<PID>1</PID><CID>1</CID>");
        Send(req, (uint)Request.RequestCode.rrGetSystemInfo, "<PID>3</PID><CID>1</CID>");
        Send(req, 999, "<PID>1</PID>");

        // A report the sample data treats as long-running: E_LONG_RUNNING_TXN, then 40 until done.
        Send(req, 232, "{\"computer\":\"PC-ANNA\",\"collected_by\":\"ReqRespDNClient.Example\"}");

        // Store a value in the background, then read it back.
        req.QuickSendRequest(251, "<MONID>101</MONID><NAME>Example</NAME><VAL>" + DateTime.Now.ToString("HH:mm:ss") + "</VAL>", true, "Example");
        Thread.Sleep(1000);
        Send(req, 250, "<MONID>101</MONID><NAME>Example</NAME>");

        string result = "";
        bool apiOk = req.SendExternalAPIRequest("GET_SERVER_LIST", "&GID=1&ALL=1&XML=1", ref result, false, "Example");
        Console.WriteLine("GET_SERVER_LIST -> {0}: {1}", apiOk, result);

        Request.RecordErrMsg("Example", "done");
        return 0;
    }
}
