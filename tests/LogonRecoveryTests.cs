using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class LogonRecoveryTests {
    const string Logon = "LogonRecovery/LogonRecovery.exe";
    const string Helper = "ProxyHelper/ProxyHelper.exe";
    readonly string home = Programs.NewHome();

    [Fact]
    public void SelfTestsPass() {
        foreach (string mode in new[] { "--self-test", "--self-test-sockets" }) {
            var result = Programs.Run(home, Logon, mode);
            Assert.Equal(0, result.Exit);
            Assert.Contains("\"ok\":true", result.Output);
        }
    }

    static int ClosedPort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    string Arm(int port, string id) {
        string expected = "http=127.0.0.1:" + port + ";https=127.0.0.1:" + port;
        Programs.Run(home, Helper, "enable", Programs.Base64(new { settings = new { Flags = 3, Server = expected, Bypass = "<local>" } }));
        var arm = Programs.Run(home, Logon, "--arm", Programs.Base64(new { channel = "vpn", backup = new { settings = new { Flags = 1 }, expected = expected, expectedBypass = "<local>", recoveryId = id } }));
        Assert.Equal("{\"armed\":true}", arm.Output.Trim());
        return expected;
    }

    [Fact]
    public void RecoverRestoresAnAbandonedProxyAndClearsItsRecord() {
        Arm(ClosedPort(), Guid.NewGuid().ToString("D"));
        Assert.Contains("\"vpnRecord\":true", Programs.Run(home, Logon, "--check").Output);
        var recover = Programs.Run(home, Logon, "--recover");
        Assert.Equal(0, recover.Exit);
        Assert.Contains("\"restored\":1", recover.Output);
        Assert.Contains("{\"channel\":\"vpn\",\"status\":\"restored\"}", recover.Output);
        Assert.Contains("\"Flags\":1,\"Server\":null", Programs.Run(home, Helper, "read").Output);
        Assert.Contains("\"vpnRecord\":false", Programs.Run(home, Logon, "--check").Output);
    }

    [Fact]
    public void RecoverPreservesAProxyThatStillListens() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try {
            string expected = Arm(((IPEndPoint)listener.LocalEndpoint).Port, Guid.NewGuid().ToString("D"));
            var recover = Programs.Run(home, Logon, "--recover");
            Assert.Contains("\"preserved\":1", recover.Output);
            Assert.Contains(expected, Programs.Run(home, Helper, "read").Output);
        } finally { listener.Stop(); }
    }

    [Fact]
    public void DisarmClearsOnlyTheRecordOfItsRecovery() {
        string id = Guid.NewGuid().ToString("D");
        Arm(ClosedPort(), id);
        Programs.Run(home, Logon, "--disarm", Programs.Base64(new { channel = "vpn", recoveryId = Guid.NewGuid().ToString("D") }));
        Assert.Contains("\"vpnRecord\":true", Programs.Run(home, Logon, "--check").Output);
        Assert.Equal("{\"disarmed\":true}", Programs.Run(home, Logon, "--disarm", Programs.Base64(new { channel = "vpn", recoveryId = id })).Output.Trim());
        Assert.Contains("\"vpnRecord\":false", Programs.Run(home, Logon, "--check").Output);
    }

    [Fact]
    public void ArmRefusesABackupWithoutARecoveryId() {
        var arm = Programs.Run(home, Logon, "--arm", Programs.Base64(new { channel = "vpn", backup = new { settings = new { Flags = 1 }, expected = "http=127.0.0.1:1;https=127.0.0.1:1" } }));
        Assert.Equal(1, arm.Exit);
        Assert.Contains("\"vpnRecord\":false", Programs.Run(home, Logon, "--check").Output);
    }

    [Fact]
    public void TaskSelfTestRegistersAndDeletesItsTask() {
        var result = Programs.Run(home, Logon, "--self-test-task");
        Assert.Equal(0, result.Exit);
        Assert.Equal("{\"ok\":true,\"registered\":true,\"deleted\":true,\"remained\":false}", result.Output.Trim());
        Assert.Empty(Directory.GetFiles(Path.Combine(home, ".winstub", "tasks")));
    }

    [Fact]
    public void InstallRegistersTheSignInTaskAndUninstallRemovesIt() {
        string tasks = Path.Combine(home, ".winstub", "tasks");
        Assert.Equal("{\"ok\":true,\"mechanism\":\"task\"}", Programs.Run(home, Logon, "--install").Output.Trim());
        string task = File.ReadAllText(Assert.Single(Directory.GetFiles(tasks)));
        string copy = Assert.Single(Directory.GetFiles(Path.Combine(home, ".config", "paranoia-guard", "recovery"), "dorretix-logon-*.exe"));
        Assert.Contains("{\"Path\":\"" + copy + "\",\"Arguments\":\"--logon\"", task);
        Assert.Equal(0, Programs.Run(home, Logon, "--uninstall").Exit);
        Assert.Empty(Directory.GetFiles(tasks));
    }

    [Fact]
    public void InstallFallsBackToTheRunKeyWhenTheSchedulerFailsAndUninstallRemovesIt() {
        Directory.CreateDirectory(Path.Combine(home, ".winstub"));
        File.WriteAllText(Path.Combine(home, ".winstub", "tasks"), "");
        string run = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        Assert.Equal("{\"ok\":true,\"mechanism\":\"run\"}", Programs.Run(home, Logon, "--install").Output.Trim());
        Assert.Contains("--logon", File.ReadAllText(run));
        Assert.Single(Directory.GetFiles(Path.Combine(home, ".config", "paranoia-guard", "recovery"), "dorretix-logon-*.exe"));
        Assert.Equal(0, Programs.Run(home, Logon, "--uninstall").Exit);
        Assert.DoesNotContain("--logon", File.Exists(run) ? File.ReadAllText(run) : "");
    }
}
