using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

public sealed class TlsEvidence { public bool verified; public string failure; }

public sealed class SiteEvidence {
    public string host; public bool dnsOk; public string dnsError; public TlsEvidence ipv4; public TlsEvidence ipv6;
    public int httpStatus; public string httpFailure; public long elapsedMs;
}

public sealed class NetworkCollection { public SiteEvidence[] sites; public int requestedSites; public long elapsedMs; }

public static class NetworkCheck {
    /// <summary>
    /// Records the first bytes the server sends, so a plain HTTP or HTML answer to the TLS hello
    /// can be told apart from a broken handshake.
    /// </summary>
    sealed class FirstBytes : Stream {
        readonly Stream inner; public readonly MemoryStream Seen = new MemoryStream();
        public FirstBytes(Stream inner) { this.inner = inner; }
        public override int Read(byte[] buffer, int offset, int count) {
            int read = inner.Read(buffer, offset, count);
            if (Seen.Length < 16) Seen.Write(buffer, offset, Math.Min(read, 16));
            return read;
        }
        public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
        public override void Flush() { inner.Flush(); }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// A direct TLS handshake with certificate validation left on; "TLS OK" only when the chain,
    /// the name and the dates were verified, otherwise "TLS FAIL" with certificate, intercepted,
    /// timeout, refused or error.
    /// </summary>
    public static string Tls(string host, IPAddress address, int port, SslProtocols protocols) {
        try {
            using (var client = new TcpClient(address.AddressFamily)) {
                client.ReceiveTimeout = client.SendTimeout = 8000;
                if (!client.ConnectAsync(address, port).Wait(8000)) return "TLS FAIL timeout: нет соединения с " + address + ":" + port;
                var recorder = new FirstBytes(client.GetStream());
                SslPolicyErrors errors = SslPolicyErrors.None;
                using (var ssl = new SslStream(recorder, false, delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors policyErrors) { errors = policyErrors; return policyErrors == SslPolicyErrors.None; })) {
                    try {
                        ssl.AuthenticateAsClient(host, null, protocols, false);
                    } catch (Exception ex) {
                        string first = Encoding.ASCII.GetString(recorder.Seen.ToArray()).TrimStart();
                        if (first.StartsWith("HTTP/") || first.StartsWith("<")) return "TLS FAIL intercepted: получен незашифрованный ответ";
                        if (errors != SslPolicyErrors.None) return "TLS FAIL certificate: " + errors;
                        return "TLS FAIL error: " + ex.GetBaseException().Message;
                    }
                    return "TLS OK " + ssl.SslProtocol + ", сертификат подтверждён (" + address + ":" + port + ")";
                }
            }
        } catch (Exception ex) {
            var socket = ex.GetBaseException() as SocketException;
            if (socket != null && socket.SocketErrorCode == SocketError.ConnectionRefused) return "TLS FAIL refused: порт " + port + " закрыт";
            if (socket != null && socket.SocketErrorCode == SocketError.TimedOut) return "TLS FAIL timeout: " + socket.Message;
            return "TLS FAIL error: " + ex.GetBaseException().Message;
        }
    }

    static TlsEvidence Evidence(string result) {
        bool verified = result.StartsWith("TLS OK");
        return new TlsEvidence { verified = verified, failure = verified ? null : result.Substring(9).Split(':')[0] };
    }

    /// <summary>
    /// Windows prints netsh output in the console's OEM code page; UTF-8 output is taken as is.
    /// </summary>
    public static string DecodeCommand(byte[] bytes) {
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { }
        try { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(bytes); }
        catch (Exception) { return Encoding.Default.GetString(bytes); }
    }

    static SiteEvidence Site(string host) {
        var watch = Stopwatch.StartNew();
        var site = new SiteEvidence { host = host };
        try {
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            site.dnsOk = addresses.Length > 0;
            IPAddress v4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            IPAddress v6 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
            if (v4 != null) site.ipv4 = Evidence(Tls(host, v4, 443, SslProtocols.None));
            if (v6 != null) site.ipv6 = Evidence(Tls(host, v6, 443, SslProtocols.None));
        } catch (SocketException ex) { site.dnsError = ex.SocketErrorCode.ToString(); }
        // The Windows path: a request through the system proxy settings, as other applications make it.
        try {
            var request = (HttpWebRequest)WebRequest.Create("https://" + host + "/");
            request.Timeout = 10000; request.AllowAutoRedirect = false; request.Method = "HEAD";
            using (var response = (HttpWebResponse)request.GetResponse()) site.httpStatus = (int)response.StatusCode;
        } catch (WebException ex) {
            var response = ex.Response as HttpWebResponse;
            if (response != null) { site.httpStatus = (int)response.StatusCode; response.Close(); }
            else site.httpFailure = ex.Status.ToString();
        } catch (Exception ex) { site.httpFailure = ex.GetType().Name; }
        site.elapsedMs = watch.ElapsedMilliseconds;
        return site;
    }

    /// <summary>
    /// Checks the sites in parallel for at most 25 seconds; a site still running then is left out,
    /// so the analysis counts the run as incomplete.
    /// </summary>
    public static NetworkCollection Collect(string[] hosts) {
        var watch = Stopwatch.StartNew();
        Task<SiteEvidence>[] checks = hosts.Select(host => Task.Run(() => Site(host))).ToArray();
        try { Task.WaitAll(checks, 25000); } catch (AggregateException) { }
        return new NetworkCollection {
            sites = checks.Where(check => check.Status == TaskStatus.RanToCompletion).Select(check => check.Result).ToArray(),
            requestedSites = hosts.Length, elapsedMs = watch.ElapsedMilliseconds
        };
    }
}

public static class GameCheck {
    public static string Tcp(IPAddress address, int port) {
        var watch = Stopwatch.StartNew();
        try {
            using (var client = new TcpClient(address.AddressFamily)) {
                if (!client.ConnectAsync(address, port).Wait(5000)) return "TCP TIMEOUT " + address + ":" + port;
                return "TCP OPEN " + address + ":" + port + " (" + watch.ElapsedMilliseconds + " мс)";
            }
        } catch (Exception ex) {
            var socket = ex.GetBaseException() as SocketException;
            return (socket != null && socket.SocketErrorCode == SocketError.ConnectionRefused ? "TCP CLOSED " : "TCP ERROR ") + address + ":" + port + " " + ex.GetBaseException().Message;
        }
    }
}
