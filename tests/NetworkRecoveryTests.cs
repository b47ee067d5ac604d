using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

public class NetworkRecoveryTests {
    const string App = "NetworkRecovery/dorretix-network-recovery.exe";
    const string Host = "host/Paranoia Guard";
    const string Helper = "ProxyHelper/ProxyHelper.exe";
    readonly string home = Programs.NewHome();

    int DeadProxy() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Programs.Run(home, Helper, "enable", Programs.Base64(new { settings = new { Flags = 3, Server = "127.0.0.1:" + port, Bypass = "<local>" } }));
        return port;
    }

    [Fact]
    public void SelfTestPasses() {
        string file = Path.Combine(home, "self-test.json");
        Assert.Equal(0, Programs.Run(home, App, "--self-test " + file).Exit);
        Assert.Contains("\"passed\":true", File.ReadAllText(file));
    }

    [Fact]
    public void CheckToReportsTheProxyAndWinHttpState() {
        int port = DeadProxy();
        string file = Path.Combine(home, "report.txt");
        Assert.Equal(0, Programs.Run(home, App, "--check-to " + file).Exit);
        string report = File.ReadAllText(file);
        Assert.Contains("Windows-прокси: включён (127.0.0.1:" + port + ")", report);
        Assert.Contains("WinHTTP: прямое подключение", report);
        Assert.Contains("Неработающий локальный прокси или PAC", report);
        Assert.DoesNotContain("Часть системных проверок недоступна", report);
    }

    [Fact]
    public void EmbeddedCheckThroughTheHostAnswersOneJsonLine() {
        var result = Programs.Run(home, Host, "", "{\"operation\":\"check\",\"host\":\"\"}");
        Assert.Equal(0, result.Exit);
        Assert.Single(result.Output.Trim().Split('\n'));
        Assert.Contains("\"success\":true", result.Output);
        Assert.Contains("\"analysis\":{\"checkedSites\":", result.Output);
    }

    /// <summary>Sets a WinHTTP proxy in the winhttp stand-in's file: access type, then each string as its length and UTF-16 text.</summary>
    void DeadWinHttpProxy(int port) {
        Directory.CreateDirectory(Path.Combine(home, ".winstub"));
        byte[] server = System.Text.Encoding.Unicode.GetBytes("127.0.0.1:" + port);
        using (var writer = new BinaryWriter(File.Create(Path.Combine(home, ".winstub", "winhttp")))) {
            writer.Write(3u); writer.Write((uint)server.Length / 2); writer.Write(server); writer.Write(uint.MaxValue);
        }
    }

    [Fact]
    public void EmbeddedRepairThroughTheHostTurnsOffDeadProxiesAndSavesCopies() {
        DeadWinHttpProxy(DeadProxy());
        Programs.FirewallRules(home, Programs.OwnRule + ":true");
        string check = Programs.Run(home, App, "--embedded", "{\"operation\":\"check\"}").Output;
        Assert.Contains("WinHTTP: прокси 127.0.0.1:", check);
        Assert.Contains("Включена блокировка DorreTix", check);
        var result = Programs.Run(home, Host, "", pid => "{\"operation\":\"repair\",\"host\":\"\",\"confirmed\":true,\"parentPid\":" + pid + "}");
        Assert.Equal(0, result.Exit);
        Assert.Contains("\"success\":true", result.Output);
        Assert.Contains("\"changed\":[\"proxy\",\"dns\",\"firewall\",\"winhttp\"]", result.Output);
        Assert.Contains("WinHTTP: прямое подключение", result.Output);
        Assert.DoesNotContain("Включена блокировка DorreTix", result.Output);
        Assert.EndsWith("\tfalse", File.ReadAllText(Path.Combine(home, ".winstub", "firewall")).Trim());
        Assert.Contains("\"Flags\":1,", Programs.Run(home, Helper, "read").Output);
        string backups = Path.Combine(home, ".local", "share", "DorreTix", "NetworkRecovery", "backups");
        Assert.Single(Directory.GetFiles(backups, "proxy-before.json", SearchOption.AllDirectories));
        Assert.Single(Directory.GetFiles(backups, "winhttp-before.json", SearchOption.AllDirectories));
    }

    [Fact]
    public void EmbeddedContextSelfTestAllowsOnlyTheHostAsParent() {
        string host = Path.Combine(Programs.Bin, Host);
        var result = Programs.Run(home, "/bin/sh", "-c 'exec \"" + host + "\" --embedded-context-self-test $$'");
        Assert.Equal(0, result.Exit);
        Assert.Equal("{\"allowed\":true,\"mutated\":false}", result.Output.Trim());
        Assert.Equal(1, Programs.Run(home, App, "--embedded-context-self-test " + Process.GetCurrentProcess().Id).Exit);
    }

    [Fact]
    public void EmbeddedRepairIsRefusedWithoutTheHostOrConfirmation() {
        DeadProxy();
        int self = Process.GetCurrentProcess().Id;
        foreach (string request in new[] { "{\"operation\":\"repair\",\"confirmed\":true,\"parentPid\":" + self + "}", "{\"operation\":\"repair\",\"parentPid\":" + self + "}" }) {
            var result = Programs.Run(home, App, "--embedded", request);
            Assert.Equal(1, result.Exit);
            Assert.Contains("\"success\":false", result.Output);
        }
        Assert.Contains("\"Flags\":3,", Programs.Run(home, Helper, "read").Output);
    }

    [Fact]
    public void EmbeddedWinsockThroughTheHostRunsTheNetshStandIn() {
        var result = Programs.Run(home, Host, "", pid => "{\"operation\":\"winsock\",\"confirmed\":true,\"parentPid\":" + pid + "}");
        Assert.Equal(0, result.Exit);
        Assert.Contains("\"restartRequired\":true", result.Output);
        Assert.Contains("Successfully reset the Winsock Catalog.", result.Output);
        Assert.True(File.Exists(Path.Combine(home, ".winstub", "winsock-reset")));
    }

    static void Shell(string directory, string command) {
        var start = new ProcessStartInfo("sh", "-c \"" + command + "\"") { WorkingDirectory = directory, UseShellExecute = false };
        using (var process = Process.Start(start)) { process.WaitForExit(); Assert.Equal(0, process.ExitCode); }
    }

    [Fact]
    public void EmbeddedRepairThroughTheHostDisablesLeftoverAdaptersThroughNetsh() {
        Shell(home, "ip link add DorreTix1 type veth peer name DorreTix2 && ip link set dev DorreTix1 up && ip link set dev DorreTix2 up");
        try {
            var result = Programs.Run(home, Host, "", pid => "{\"operation\":\"repair\",\"host\":\"\",\"confirmed\":true,\"parentPid\":" + pid + "}");
            Assert.Single(result.Output.Trim().Split('\n'));
            Assert.Matches("Адаптер DorreTix отключён: DorreTix[12], DorreTix[12]\\.", result.Output);
            Assert.Matches("\"changed\":\\[[^]]*\"adapters\"", result.Output);
            Assert.DoesNotContain("Остался активный адаптер", result.Output);
            Shell(home, "! ip link show up | grep DorreTix");
        } finally { Shell(home, "ip link del DorreTix1"); }
    }

    [Fact]
    public void TestLocalAcceptsOnlyAVerifiedTlsHandshake() {
        Shell(home, "openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost 2>/dev/null" +
            " && openssl pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        var certificate = new X509Certificate2(Path.Combine(home, "cert.pfx"), "test");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(delegate {
            try {
                while (true) using (var client = listener.AcceptTcpClient()) using (var ssl = new SslStream(client.GetStream()))
                    try { ssl.AuthenticateAsServer(certificate); } catch (Exception) { }
            } catch (Exception) { }
        });
        try {
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), file = Path.Combine(home, "tls.json");
            Assert.Equal(1, Programs.Run(home, App, "--test-local " + port + " " + file).Exit);
            Assert.Contains("TLS FAIL certificate", File.ReadAllText(file));
            Shell(home, "HOME=" + home + " cert-sync --user cert.pem >/dev/null");
            Assert.Equal(0, Programs.Run(home, App, "--test-local " + port + " " + file).Exit);
            Assert.Contains("TLS OK", File.ReadAllText(file));
        } finally { listener.Stop(); }
    }

    [Fact]
    public void TestTcpLocalTellsAnOpenPortFromAClosedOne() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), file = Path.Combine(home, "tcp.json");
        Assert.Equal(0, Programs.Run(home, App, "--test-tcp-local " + port + " " + file).Exit);
        Assert.Contains("TCP OPEN", File.ReadAllText(file));
        listener.Stop();
        Assert.Equal(1, Programs.Run(home, App, "--test-tcp-local " + port + " " + file).Exit);
        Assert.Contains("TCP CLOSED", File.ReadAllText(file));
    }

    [Fact]
    public void UiPreviewWritesAPngOfTheWindow() {
        string file = Path.Combine(home, "preview.png");
        Assert.Equal(0, Programs.Run(home, App, "--ui-preview " + file, (string)null, "xvfb-run").Exit);
        byte[] png = File.ReadAllBytes(file);
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
        Assert.True(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(png, 16)) >= 980 && IPAddress.NetworkToHostOrder(BitConverter.ToInt32(png, 20)) >= 740);
    }

    [Fact]
    public void WindowPassesItsUiTestUnderXvfb() {
        string file = Path.Combine(home, "ui.json");
        Assert.Equal(0, Programs.Run(home, App, "--ui-test " + file, (string)null, "xvfb-run").Exit);
        Assert.Contains("\"passed\":true", File.ReadAllText(file));
    }
}
