/*
 * Runs MiveRex commands end to end and checks the return codes, files and server traffic they
 * produce. MiveRexServer is a per-class fixture: it copies the sample reports and scripts into a
 * private temporary folder, starts ReqRespServer.exe on a free port and collects its console
 * output. Each Run launches MiveRexHost.exe with a list of commands. It parses the hex code the
 * host prints for each command, in order, and returns the host's text and the MiveRex log. Tests
 * that need scripted replies pass the port of a FakeReqRespServer instead of the fixture's. Others
 * reach private members of MiveRex.Program through reflection, including its shared static
 * dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CommandLine.Utility;
using ReqRespDNClient;
using Xunit;

// The server stand-in on its sample data, the charts drawn into a folder of the test's own.
public class MiveRexServer : IDisposable
{
    public static readonly string Root = Repo.Root;
    /// <summary>
    /// A GUID per fixture keeps charts, logs and outputs of different runs apart. Dispose removes
    /// the whole folder.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "miverex-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Port is taken from 18400..18449 and Closed from 18450 upward, so the two never coincide.
    /// Nothing is ever started on Closed, so URLs on it fail to connect.
    /// </summary>
    public readonly int Port = FreePort(18400), Closed = FreePort(18450);
    /// <summary>
    /// Console lines arrive on reader threads, so every access to this buffer is locked on it.
    /// </summary>
    readonly StringBuilder output = new StringBuilder();
    readonly Process server;
    /// <summary>
    /// Counts Run calls so that each run writes its own log file: miverex1.log, miverex2.log and so
    /// on.
    /// </summary>
    int runs;

    public MiveRexServer()
    {
        string sample = Path.Combine(Root, "stubs", "ReqRespServer");
        foreach (string sub in new[] { "reports", "ps" })
        {
            Directory.CreateDirectory(Path.Combine(Dir, sub));
            foreach (string f in Directory.GetFiles(Path.Combine(sample, sub)))
                File.WriteAllText(Path.Combine(Dir, sub, Path.GetFileName(f)), File.ReadAllText(f).Replace("/tmp/miverex-charts", Dir));
        }
        // The server is given its own copy of the sample data rather than the sample file itself.
        File.Copy(Path.Combine(sample, "sample-data.json"), Path.Combine(Dir, "data.json"));
        server = Start("ReqRespServer.exe", string.Format("{0} {1}/data.json {2}/www", Port, Dir, sample), output);
        // Polls every 100 ms, up to 100 times (10 s), for the server's "listening" line. If the
        // line never appears, the constructor simply returns after the last try.
        for (int i = 0; i < 100 && !Output.Contains("listening"); i++) Thread.Sleep(100);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    // the first port from "from" on that nothing listens on
    internal static int FreePort(int from)
    {
        // Tries ports from "from" upward by binding and releasing a loopback listener. The
        // exception filter swallows failures only below from + 49, so after 50 busy ports the last
        // SocketException propagates.
        for (int port = from; ; port++)
        {
            try
            {
                TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, port);
                l.Start();
                l.Stop();
                return port;
            }
            catch (SocketException) when (port < from + 49) { }
        }
    }

    static Process Start(string exe, string args, StringBuilder output)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Root, "out", exe) + " " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["PSModulePath"] = Path.Combine(Root, "stubs");
        psi.EnvironmentVariables["WMI_REPOSITORY"] = Path.Combine(Root, "stubs", "WMI", "sample-repository.json");
        // Besides the WMI repository, the children see a sample VMware inventory through
        // VIM_INVENTORY, which the ESX commands read.
        psi.EnvironmentVariables["VIM_INVENTORY"] = Path.Combine(Root, "stubs", "Vim25Api", "sample-inventory.json");
        Process p = Process.Start(psi);
        p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        // Asynchronous reads start only after both handlers are attached, so no early line is
        // lost.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public uint[] Run(out string text, out string log, params string[] commands)
    {
        return Run(Port, out text, out log, commands);
    }

    // MiveRex under the host stand-in, one command after the other; the codes the host printed, in order.
    public uint[] Run(int port, out string text, out string log, params string[] commands)
    {
        log = Path.Combine(Dir, "miverex" + ++runs + ".log");
        StringBuilder sb = new StringBuilder();
        // The host is given the server URL, port, log path and "N", followed by each command in
        // quotes. For example, commands A and B become "A" "B".
        Process host = Start("MiveRexHost.exe", string.Format("http://127.0.0.1 {0} {1} N \"{2}\"", port, log, string.Join("\" \"", commands)), sb);
        Assert.True(host.WaitForExit(240000), "host did not end");
        // Waits again without a timeout so that the asynchronous output handlers have finished
        // filling sb before it is read.
        host.WaitForExit();
        text = sb.ToString();
        // A run that wrote no log yields an empty string, and the path variable is reused for the
        // log's contents.
        log = File.Exists(log) ? File.ReadAllText(log) : "";
        Assert.Contains("HOST: GO ", text);
        // Matches lines such as "HOST: ... -> 0x80000007", tolerating a trailing CR. It returns
        // their hex codes in the order printed, one per command that reported a code.
        return Regex.Matches(text, @"^HOST: .* -> 0x([0-9A-F]{8})\r?$", RegexOptions.Multiline).Cast<Match>()
            .Select(m => Convert.ToUInt32(m.Groups[1].Value, 16)).ToArray();
    }

    public void Dispose()
    {
        // The server is killed rather than asked to stop, and the folder holding its files is then
        // deleted.
        server.Kill();
        Directory.Delete(Dir, true);
    }
}

[Collection("ReqRespDNClient.Request")]
public class MiveRexTests : IClassFixture<MiveRexServer>
{
    readonly MiveRexServer srv;
    /// <summary>
    /// MiveRex.Program is looked up by name through the assembly that contains PSMonScriptObj.
    /// </summary>
    static readonly Type Program = typeof(MiveRex.PSMonScriptObj).Assembly.GetType("MiveRex.Program");
    static readonly string Samples = Path.Combine(MiveRexServer.Root, "stubs", "MiveRexHost", "samples");

    public MiveRexTests(MiveRexServer srv) { this.srv = srv; }

    static object Call(string method, params object[] args)
    {
        // Invokes a non-public static method of Program; any exception it throws arrives wrapped
        // in a TargetInvocationException.
        return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    static object Static(string field)
    {
        return Program.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [Fact]
    public void StartTakesCommandsAndAnswersRetcodePolls()
    {
        string text, log;
        // The order matters: SETSSID sets the session ID that the following WMI request is sent
        // with, as the server log line checked below shows.
        uint[] codes = srv.Run(out text, out log, "SETSSID|-SESSID=TESTSID1", "WMI|-DEXID=404", "NOSUCH|-X=1", "RETCODE|77");
        Assert.Equal(new uint[] { 0, 0, 0xFFFFFFFE, 0xFFFFFFFE }, codes);
        Assert.Contains("WMI in progress (0xFFFFFFFF)", text);
        Assert.Contains("RID 404 ReqService_SENDREQUEST_RetrieveWMIRequestXML [<DEXID>404</DEXID>] -> E_REQUEST_FAILED []  SID=TESTSID1", srv.Output);
        Assert.Contains("Unrecognized command: NOSUCH", log);

        // the two-minute keep-alive
        Request.sHostServer = "http://127.0.0.1";
        Request.sPort = (ushort)srv.Port;
        Call("sessionKeepAlive_Elapsed", null, null);
        Assert.Contains("ReqService_SENDREQUEST_KeepAlive [] -> S_SUCCESS", srv.Output);
    }

    [Fact]
    public void ChartDrawsTheReportOfItsDexid()
    {
        string text, log;
        // DEXIDs 2 and 3 have reports in the sample data, while 99 fails with its own code.
        Assert.Equal(new uint[] { 0, 0, 0x80000007 }, srv.Run(out text, out log, "CHART|-DEXID=2", "CHART|-DEXID=3", "CHART|-DEXID=99"));
        foreach (string png in new[] { "memory.png", "memory_small.png", "disk.png" })
            Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(srv.Dir, png))[0]);
    }

    static string WmiRequest(string computer)
    {
        XMLArchive req = new XMLArchive(eXMLArchiveMode.xamWRITE);
        req.WriteToArchive("COMPUTER", computer);
        req.WriteToArchive("NAMESPACE", "root\\cimv2");
        req.WriteToArchive("WQL", "SELECT Name, Size FROM Win32_LogicalDisk WHERE DriveType = 3");
        // Prefixing "RC:0\n" makes the archive a successful reply body, which MiveRex takes as the
        // WMI job to run.
        return "RC:0\n" + req.GetXML();
    }

    [Fact]
    public void WmiRowsAndErrorsReachTheServer()
    {
        string text, log, info = "";
        // Replies are handed out in order. The first WMI retrieval gets the job for WKS-ACCT-07
        // and its result post gets "RC:0\n". The second retrieval gets the job for WKS-GONE-99,
        // and everything after that gets the default reply. Seen[1] and Seen[3] are therefore the
        // two result posts.
        using (FakeReqRespServer fake = new FakeReqRespServer(WmiRequest("WKS-ACCT-07"), "RC:0\n", WmiRequest("WKS-GONE-99")))
        {
            Assert.Equal(new uint[] { 0, 0 }, srv.Run(Request.sPort, out text, out log, "WMI|-DEXID=1", "WMI|-DEXID=2"));
            Assert.Contains("RID=405", fake.Seen[1][0]);
            Assert.StartsWith("<DEXID>1</DEXID><DATA>", fake.Seen[1][1]);
            XMLArchive arch = SentArchive(fake, 1);
            List<Dictionary<string, string>> rows = null;
            // GetNameValueArray reads the ROWS element into one dictionary per row, keyed by
            // column name.
            arch.GetNameValueArray(ref arch, "ROWS", ref rows);
            Assert.Equal("C: D:|488999550976", rows[0]["Name"] + " " + rows[1]["Name"] + "|" + rows[1]["Size"]);
            arch = SentArchive(fake, 3);
            arch.ReadFromArchive("ERRINFO", ref info, "");
            arch.GetNameValueArray(ref arch, "ROWS", ref rows);
            Assert.Empty(rows);
        }
        // info was filled inside the using block, so the failed computer's ERRINFO can be checked
        // after the server is closed.
        Assert.Contains("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", info);
    }

    [Fact]
    public void PdfAndJpgOfAServedPage()
    {
        // The SSID query value is expected to reach the page as the app_sessionid cookie, as the
        // last assertion checks.
        string text, log, url = string.Format("http://127.0.0.1:{0}/status.html?SSID=PDFSID", srv.Port);
        uint[] codes = srv.Run(out text, out log,
            string.Format("PDF|-URL={0} -FILEOUT={1}/s.pdf -DELAY=1", url, srv.Dir),
            string.Format("PDF|-URL={0} -FILEOUT={1}/s.jpg -DELAY=1", url, srv.Dir),
            string.Format("PDF|-URL={0} -FILEOUT={1}/again.pdf -DELAY=1", url, srv.Dir),
            string.Format("PDF|-URL=http://127.0.0.1:{0}/gone.html -FILEOUT={1}/gone.pdf -DELAY=1", srv.Closed, srv.Dir));
        // The third request repeats the URL and type of the first, so it is served from the first
        // output instead of a new fetch. The fourth targets the closed port and fails.
        Assert.Equal(new uint[] { 0, 0, 0, 0x80000008 }, codes);
        string pdf = File.ReadAllText(Path.Combine(srv.Dir, "s.pdf"));
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("(DBSRV01: CPU Usage OK, Disk C: alert) Tj", pdf);
        // again.pdf is identical to s.pdf, and the two GET lines counted below, one per output
        // type, show that no third fetch was made.
        Assert.Equal(pdf, File.ReadAllText(Path.Combine(srv.Dir, "again.pdf")));
        Assert.Equal(0xD8, File.ReadAllBytes(Path.Combine(srv.Dir, "s.jpg"))[1]);
        Assert.Equal(2, Regex.Matches(srv.Output, "GET /status.html -> 200 .* cookie: app_sessionid=PDFSID").Count);
    }

    [Fact]
    public void EsxResultsReachTheServerUnderTheirDexid()
    {
        string text, log;
        using (FakeReqRespServer fake = new FakeReqRespServer())
        {
            // The five commands with a DEXID each post one result. The last command has no DEXID,
            // so it returns 6 and posts nothing, which is why fake.Seen holds five requests.
            uint[] codes = srv.Run(Request.sPort, out text, out log,
                "ESX|-INFO=CONNECT -SERVER=esx01.lab.local -DEXID=31",
                "ESX|-INFO=AUTH -SERVER=esx01.lab.local -USER=root -PW=Esx01Pass -DEXID=32",
                "ESX|-INFO=AUTH -SERVER=esx01.lab.local -USER=root -PW=wrong -DEXID=33",
                "ESX|-INFO=STATIC -SERVER=esx01.lab.local -USER=monitor -PW=Mon1tor01 -CID=7 -DEXID=34",
                "ESX|-INFO=DYNAMIC -SERVER=esx01.lab.local -USER=monitor -PW=Mon1tor01 -CID=7 -DEXID=35",
                "ESX|-INFO=STATIC -SERVER=esx02.lab.local -USER=root -PW=Esx02Pass -CID=8");
            Assert.Equal(new uint[] { 0, 0, 0, 0, 0, 6 }, codes);
            Assert.Equal(5, fake.Seen.Count);
            Assert.Contains("RID=403", fake.Seen[4][0]);
            Assert.StartsWith("<DEXID>35</DEXID>", fake.Seen[4][1]);
            uint res = 0, cpu = 0, running = 0;
            string ok = "", failed = "", model = "", disk = "";
            long free = 0;
            // Each posted body is read as an archive: the CONNECT result, both AUTH messages, the
            // STATIC motherboard model and the DYNAMIC counters.
            SentArchive(fake, 0).ReadFromArchive("RES", ref res, 0);
            SentArchive(fake, 1).ReadFromArchive("ERRINFO", ref ok, "");
            SentArchive(fake, 2).ReadFromArchive("ERRINFO", ref failed, "");
            SentArchive(fake, 3).ReadFromArchive("MBModel", ref model, "");
            XMLArchive arch = SentArchive(fake, 4);
            arch.ReadFromArchive("CPUp", ref cpu, 0);
            arch.ReadFromArchive("RVMc", ref running, 0);
            arch.ReadFromArchive("DISKFREE0", ref free, 0);
            arch.ReadFromArchive("DISKNAME2", ref disk, "");
            Assert.Equal("1 OK PowerEdge R640 35 2 212360708096 nfs-iso", string.Join(" ", res, ok, model, cpu, running, free, disk));
            Assert.StartsWith("Failed to login to ESX server esx01.lab.local as root.", failed);
        }
        // Later commands for esx01 reuse the connection already opened, which the log reports.
        Assert.Contains("using cached connection", log);
    }

    [Fact]
    public void PowerShellMonitorCallsReachTheServer()
    {
        string text, log;
        // DEXID 1 succeeds and DEXID 2 fails with its own code, while a command with no DEXID
        // returns 6.
        Assert.Equal(new uint[] { 0, 0x80000007, 6 }, srv.Run(out text, out log, "PSHELL_MON|-DEXID=1", "PSHELL_MON|-DEXID=2", "PSHELL_MON|"));
        // Each expected line is a call, stored value, API request or script result recorded in the
        // server's output. The last one is the ERRINFO of a script that uses a cmdlet the stub
        // environment lacks.
        foreach (string line in new[] { "GetStatID [<MONID>101</MONID><STATNAME>CPU peak</STATNAME>] -> S_SUCCESS", "now [93.5]",
            "GetStoredValue [<MONID>101</MONID><NAME>LastPeak</NAME>] -> S_SUCCESS [93.5]", "<NAME>Threshold</NAME>] -> S_SUCCESS [90]",
            "rrGetSystemInfo [<PID>1</PID><CID>1</CID>] -> S_SUCCESS", "-> S_SUCCESS [<STAT>2</STAT>]", "API GET_SERVER_LIST", "API GET_MONITOR_INFO",
            "second = CPU peak 93.5% (threshold 90%) on DBSRV01, Windows Server 2019 Standard",
            "second = Disk C: msALERT; 2 monitors here; servers: DBSRV01, WEB01, WEB02", "ERRINFO = The term 'Get-Counter' is not recognized" })
            Assert.Contains(line, srv.Output);
    }

    [Fact]
    public void PowerShellActionMailsAndAcknowledgesTheAlert()
    {
        string text, log;
        Assert.Equal(new uint[] { 0 }, srv.Run(out text, out log, "PSHELL_ACT|-DEXID=1"));
        Assert.Contains("mail to dba@example.com;ops@example.com from monitoring@example.com: [Alert] Disk C: on DBSRV01 (10.0.0.11), step 2", srv.Output);
        Assert.Contains("2 of 3 drives below their limit: C: 6.5% free (limit 10%), E: 8.25% free (limit 10%)", srv.Output);
        // The alert is acknowledged through the external API, with the error ID and
        // ACKBY=PSHELL_ACT in the query.
        Assert.Contains("API ACK_ALERT [?API=ACK_ALERT&ERRID=90210&ACKALERTS=1&ACKBY=PSHELL_ACT]", srv.Output);
    }

    // a computer ID above 32767 still selects its computer's monitor list, from a monitor and from an action
    [Fact]
    public void MonitorListOfAComputerAbove32767()
    {
        XMLArchive mon = new XMLArchive(eXMLArchiveMode.xamWRITE), act = new XMLArchive(eXMLArchiveMode.xamWRITE);
        mon.WriteToArchive("COMPNAME", "BIGCID");
        // 40000 exceeds 32767, the largest 16-bit signed value, and the ID is written as an
        // unsigned value in both archives.
        mon.WriteToArchive("CID", 40000u);
        mon.WriteToArchive("SCRIPT", "$mon.GetMonitorList()");
        act.WriteToArchive("compID", 40000u);
        act.WriteToArchive("SCRIPT", "$act.GetMonitorList()");
        string text, log;
        // Replies in order: the monitor job, a monitor list for its API call, "RC:0\n" for its
        // result post, the action job, and a monitor list for the action's API call.
        using (FakeReqRespServer fake = new FakeReqRespServer("RC:0\n" + mon.GetXML(), "<monitors/>", "RC:0\n", "RC:0\n" + act.GetXML(), "<monitors/>"))
        {
            Assert.Equal(new uint[] { 0, 0 }, srv.Run(Request.sPort, out text, out log, "PSHELL_MON|-DEXID=5", "PSHELL_ACT|-DEXID=5"));
            // Both API calls must carry CID=40000 unchanged.
            Assert.Equal(2, fake.Seen.Count(s => s[0].Contains("API=GET_MONITOR_INFO&CID=40000&")));
        }
    }

    // a device that failed to open is released, so no finalizer closes it later and takes the helper down
    [Fact]
    public void PlayWaveEndsThroughItsHandlerAndRocketFiresAfter()
    {
        string text, log;
        uint[] codes = srv.Run(out text, out log, "PLAYWAVE|-FILE=" + Samples + "/tone16.wav", "PLAYWAVE|-FILE=" + Samples + "/tone8.wav",
            "PLAYWAVE|-FILE=" + Samples + "/tone16.wav -DEV=1", "ROCKET|");
        // The 16-bit tone plays and returns 0. The 8-bit tone and the 16-bit tone on device 1 both
        // fail with the same code, and ROCKET returns 1.
        Assert.Equal(new uint[] { 0, 0x80000008, 0x80000008, 1 }, codes);
        // The failure paths log the audio DLLs involved.
        Assert.Contains("Msacm32.dll", log);
        Assert.Contains("winmm.dll", log);
        Assert.Contains("RocketLauncher: fired", text);
        // No unhandled exception reaches the host's console, even after the failed device opens.
        Assert.DoesNotContain("UnhandledException", text);
    }

    [Theory]
    [InlineData("SETSSID|-SESSID=\"A B\"", "A B")]
    [InlineData("SETSSID|-X=1\t-SESSID=T2", "T2")]
    [InlineData("SETSSID|-SESSID=S3 -X=\"1 -SESSID=no\"", "S3")]
    public void CommandsSplitOnBlanksOutsideQuotes(string cmd, string sessionID)
    {
        // Builds a CallParam without a public constructor and fills in its command and the key
        // under which ProcessReq stores its code.
        object p = Activator.CreateInstance(Program.Assembly.GetType("MiveRex.CallParam"), true);
        p.GetType().GetField("cmd").SetValue(p, cmd);
        p.GetType().GetField("returnCodeKey").SetValue(p, 4242u);
        IDictionary codes = (IDictionary)Static("m_returnValues");
        // uint.MaxValue marks "not done yet"; the loop below waits for ProcessReq to replace it.
        lock (codes) codes[4242u] = uint.MaxValue;
        ThreadPool.QueueUserWorkItem(s => Call("ProcessReq", s), p);   // it sleeps 10 s once done
        // Polls every 50 ms, up to 100 times (5 s), under the same lock that ProcessReq's
        // dictionary is used with.
        for (int i = 0; i < 100; i++)
        {
            lock (codes) if ((uint)codes[4242u] != uint.MaxValue) break;
            Thread.Sleep(50);
        }
        lock (codes) Assert.Equal(0u, codes[4242u]);
        // Reads Request's private session ID, then clears it so later tests start without one.
        Assert.Equal(sessionID, typeof(Request).GetField("appSessionID", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        Request.SetSessionID(null);
    }

    [Theory]
    [InlineData("ESX|-USER=root -PW=Esx01Pass -DEXID=1", "ESX|-USER=root -PW=*** -DEXID=1")]
    [InlineData("ESX|--pw:\"two words\" -CID=7", "ESX|--pw:*** -CID=7")]
    [InlineData("ESX|/PW Esx01Pass", "ESX|/PW ***")]
    [InlineData("ESX|-USER=pwuser -PWD=x", "ESX|-USER=pwuser -PWD=x")]
    public void MaskPasswordHidesOnlyThePasswordValue(string cmd, string masked)
    {
        Assert.Equal(masked, Call("MaskPassword", cmd));
    }

    // the output of the same URL and type is reused within 15 s of its end, else made anew
    [Fact]
    public void PdfMakesAStaleOutputAnew()
    {
        string url = string.Format("http://127.0.0.1:{0}/report.html", srv.Closed), first = Path.Combine(srv.Dir, "first.pdf");
        File.WriteAllText(first, "first");
        // The entry claims that this URL's PDF finished 20 s ago in first.pdf, which is past the
        // 15 s reuse window.
        object status = Activator.CreateInstance(Program.Assembly.GetType("MiveRex.ReportStatus"), true);
        status.GetType().GetField("outputLocation").SetValue(status, first);
        status.GetType().GetField("finishedTime").SetValue(status, DateTime.Now.AddSeconds(-20));
        IDictionary pdfs = (IDictionary)Static("m_pdfInProgress");
        // Entries are keyed by URL plus output extension, upper-cased.
        lock (pdfs) pdfs[(url + ".pdf").ToUpper()] = status;
        string second = Path.Combine(srv.Dir, "second.pdf");
        // The URL is on the closed port, so code 0x80000008 and the missing second.pdf show that a
        // fresh fetch was tried instead of reusing first.pdf.
        Assert.Equal(0x80000008u, Call("HandlePDFRequest", new Arguments(new[] { "-URL=" + url, "-FILEOUT=" + second, "-DELAY=1" })));
        Assert.False(File.Exists(second));
    }

    static XMLArchive SentArchive(FakeReqRespServer fake, int request)
    {
        string body = fake.Seen[request][1];
        XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
        // Skips the six characters of "<DATA>" and parses what follows as the archive's XML.
        arch.SetXML(body.Substring(body.IndexOf("<DATA>") + 6));
        return arch;
    }
}
