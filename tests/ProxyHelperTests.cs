using System.Net;
using System.Net.Sockets;
using Xunit;

public class ProxyHelperTests {
    const string Helper = "ProxyHelper/ProxyHelper.exe";
    const string Expected = "http=127.0.0.1:25349;https=127.0.0.1:25349";
    readonly string home = Programs.NewHome();

    [Fact]
    public void SelfTestsPass() {
        foreach (string mode in new[] { "--self-test", "--self-test-guardian" }) {
            var result = Programs.Run(home, Helper, mode);
            Assert.Equal(0, result.Exit);
            Assert.Contains("\"passed\":true", result.Output);
        }
    }

    [Fact]
    public void EnableThenRestoreRoundTripsThroughTheWininetStandIn() {
        Assert.Contains("\"Flags\":1,\"Server\":null", Programs.Run(home, Helper, "read").Output);
        var enable = Programs.Run(home, Helper, "enable", Programs.Base64(new { settings = new { Flags = 3, Server = Expected, Bypass = "<local>" } }));
        Assert.Equal("{\"restored\":true}", enable.Output.Trim());
        Assert.Contains("\"Flags\":3,\"Server\":\"" + Expected + "\",\"Bypass\":\"\\u003clocal\\u003e\"", Programs.Run(home, Helper, "read").Output);
        var restore = Programs.Run(home, Helper, "restore", Programs.Base64(new { settings = new { Flags = 1 }, expected = Expected }));
        Assert.Equal("{\"restored\":true}", restore.Output.Trim());
        Assert.Contains("\"Flags\":1,\"Server\":null", Programs.Run(home, Helper, "read").Output);
    }

    [Fact]
    public void RestoreLeavesAProxyItDoesNotOwn() {
        Programs.Run(home, Helper, "enable", Programs.Base64(new { settings = new { Flags = 3, Server = "proxy.example:8080" } }));
        var restore = Programs.Run(home, Helper, "restore", Programs.Base64(new { settings = new { Flags = 1 }, expected = Expected }));
        Assert.Contains("\"externalChange\":true", restore.Output);
        Assert.Contains("proxy.example:8080", Programs.Run(home, Helper, "read").Output);
    }

    [Fact]
    public void ReadTcpListsALoopbackConnection() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try {
            using (var client = new TcpClient()) {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (listener.AcceptTcpClient()) {
                    int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                    var result = Programs.Run(home, Helper, "read-tcp");
                    Assert.Equal(0, result.Exit);
                    Assert.Contains("\"pid\":" + System.Diagnostics.Process.GetCurrentProcess().Id, result.Output);
                    Assert.Contains("\"port\":" + port + ",", result.Output);
                }
            }
        } finally { listener.Stop(); }
    }

    [Fact]
    public void FlushDnsAndRefreshNetworkAnswer() {
        Assert.Equal("{\"flushed\":true}", Programs.Run(home, Helper, "flush-dns").Output.Trim());
        Assert.Equal("{\"adaptersFlushed\":true,\"notified\":true}", Programs.Run(home, Helper, "refresh-network").Output.Trim());
    }

    [Fact]
    public void GuardRestoresTheSavedSettingsOnceItsParentEnds() {
        // The proxy's listener stays up, so only the parent's end can start the restore.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string expected = "http=127.0.0.1:" + port + ";https=127.0.0.1:" + port, nonce = System.Guid.NewGuid().ToString("N");
        Programs.Run(home, Helper, "enable", Programs.Base64(new { settings = new { Flags = 3, Server = expected, Bypass = "<local>" } }));
        try {
            // Named by its path: just after the start, the child may not have run it yet.
            using (var parent = System.Diagnostics.Process.Start("/usr/bin/sleep", "2")) {
                string request = Programs.Base64(new { settings = new { Flags = 1 }, expected = expected, expectedBypass = "<local>",
                    parentExecutable = "/usr/bin/sleep", nonce = nonce, parentPid = parent.Id });
                var guard = Programs.Run(home, Helper, "guard", pid => request, null, false);
                Assert.Equal(0, guard.Exit);
                Assert.Equal("PG_GUARD_READY:" + nonce + "\nPG_GUARD_RESTORED", guard.Output.Trim());
            }
        } finally { listener.Stop(); }
        Assert.Contains("\"Flags\":1,\"Server\":null", Programs.Run(home, Helper, "read").Output);
    }

    [Fact]
    public void FirewallStatusCountsOnlyTheOwnBlockRules() {
        Programs.FirewallRules(home, Programs.OwnRule + ":true", Programs.OwnRule + ":false", "Other:true");
        var result = Programs.Run(home, Helper, "firewall-status");
        Assert.Equal(0, result.Exit);
        Assert.Equal("{\"blocking\":true,\"profiles\":2,\"connected\":1}", result.Output.Trim());
        // With every own rule disabled nothing blocks.
        Programs.FirewallRules(home, Programs.OwnRule + ":false");
        Assert.Equal("{\"blocking\":false,\"profiles\":1,\"connected\":0}", Programs.Run(home, Helper, "firewall-status").Output.Trim());
    }

    [Fact]
    public void AMalformedRequestFails() {
        var result = Programs.Run(home, Helper, "enable", "not base64");
        Assert.Equal(1, result.Exit);
        Assert.Contains("PG_PROXY_OPERATION_FAILED", result.Error);
    }
}
