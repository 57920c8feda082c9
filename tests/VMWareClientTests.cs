/*
 * xUnit tests that drive VMWareHost against a stub vSphere inventory read from the JSON file named
 * by the VIM_INVENTORY environment variable. Each test walks the client through Connect, Login,
 * the Query calls and, where used, Logout and Disconnect, passing a log string by reference. The
 * tests check the parsed host, sensor, datastore and virtual machine values, the exceptions
 * raised, and ConnectionState after each step. The environment variable is process-wide state that
 * one test repoints at a modified copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using Newtonsoft.Json.Linq;
using VMWareClient;
using Xunit;

public class VMWareClientTests
{
    public VMWareClientTests()
    {
        // xUnit builds a new instance for every test, so this resets the inventory path each time,
        // including after the test that repoints it at a temporary file.
        Environment.SetEnvironmentVariable("VIM_INVENTORY", Path.Combine(Repo.Root, "stubs", "Vim25Api", "sample-inventory.json"));
    }


    [Fact]
    public void ReadsHostStaticVariableAndVirtualMachineInformation()
    {
        string log = "";
        VMWareHost srv = new VMWareHost("esx01.lab.local");
        srv.Connect();
        // The stub accepts this password for esx01; the wrong-password test shows the esx02
        // password is refused here.
        srv.Login("root", "Esx01Pass", ref log);
        Assert.Equal(ConnectionState.Authenticated, srv.ConnectionState);

        srv.QueryStaticHostInformation(ref log);
        srv.QueryVariableHostInformation(ref log);
        srv.QueryVirtualMachineInformation(ref log);

        Assert.Equal("VMware ESXi|6.7.0|13006603|esx01.lab.local", string.Join("|", srv.VMWareProductName, srv.VMWareVersion, srv.VMWareBuild, srv.HostName));
        Assert.Equal("2.8.1|Dell Inc.|PowerEdge R640", string.Join("|", srv.BiosVersion, srv.SystemVendor, srv.SystemModel));
        Assert.Equal(new DateTime(2019, 6, 12), srv.BiosRreleaseDate);
        Assert.Equal(new DateTime(2024, 3, 4, 6, 12, 40), srv.BootTimeUTC);
        Assert.Equal("Intel(R) Xeon(R) Gold 6130 CPU @ 2.10GHz", srv.CpuModel);
        // Nullable arrays let one assertion compare all six counts in order: MHz, cores, packages,
        // threads, installed MB, NICs.
        Assert.Equal(new int?[] {2095, 32, 2, 64, 131072, 4},
            new int?[] {srv.CpuMhz, srv.NumberOfCpuCores, srv.NumberOfCpuPackages, srv.CpuThreadCount, srv.MemoryInstalledMB, srv.NicCount});
        // Cast reads each health entry as its concrete status type before its name and status key
        // are joined.
        Assert.Equal(new[] {"CPU1 Green", "CPU2 Green"}, srv._listCPUStatusInfo.Cast<CPUHealthStatus>().Select(s => s.m_name + " " + s.m_status_key));
        Assert.Equal("DIMM A1 Yellow", srv._listMemoryStatusInfo.Cast<MemoryHealthStatus>().Select(s => s.m_name + " " + s.m_status_key).Single());
        Assert.Equal("PERC H730P Mini", srv._listStorageStatusInfo.Cast<StorageHealthStatus>().Single().m_name);
        // Readings, unit modifiers and base units are compared as stored, without applying the
        // modifier.
        Assert.Equal(new[] {"Fan1A 576000 -2 RPM", "Inlet Temp 2300 -2 Degrees C"},
            srv._listNumericSensorStatus.Cast<NumericSensorStatus>().Select(s => $"{s.m_name} {s.m_curr_reading} {s.m_unit_modifier} {s.m_base_units}"));

        // 23458 MHz of 32 x 2095 MHz is 34.99 %, 80213 MB of 131072 MB is 61.2 %
        Assert.Equal(new int?[] {23458, 80213, 1893420, 35, 61},
            new[] {srv.CpuUsage, srv.MemoryUsageMB, srv.UpTime, srv.CpuUsagePercentage, srv.MemoryUsagePercentage});
        Assert.Equal("poweredOn", srv.PowerState);
        // The expected strings also fix the datastore order.
        Assert.Equal(new[] {"datastore1 212360708096/479885722419", "ssd-vms 734003200000/1999575711744", "nfs-iso 3848290697216/4398046511104"},
            srv._listDatastores.Select(d => $"{d.m_name} {d.m_freeSpace}/{d.m_capacity}"));
        Assert.All(srv._listDatastores, d => Assert.Equal("esx01.lab.local", d.m_host));
        Assert.Equal(5, srv.VirtualMachineCount);
        Assert.Equal(2, srv.RunningVirtualMachineCount);

        // Teardown reverses setup: the session ends before the connection closes.
        srv.Logout();
        srv.Disconnect();
    }

    // a host with no virtual machines answers null and counts none; a host gone after the login fails with its web error
    [Fact]
    public void NoVirtualMachinesCountNoneAndAHostGoneFailsWithItsWebError()
    {
        // The sample inventory is copied to a temporary file so that editing it leaves the shared
        // stub unchanged.
        string log = "", inventory = Path.GetTempFileName();
        JObject hosts = JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("VIM_INVENTORY")));
        hosts["esx02.lab.local"]["vms"] = new JArray();
        File.WriteAllText(inventory, hosts.ToString());
        // The change lasts only for this test, because the constructor resets the variable.
        Environment.SetEnvironmentVariable("VIM_INVENTORY", inventory);
        VMWareHost srv = new VMWareHost("esx02.lab.local");
        srv.Connect();
        srv.Login("root", "Esx02Pass", ref log);
        srv.QueryVariableHostInformation(ref log);
        srv.QueryVirtualMachineInformation(ref log);
        // Counts are zero, not null, when the host lists no virtual machines.
        Assert.Equal(new int?[] {0, 0}, new[] {srv.VirtualMachineCount, srv.RunningVirtualMachineCount});

        // An empty object removes every host, so the authenticated session must still reach the
        // stub, and each query fails there.
        File.WriteAllText(inventory, "{}");
        Assert.Throws<WebException>(() => srv.QueryStaticHostInformation(ref log));
        Assert.Throws<WebException>(() => srv.QueryVariableHostInformation(ref log));
        Assert.Throws<WebException>(() => srv.QueryVirtualMachineInformation(ref log));
    }

    [Fact]
    public void WrongPasswordEndsInAuthenticationException()
    {
        string log = "";
        VMWareHost srv = new VMWareHost("esx01.lab.local");
        srv.Connect();
        // If Login does not throw, error stays null and the message assertion below fails.
        AuthenticationException error = null;
        try
        {
            srv.Login("root", "Esx02Pass", ref log);
        }
        catch (AuthenticationException e)
        {
            error = e;
        }
        // The exception carries fixed text, while the stub's detailed reason is written only to
        // the log.
        Assert.Equal("Username or password incorrect.", error?.Message);
        Assert.Contains("Login exception: Cannot complete login due to an incorrect user name or password.", log);
        // A failed login leaves the host Connected rather than dropping the connection.
        Assert.Equal(ConnectionState.Connected, srv.ConnectionState);
    }

    /// <summary>
    /// The cases cover never logging in, for both query kinds, and logging out before a query.
    /// </summary>
    [Theory]
    [InlineData("static", false)]
    [InlineData("vm", false)]
    [InlineData("static", true)]
    public void QueriesAreRefusedUnlessLoggedIn(string query, bool loginThenLogout)
    {
        string log = "";
        VMWareHost srv = new VMWareHost("esx02.lab.local");
        srv.Connect();
        if (loginThenLogout)
        {
            srv.Login("root", "Esx02Pass", ref log);
            srv.Logout();
        }
        InvalidOperationException error = Assert.Throws<InvalidOperationException>(() =>
        {
            string queryLog = "";
            if (query == "static")
                srv.QueryStaticHostInformation(ref queryLog);
            else
                srv.QueryVirtualMachineInformation(ref queryLog);
        });
        Assert.Equal("Information can only be queried when ConnectionState is authenticated", error.Message);
        // A refused query does not change the state, and Logout returns the host to Connected.
        Assert.Equal(ConnectionState.Connected, srv.ConnectionState);
    }
}
