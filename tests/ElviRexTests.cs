/*
 * Runs the built ElviRex.exe under mono as a child process and checks three things: its exit code,
 * the JSON report it posts to a FakeReqRespServer, and the log file it writes. A second group of
 * tests calls private RunScripts helpers directly through reflection. The child finds the stub
 * modules through PSModulePath and a sample WMI repository through WMI_REPOSITORY. A test that
 * needs different machine data writes an edited temporary copy and passes its path instead. Run
 * reads Request.sPort, which the FakeReqRespServer constructor sets, so the fake server has to
 * exist before Run is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ElviRex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReqRespDNClient;
using Xunit;

/// <summary>
/// Joins the collection whose members run one at a time. This keeps another test's
/// FakeReqRespServer from changing Request.sPort while a child of this class is still running.
/// </summary>
[Collection("ReqRespDNClient.Request")]
public class ElviRexTests
{
    // Runs ElviRex as the README does, against the sample repository or the one given; returns its exit code.
    static int Run(string args, string repository = null)
    {
        string root = Repo.Root;
        ProcessStartInfo psi = new ProcessStartInfo("mono", String.Format("\"{0}\" {1}", Path.Combine(root, "out", "ElviRex.exe"), args));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.EnvironmentVariables["PSModulePath"] = Path.Combine(root, "stubs");
        psi.EnvironmentVariables["WMI_REPOSITORY"] = repository ?? Path.Combine(root, "stubs", "WMI", "sample-repository.json");
        using (Process p = Process.Start(psi))
        {
            // Standard error is drained in the background while this thread reads standard output
            // to its end. Without it, a full error pipe could stall the child while this thread
            // waits on the other pipe.
            p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            // Fails the test if the child has not ended within 180 s, so a stuck child cannot hang
            // the run. The exit code is read only after this wait.
            Assert.True(p.WaitForExit(180000));
            return p.ExitCode;
        }
    }

    // The report's "properties", dates kept as the text ElviRex wrote.
    static JObject Report(string json)
    {
        // Without DateParseHandling.None, Json.NET would turn date strings into DateTime values.
        // The (string) casts below would then give them back in another format, and
        // "2026-12-01T07:15:02" could not be compared as text.
        return (JObject)JObject.Load(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })["properties"];
    }

    static object Call(string method, params object[] args)
    {
        // Each call builds a new RunScripts and invokes a non-public instance method by name. An
        // exception thrown inside the method arrives wrapped in a TargetInvocationException.
        return typeof(RunScripts).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new RunScripts(), args);
    }

    [Fact]
    public void Job_SendsTheInventoryOfTheComputerAndExits0()
    {
        // a description with a backslash and a line break reaches the server as it is
        string body, output = Path.GetTempFileName(), log = Path.GetTempFileName(), repository = Path.GetTempFileName();
        JObject computers = JObject.Parse(File.ReadAllText(Path.Combine(Repo.Root, "stubs", "WMI", "sample-repository.json")));
        // Walks the repository JSON from computer name to WMI namespace, class and first instance.
        // The description gets a backslash and a CRLF, which must survive JSON escaping into the
        // report unchanged.
        computers["WKS-ACCT-07"]["root\\cimv2"]["Win32_ComputerSystem"][0]["Description"] = "Accounting\\Desk 7\r\nFloor 2";
        File.WriteAllText(repository, computers.ToString());
        using (FakeReqRespServer fake = new FakeReqRespServer())
        {
            // The command line gives the fake server's port, computer ID 7 and temporary log and
            // output files, and exit code 0 is expected.
            Assert.Equal(0, Run(String.Format("-HOST=http://127.0.0.1 -PORT={0} -COMPUTER=WKS-ACCT-07 -CID=7 -LOG={1} -OUTPUT={2}", Request.sPort, log, output), repository));
            // Index 1 of a recorded request is its body, and the last request posted is taken as
            // the report.
            body = fake.Seen.Last()[1];
        }

        // The file written to -OUTPUT must hold the same JSON that was posted, apart from leading
        // and trailing whitespace.
        Assert.Equal(body.Trim(), File.ReadAllText(output).Trim());
        JObject report = Report(body);
        Assert.Equal("7", (string)report["compID"]);
        Assert.Equal("WKS-ACCT-07", (string)report["compName"]);
        JToken si = report["system_information"];
        Assert.Equal("Dell Inc.", (string)si["manufacturer"]);
        Assert.Equal("Accounting\\Desk 7\r\nFloor 2", (string)si["description"]);
        Assert.Equal("64-bit", (string)si["os_architecture"]);
        Assert.Equal("2026-12-01T07:15:02", (string)si["last_boot_up_time"]);
        // 34213822464 is larger than 4294967295, the largest 32-bit unsigned value, so the memory
        // total is read as a ulong.
        Assert.Equal(34213822464UL, (ulong)si["total_physical_memory"]);
        Assert.Equal(1, (int)si["firewall_enabled"]);
        Assert.Equal(new[] { "CPU0", "CPU1" }, new[] { (string)report["cpu_information"][0]["device_id"], (string)report["cpu_information"][1]["device_id"] });
        // On success every CPU entry carries a complete_code of "1", compared as text.
        Assert.All(report["cpu_information"], cpu => Assert.Equal("1", (string)cpu["complete_code"]));
        Assert.Equal(8, (int)report["cpu_information"][0]["number_of_cores"]);
        // drive_information must hold exactly one entry, while drive_space_information has at
        // least two, the second being D:.
        Assert.Single(report["drive_information"]);
        Assert.Equal("0", (string)report["drive_information"][0]["index"]);
        Assert.Equal("D:", (string)report["drive_space_information"][1]["name"]);
        Assert.Equal(401234567168UL, (ulong)report["drive_space_information"][1]["free_space"]);
        Assert.Equal(3, ((JArray)report["scheduled_task_information"]).Count);
        Assert.Equal("Disabled", (string)report["scheduled_task_information"][1]["status"]);
        Assert.Equal("2026-11-30T18:00:00", (string)report["scheduled_task_information"][1]["last_run_time"]);
        // The task's last result is compared as the text of its number, not as an integer.
        Assert.Equal("2147942402", (string)report["scheduled_task_information"][1]["last_result"]);
        Assert.Equal(7, (int)report["windows_updates"]["total_count"]);
        // JObject's indexer returns null for a missing property, so this asserts that no antivirus
        // section was written.
        Assert.Null(report["antivirus_information"]);
        string logText = File.ReadAllText(log);
        Assert.Contains("WindowsSystemUpdates Script Logging on WKS-ACCT-07, dbgPos=ScanForUpdates", logText);
        Assert.Contains("**** Close ElviRex on WKS-ACCT-07 [Exit Code: EXIT_CODE_GOOD]", logText);
    }

    [Fact]
    public void UnknownComputer_LogsRpcUnavailableAndStillSendsTheReport()
    {
        // Every query fails with 0x800706BA: the CPU carries that code, the update count is
        // dropped and the report keeps only what does not come from the computer.
        string body, log = Path.GetTempFileName();
        using (FakeReqRespServer fake = new FakeReqRespServer())
        {
            // No repository is passed, so the default sample is used, and it has no entry for
            // NOSUCH. The run must still exit 0 and post its report.
            Assert.Equal(0, Run(String.Format("-HOST=http://127.0.0.1 -PORT={0} -COMPUTER=NOSUCH -LOG={1}", Request.sPort, log)));
            body = fake.Seen.Last()[1];
        }

        JObject report = Report(body);
        Assert.Equal("NOSUCH", (string)report["compName"]);
        // Exactly one CPU entry is written, and its complete code is the hex digits of the failure
        // instead of "1".
        Assert.Equal("800706BA", (string)report["cpu_information"].Single()["complete_code"]);
        Assert.Null(report["windows_updates"]);
        Assert.Null(report["system_information"]);
        Assert.Null(report["drive_information"]);
        Assert.Null(report["scheduled_task_information"]);
        string logText = File.ReadAllText(log);
        Assert.Contains("Exception Error Code 800706BA", logText);
        Assert.Contains("WindowsSystemUpdates: UpdateSessionError Error from NOSUCH", logText);
        Assert.Contains("Disk Space Error from NOSUCH", logText);
        // log_entries carries the logged error lines, including the exception's message, into the
        // report itself.
        Assert.Contains("Disk Space Error from NOSUCH, The RPC server is unavailable", (string)report["log_entries"]);
    }

    [Theory]
    [InlineData("-PORT={0}", 1)]                           // no HOST
    [InlineData("-HOST=http://127.0.0.1 -PORT=0", 6)]
    [InlineData("-HOST=http://127.0.0.1", 6)]              // no PORT
    [InlineData("-HOST=http://127.0.0.1 -PORT={0} -TO=1", 1)]
    [InlineData("-HOST=http://127.0.0.1 -PORT={0} -COMPUTER=WKS-ACCT-07 -OUTPUT={1}", 4)]   // nothing listening
    public void ExitCodes(string args, int expected)
    {
        // The port is searched from 18200 and nothing is ever started on it. The "nothing
        // listening" case therefore cannot connect, exits 4, and still writes its -OUTPUT file.
        int port = MiveRexServer.FreePort(18200);
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // String.Format ignores arguments that no placeholder uses. One call therefore fills {0}
        // with the port and {1} with the output path wherever they appear.
        Assert.Equal(expected, Run(String.Format(args, port, output)));
        if (args.Contains("-OUTPUT"))
            Assert.Equal("WKS-ACCT-07", (string)Report(File.ReadAllText(output))["compName"]);
    }

    [Theory]
    [InlineData("CriticalCount", "critical_count")]
    [InlineData("OSArchitecture", "o_s_architecture")]
    [InlineData("Last Run", "last run")]
    [InlineData("", "")]
    public void ConvertPSNameToClassName(string name, string expected)
    {
        // The cases show how names are converted. Every capital after the first letter gets an
        // underscore before it and all letters are lowered, so "OSArchitecture" gives
        // "o_s_architecture". A blank is kept, and the empty name stays empty.
        Assert.Equal(expected, Call("ConvertPSNameToClassName", name));
    }

    [Theory]
    [InlineData("say \"hi\"", "say 'hi'")]
    [InlineData("C:\\Temp\r\nb", "C:\\Temp\r\nb")]
    [InlineData(null, "")]
    public void CleanUpString(string text, string expected)
    {
        // Double quotes become single quotes, backslashes and CRLF pass through unchanged, and
        // null comes back as an empty string.
        Assert.Equal(expected, Call("CleanUpString", text));
    }

    [Theory]
    [InlineData("20261201071502.500000+060", "2026-12-01T07:15:02.500")]
    [InlineData("20261201071502", null)]                   // no dot
    [InlineData("202612010715.500000+060", null)]          // too short
    [InlineData("20261301071502.000000+000", null)]        // month 13
    public void ParseCIM(string date, string expected)
    {
        // ParseCIM returns DateTime.MinValue for a rejected value, and the next line maps that to
        // null. In the first case the +060 offset is not applied: 07:15:02.500000 comes out as
        // 07:15:02.500.
        DateTime parsed = (DateTime)Call("ParseCIM", date);
        Assert.Equal(expected, parsed == DateTime.MinValue ? null : parsed.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
    }

    [Theory]
    [InlineData("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", "800706BA")]
    [InlineData("Invalid class ", "0")]
    public void CpuCompleteCodeFromError(string error, string expected)
    {
        object[] args = { "CPUInformation", "PC", error, "0" };
        // Error_Handler's fourth parameter is passed by reference, and reflection writes its new
        // value back into args. args[3] therefore holds the chosen complete code: the eight hex
        // digits after "0x", or "0" when the message has none.
        typeof(RunScripts).GetMethod("Error_Handler", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new RunScripts(), args);
        Assert.Equal(expected, args[3]);
    }
}
