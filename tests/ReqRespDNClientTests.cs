/*
 * Tests ReqRespDNClient's Request against FakeReqRespServer, an HttpListener on loopback that
 * records each request as path, body and APP_SESSIONID header. It answers from a queue of scripted
 * replies, with null giving HTTP 500. Constructing the fake clears the session ID and points
 * Request's static host and port at it, so it must be created before any send. The tests cover
 * SendRequest's reply-code parsing, polling of long-running requests, retry and refusal rules,
 * QuickSendRequest, the external API call, RecordErrMsg's log format and trimming, an unhandled
 * exception in the example program, and XMLArchive round trips. Tests that set sLogFilePath or
 * sMaxLogFileSize reset them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ReqRespDNClient;
using Xunit;

// Request keeps host, port, log file and session ID in statics, so these tests run one at a time.
[CollectionDefinition("ReqRespDNClient.Request", DisableParallelization = true)]
public class ReqRespDNClientRequestCollection { }

// A listener on 127.0.0.1 that records every request and answers with the replies given, in
// order (null: HTTP 500), then "RC:0\n". Request is pointed at it, with no session ID.
class FakeReqRespServer : IDisposable
{
    /// <summary>
    /// Locked together with replies by the serving thread. Index 2 is null when the request had no
    /// session header.
    /// </summary>
    public readonly List<string[]> Seen = new List<string[]>();   // path+query, body, APP_SESSIONID
    readonly Queue<string> replies;
    readonly HttpListener listener;

    public FakeReqRespServer(params string[] replies)
    {
        Request.SetSessionID(null);
        this.replies = new Queue<string>(replies);
        // Tries ports 18150..18199. The filter swallows failures only below 18199, so when the
        // last port also fails its exception propagates.
        for (int port = 18150; ; port++)
        {
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
                listener.Start();
                // Request is pointed at the listener only after Start has succeeded on this port.
                Request.sHostServer = "http://127.0.0.1";
                Request.sPort = (UInt16)port;
                break;
            }
            catch (Exception) when (port < 18199) { }
        }
        // A background thread does not keep the test process alive after the tests end.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                // Blocks until a request arrives. Dispose closes the listener, GetContext then
                // throws, and the empty catch ends the thread.
                HttpListenerContext ctx = listener.GetContext();
                // The body is read as UTF-16, so bodies appear here exactly as Request encoded
                // them.
                string body = new StreamReader(ctx.Request.InputStream, Encoding.Unicode).ReadToEnd();
                string reply;
                lock (Seen)
                {
                    Seen.Add(new[] { ctx.Request.Url.PathAndQuery, body, ctx.Request.Headers["APP_SESSIONID"] });
                    reply = replies.Count > 0 ? replies.Dequeue() : "RC:0\n";
                }
                // A null reply sends "failed" with status 500, which SendRequest treats as a
                // failed attempt.
                byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "failed");
                ctx.Response.StatusCode = reply == null ? 500 : 200;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }
        catch (Exception) { }
    }

    public void Dispose() { listener.Close(); }
}

[Collection("ReqRespDNClient.Request")]
public class ReqRespDNClientTests
{
    const string LONG_RUNNING = "RC:2147483662\n";   // E_LONG_RUNNING_TXN

    /// <summary>
    /// "Test" is the caller name that shows up in log lines such as "SendRequest[Test:318]".
    /// </summary>
    static bool Send(uint rid, string payload, ref string data, ref Request.rrCode rc, bool retry = false)
    {
        return new Request().SendRequest(rid, payload, ref data, ref rc, retry, "Test");
    }

    static string TempLog()
    {
        string path = Path.GetTempFileName();
        // Request logs to this file until the test sets sLogFilePath back to null.
        Request.sLogFilePath = path;
        return path;
    }

    // ------------------------------------------------------------------ the jobs
    [Fact]
    public void SendRequest_ReturnsTheReplyAndSendsTheLoginSIDAfterwards()
    {
        // The first reply carries the SID returned for RID 30, and the second request must send it
        // in its APP_SESSIONID header.
        using (var srv = new FakeReqRespServer("RC:0\n<SID>S-1234</SID>", "RC:0\nWindows 10 Pro"))
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.E_UNKNOWN;
            Assert.True(Send(30, "<USER>u</USER>", ref data, ref rc));
            Assert.True(Send(318, "<PID>1</PID><CID>4</CID>", ref data, ref rc));
            // Clears the SID stored by the login so it does not leak into later tests.
            Request.SetSessionID(null);

            Assert.Equal(Request.rrCode.S_SUCCESS, rc);
            Assert.Equal("Windows 10 Pro", data);
            Assert.Equal(new[] { "/SIMPLEREQUEST?RID=318", "<PID>1</PID><CID>4</CID>", "S-1234" }, srv.Seen[1]);
            // The login itself went out with no session header.
            Assert.Null(srv.Seen[0][2]);
        }
    }

    [Fact]
    public void QuickSendRequest_SendsInTheBackground()
    {
        using (var srv = new FakeReqRespServer())
        {
            new Request().QuickSendRequest(251, "<MONID>1</MONID><NAME>n</NAME><VAL>v</VAL>", false, "Test");
            // Polls every 50 ms, up to 100 times, because QuickSendRequest returns before its
            // request is sent.
            for (int i = 0; i < 100 && srv.Seen.Count == 0; i++) Thread.Sleep(50);
            Assert.Equal(new[] { "/SIMPLEREQUEST?RID=251", "<MONID>1</MONID><NAME>n</NAME><VAL>v</VAL>", null }, srv.Seen.Single());
        }
    }

    [Theory]
    [InlineData("&GID=1&ALL=1")]
    [InlineData("GID=1&ALL=1")]
    public void SendExternalAPIRequest_CallsTheAPIAndReturnsItsAnswer(string parameters)
    {
        using (var srv = new FakeReqRespServer("<servers><server ID=\"1\" /></servers>"))
        {
            string result = "";
            Assert.True(new Request().SendExternalAPIRequest("GET_SERVER_LIST", parameters, ref result, false, "Test"));
            Assert.Equal("<servers><server ID=\"1\" /></servers>", result);
            // With or without a leading "&", the parameters are appended after API=... with a
            // single separator.
            Assert.Equal("/?API=GET_SERVER_LIST&GID=1&ALL=1", srv.Seen.Single()[0]);
        }
    }

    [Fact]
    public void RecordErrMsg_AppendsTimestampedLines()
    {
        string log = TempLog();
        Request.RecordErrMsg("Caller", "first");
        Request.RecordErrMsg("Caller", "second");
        Request.sLogFilePath = null;

        string[] lines = File.ReadAllLines(log);
        Assert.Equal(2, lines.Length);
        // Each line holds the date, time with milliseconds, thread and process IDs of at least
        // five digits, a further field, then "Caller: message".
        Assert.Matches(@"^\d\d-\d\d-\d{4}, \d\d:\d\d:\d\d\.\d{3}, TID:\d{5,}, PID:\d{5,}, .+, Caller: first$", lines[0]);
        Assert.EndsWith(", Caller: second", lines[1]);
    }

    [Fact]
    public void EnableExceptionHandling_LogsAnUnhandledExceptionAndExitsWith5()
    {
        // The example enables the handling first; a port that is no number then throws unhandled.
        string log = Path.GetTempFileName();
        string root = Repo.Root;
        // "notaport" cannot be parsed as a port, and the FormatException it causes goes unhandled.
        ProcessStartInfo psi = new ProcessStartInfo("mono",
            String.Format("\"{0}\" http://127.0.0.1 notaport \"{1}\"", Path.Combine(root, "out", "ReqRespDNClient.Example.exe"), log));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The handler enabled by the example logs the exception and ends the process with code
            // 5.
            Assert.Equal(5, p.ExitCode);
        }
        Assert.Matches("CurrentDomain_UnhandledException: .*FormatException", File.ReadAllText(log));
    }

    [Fact]
    public void XMLArchive_ReadsBackWhatItWrites()
    {
        XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
        w.WriteToArchive("u", 4000000000u);
        w.WriteToArchive("i", -1234);
        w.WriteToArchive("l", -5000000000L);
        w.WriteToArchive("s", "outer");
        // The third argument names the type written with the value. "1" as bool reads back as
        // true, and "2" as eMonitorStatus reads back as msALERT.
        w.WriteToArchive("b", "1", "bool");
        w.WriteToArchive("w", "65535", "WORD");
        w.WriteToArchive("m", "2", "eMonitorStatus");
        // Values written inside the using block are nested under Inner; disposing it closes the
        // element, so "after" is written at the outer level again.
        using (new XMLStartElement(w, "Inner"))
        {
            w.WriteToArchive("s", "inner");
        }
        w.WriteToArchive("after", 7u);

        XMLArchive r = new XMLArchive(eXMLArchiveMode.xamREAD);
        Assert.True(r.SetXML(w.GetXML()));
        uint u = 0, after = 0;
        int i = 0;
        long l = 0;
        string s = null, inner = null;
        bool b = false;
        UInt16 word = 0;
        eMonitorStatus m = eMonitorStatus.msUNKNOWN;
        // Values are read back in the order they were written, each with a typed ref and a
        // default.
        Assert.True(r.ReadFromArchive("u", ref u, 0));
        Assert.True(r.ReadFromArchive("i", ref i, 0));
        Assert.True(r.ReadFromArchive("l", ref l, 0));
        Assert.True(r.ReadFromArchive("s", ref s, ""));
        Assert.True(r.ReadFromArchive("b", ref b, false));
        Assert.True(r.ReadFromArchive("w", ref word, 0));
        Assert.True(r.ReadFromArchive("m", ref m, eMonitorStatus.msUNKNOWN));
        // Reading "after" once this scope is closed shows that the reader returns to the outer
        // level.
        using (XMLStartElement elem = new XMLStartElement(r, "Inner"))
        {
            // Per this assertion, an element opened with XMLStartElement reports version 3 when
            // read back.
            Assert.Equal(3u, elem.GetVersion());
            Assert.True(r.ReadFromArchive("s", ref inner, ""));
        }
        Assert.True(r.ReadFromArchive("after", ref after, 0));
        Assert.Equal(new object[] { 4000000000u, -1234, -5000000000L, "outer", true, (UInt16)65535, eMonitorStatus.msALERT, "inner", 7u },
            new object[] { u, i, l, s, b, word, m, inner, after });
    }

    // ------------------------------------------------------------------ SendRequest's rules
    [Theory]
    [InlineData("RC:2147483647\nabc", true, 0x7FFFFFFFu, "abc")]
    [InlineData("RC:2147483648\nabc", false, 0x80000000u, "abc")]
    [InlineData("RC:x2\nabc", false, 0xFFFFFFFFu, "")]
    [InlineData("no code here", false, 0xFFFFFFFFu, "Error - Unrecognized Response")]
    public void SendRequest_ReadsTheRCLine(string reply, bool ok, uint code, string expectedData)
    {
        using (new FakeReqRespServer(reply))
        {
            string data = "";
            // rc starts as S_SUCCESS so the test shows that each case overwrites it.
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Assert.Equal(ok, Send(248, "<MONID>1</MONID>", ref data, ref rc));
            Assert.Equal(code, (uint)rc);
            Assert.Equal(expectedData, data);
        }
    }

    [Fact]
    public void SendRequest_PollsALongRunningRequestOn40UntilItIsDone()
    {
        // The original RID 232 gets a long-running reply twice; each time the ASYNCREQID is polled
        // on RID 40 until a plain "RC:0" reply brings the data.
        using (var srv = new FakeReqRespServer(LONG_RUNNING + "<ASYNCREQID>7</ASYNCREQID>", LONG_RUNNING + "<ASYNCREQID>7</ASYNCREQID>", "RC:0\nstored"))
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.E_UNKNOWN;
            Assert.True(Send(232, "{}", ref data, ref rc));
            Assert.Equal("stored", data);
            Assert.Equal(new[] { "/SIMPLEREQUEST?RID=232", "/SIMPLEREQUEST?RID=40", "/SIMPLEREQUEST?RID=40" }, srv.Seen.Select(x => x[0]));
            Assert.Equal("<ASYNCREQID>7</ASYNCREQID>", srv.Seen[2][1]);
        }
    }

    [Fact]
    public void SendRequest_FailsALongRunningReplyWithoutASYNCREQID()
    {
        using (var srv = new FakeReqRespServer(LONG_RUNNING + "busy"))
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.E_UNKNOWN;
            // Without an ASYNCREQID there is nothing to poll, so the call fails at once with the
            // long-running code after a single request.
            Assert.False(Send(232, "{}", ref data, ref rc));
            Assert.Equal(Request.rrCode.E_LONG_RUNNING_TXN, rc);
            Assert.Single(srv.Seen);
        }
    }

    [Theory]
    [InlineData(true, 1, true, 2)]
    [InlineData(true, 2, false, 2)]
    [InlineData(false, 1, false, 1)]
    public void SendRequest_RetriesOnceWhenAsked(bool retry, int failures, bool ok, int requests)
    {
        // Each null in the queue answers with HTTP 500. With retry, one failure is followed by a
        // second request that succeeds. Two failures end the call after two requests, so there is
        // only one retry; without retry, the single failure ends it.
        using (var srv = new FakeReqRespServer(Enumerable.Repeat<string>(null, failures).Concat(new[] { "RC:0\nok" }).ToArray()))
        {
            string data = "";
            Request.rrCode rc = Request.rrCode.E_UNKNOWN;
            Assert.Equal(ok, Send(250, "<MONID>1</MONID>", ref data, ref rc, retry));
            Assert.Equal(requests, srv.Seen.Count);
        }
    }

    [Theory]
    [InlineData(null, true, 318u, "Host not set")]
    [InlineData("http://127.0.0.1", false, 318u, "Port not set")]
    [InlineData("http://127.0.0.1", true, 0u, "RID not set")]
    public void SendRequest_AndAPIRefuseWithoutHostPortOrRID(string host, bool port, uint rid, string message)
    {
        using (var srv = new FakeReqRespServer())
        {
            string log = TempLog(), data = "";
            Request.rrCode rc = Request.rrCode.S_SUCCESS;
            Request.sHostServer = host;
            // A port of 0 counts as not set, and the fake's constructor had set a real one.
            if (!port) Request.sPort = 0;
            Assert.False(Send(rid, "<PID>1</PID>", ref data, ref rc));
            Assert.Equal(Request.rrCode.E_UNKNOWN, rc);
            // The API call, which takes no RID, is checked only in the host and port cases.
            if (rid != 0) Assert.False(new Request().SendExternalAPIRequest("GET_SERVER_LIST", "", ref data, false, "Test"));
            Request.sLogFilePath = null;
            Assert.Empty(srv.Seen);
            // Every refusal is logged before any request is sent, as the empty Seen list shows.
            Assert.Contains(String.Format("SendRequest[Test:{0}]: {1}", rid, message), File.ReadAllText(log));
        }
    }

    // ------------------------------------------------------------------ RecordErrMsg's trimming
    [Fact]
    public void RecordErrMsg_KeepsTheLastThreeQuartersOfAnOversizedLog()
    {
        string log = TempLog();
        // 440 lines of ten characters give 4400 bytes, above the 4000-byte limit set next.
        string old = String.Concat(Enumerable.Range(0, 440).Select(n => n.ToString("D9") + "\n"));
        File.WriteAllText(log, old);
        Request.sMaxLogFileSize = 4000;
        try
        {
            Request.RecordErrMsg("Caller", "after trim");
        }
        finally
        {
            Request.sMaxLogFileSize = 20000000;
            Request.sLogFilePath = null;
        }
        string kept = File.ReadAllText(log);
        Assert.StartsWith(old.Substring(1000), kept);
        Assert.EndsWith(", Caller: after trim" + Environment.NewLine, kept);
        // After the 3400 bytes of kept old text, exactly one line remains: the new entry.
        Assert.Single(kept.Substring(old.Length - 1000).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    // ------------------------------------------------------------------ XMLArchive's rules
    [Theory]
    [InlineData("a & b <c> 'd' \"e\"")]
    [InlineData("&lt;&amp;&#39;&apos; already escaped")]
    public void XMLArchive_EscapesTextAndReadsItBack(string text)
    {
        XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
        w.WriteToArchive("t", text);
        w.WriteToArchive("next", 1u);
        XMLArchive r = new XMLArchive(eXMLArchiveMode.xamREAD);
        r.SetXML(w.GetXML());
        string back = null;
        uint next = 0;
        Assert.True(r.ReadFromArchive("t", ref back, ""));
        Assert.True(r.ReadFromArchive("next", ref next, 0));
        Assert.Equal(text, back);
        Assert.Equal(1u, next);
        // The written text must contain no raw <, >, ' or ". Text that is already escaped is
        // escaped again, so it reads back literally.
        Assert.Matches("<t t=\"string\">[^<>'\"]*</t>", w.GetXML());
    }

    [Fact]
    public void XMLArchive_GetNameValueArrayReadsRowsOfPairs()
    {
        var rows = new[] { new Dictionary<string, string> { { "Item", "C:" }, { "CurrentValue", "12 & 3" } },
                           new Dictionary<string, string> { { "Item", "D:" } } };
        XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
        // Layout that GetNameValueArray expects: a count, then one Obj-Item element per row with
        // Item_count and alternating first/second pairs.
        using (new XMLStartElement(w, "Rows"))
        {
            w.WriteToArchive("count", (uint)rows.Length);
            foreach (var row in rows)
            {
                using (new XMLStartElement(w, "Obj-Item"))
                {
                    w.WriteToArchive("Item_count", (uint)row.Count);
                    foreach (var pair in row)
                    {
                        w.WriteToArchive("first", pair.Key);
                        w.WriteToArchive("second", pair.Value);
                    }
                }
            }
        }
        XMLArchive r = new XMLArchive(eXMLArchiveMode.xamREAD);
        r.SetXML(w.GetXML());
        List<Dictionary<string, string>> read = null;
        // The archive is passed to its own method by reference; each row comes back as a
        // dictionary equal to the one written, including the escaped "&".
        r.GetNameValueArray(ref r, "Rows", ref read);
        Assert.Equal(rows, read);
    }
}
