using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class ProxyOwnership {
    /// <summary>
    /// Waits up to 5 seconds for a mutex shared by every process of the same Windows user in the
    /// session, and throws TimeoutException if it is still held. An abandoned mutex counts as
    /// acquired. On any failure the handle is disposed before rethrowing. Disposing the returned
    /// lease releases it, which must happen on the acquiring thread.
    /// </summary>
    public static IDisposable Acquire() {
        string owner = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
        Mutex mutex = new Mutex(false, "Local\\ParanoiaGuardProxySettings-" + owner);
        bool acquired = false;
        try {
            try { acquired = mutex.WaitOne(5000); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new TimeoutException("Proxy settings are busy.");
            return new Lease(mutex);
        } catch {
            mutex.Dispose();
            throw;
        }
    }
    public static int ExpectedPort(string expected) {
        if (expected == null) return 0;
        Match match = Regex.Match(expected, "^http=127\\.0\\.0\\.1:(\\d{1,5});https=127\\.0\\.0\\.1:\\1$");
        int port;
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out port) ||
            port <= 0 || port > 65535) return 0;
        return port;
    }
    public static bool OwnsServer(string server, string expected) {
        int port = ExpectedPort(expected);
        if (port == 0 || server == null || server.Length > 8192) return false;
        string value = server.Trim().TrimEnd(';');
        string[] parts = value.Split(';');
        bool hasHttp = false, hasHttps = false;
        foreach (string raw in parts) {
            Match match = Regex.Match(raw.Trim(),
                "^(?:(http|https)\\s*=\\s*)?127\\.0\\.0\\.1:(\\d{1,5})$",
                RegexOptions.IgnoreCase);
            int entryPort;
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out entryPort) ||
                entryPort != port) return false;
            string scheme = match.Groups[1].Value.ToLowerInvariant();
            if (scheme == "") return parts.Length == 1;
            if (scheme == "http") { if (hasHttp) return false; hasHttp = true; }
            else { if (hasHttps) return false; hasHttps = true; }
        }
        return parts.Length == 2 && hasHttp && hasHttps;
    }
    private sealed class Lease : IDisposable {
        private Mutex mutex;
        public Lease(Mutex value) { mutex = value; }
        /// <summary>
        /// Idempotent: the field is cleared before releasing, so a second Dispose does nothing. The
        /// mutex is disposed even if ReleaseMutex throws.
        /// </summary>
        public void Dispose() {
            Mutex value = mutex;
            if (value == null) return;
            mutex = null;
            try { value.ReleaseMutex(); }
            finally { value.Dispose(); }
        }
    }
}
internal static class ProxyGuardian {
    /// <summary>
    /// Caps request size and nesting for the untrusted line read from standard input.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer {
        MaxJsonLength = 60000, RecursionLimit = 12
    };
    /// <summary>
    /// 0/1 flags set by the control reader thread and read by the polling loop through Interlocked.
    /// The reader also sets pipeClosed after a disarm, so the loop must check disarmed first.
    /// </summary>
    private static int disarmed, pipeClosed;
    internal class Request {
        /// <summary>
        /// Proxy settings saved before the loopback proxy was installed, which are the values to
        /// restore.
        /// </summary>
        public ParanoiaProxy.Snapshot settings;
        public string expected;
        public string expectedBypass;
        /// <summary>
        /// Full path that the parent process's main module must match, checked together with
        /// parentPid.
        /// </summary>
        public string parentExecutable;
        public string nonce;
        public int parentPid;
    }

    /// <summary>
    /// Flags above 15 would use bits outside the four this code handles. Each text may be null, but
    /// not longer than 8192 characters and not containing NUL.
    /// </summary>
    private static bool Valid(ParanoiaProxy.Snapshot s) {
        return s != null && s.Flags <= 15 && ValidText(s.Server) &&
            ValidText(s.Bypass) && ValidText(s.AutoConfig);
    }
    private static bool ValidText(string s) {
        return s == null || (s.Length <= 8192 && s.IndexOf('\0') < 0);
    }
    /// <summary>
    /// Ordinal field comparison, so null and "" count as different values.
    /// </summary>
    private static bool Same(ParanoiaProxy.Snapshot a, ParanoiaProxy.Snapshot b) {
        return a.Flags == b.Flags && a.Server == b.Server &&
            a.Bypass == b.Bypass && a.AutoConfig == b.AutoConfig;
    }
    /// <summary>
    /// Flag bit 2 must be set and the server must match the expected loopback entry. A matching
    /// string with the proxy bit cleared is not owned.
    /// </summary>
    private static bool Owned(ParanoiaProxy.Snapshot s, Request request) {
        return (s.Flags & 2) != 0 &&
            ProxyOwnership.OwnsServer(s.Server, request.expected);
    }
    private static int SavedLoopbackPort(string server) {
        if (server == null || server.Length > 8192) return 0;
        Match match = Regex.Match(server.Trim(),
            "^(?:(?:http|https)\\s*=\\s*)?127\\.0\\.0\\.1:(\\d{1,5})",
            RegexOptions.IgnoreCase);
        int port;
        if (!match.Success || !int.TryParse(match.Groups[1].Value,
            NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ||
            port < 1 || port > 65535) return 0;
        if (!ProxyOwnership.OwnsServer(server,
            "http=127.0.0.1:" + port + ";https=127.0.0.1:" + port)) return 0;
        return port;
    }
    /// <summary>
    /// Parent exit or a closed control pipe restores at once. Otherwise only consecutive refused
    /// probes while owned count. An unknown probe result (null) or a non-owned state resets the
    /// count, and the third refusal in a row returns true.
    /// </summary>
    private static bool NeedsRestore(bool parentEnded, bool controlClosed,
        bool owned, bool? listener, ref int failures) {
        if (parentEnded || controlClosed) return true;
        if (owned && listener == false) failures++;
        else failures = 0;
        return failures >= 3;
    }
    /// <summary>
    /// Reads one character at a time so the reader never buffers past the line. A trailing '\r' is
    /// dropped. More than limit characters throws InvalidDataException. End of input with nothing
    /// read gives null, and an unterminated final line is returned as is.
    /// </summary>
    private static string ReadLine(int limit) {
        StringBuilder value = new StringBuilder();
        int next;
        while ((next = Console.In.Read()) >= 0) {
            if (next == '\n') return value.ToString().TrimEnd('\r');
            if (value.Length >= limit) throw new InvalidDataException();
            value.Append((char)next);
        }
        return value.Length == 0 ? null : value.ToString();
    }

    internal static bool? PortOpen(int port) { return PortOpen(port, 500); }
    /// <summary>
    /// Three-valued result: true when the connection succeeded, false only when it was refused, and
    /// null on timeout, other socket errors, any other exception or a timeout outside 1–10000 ms.
    /// </summary>
    internal static bool? PortOpen(int port, int timeoutMilliseconds) {
        if (timeoutMilliseconds < 1 || timeoutMilliseconds > 10000) return null;
        try {
            using (var client = new System.Net.Sockets.TcpClient(
                System.Net.Sockets.AddressFamily.InterNetwork)) {
                IAsyncResult result = client.BeginConnect(
                    System.Net.IPAddress.Loopback, port, null, null);
                using (result.AsyncWaitHandle) {
                    if (!result.AsyncWaitHandle.WaitOne(timeoutMilliseconds)) return null;
                    client.EndConnect(result);
                    return true;
                }
            }
        } catch (System.Net.Sockets.SocketException ex) {
            return ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused
                ? false : (bool?)null;
        } catch { return null; }
    }

    /// <summary>
    /// Computes what to write, starting from a copy of the saved settings and adjusting for changes
    /// made since then.
    /// </summary>
    private static ParanoiaProxy.Snapshot Target(ParanoiaProxy.Snapshot current,
        Request request, Func<int, bool?> probe) {
        ParanoiaProxy.Snapshot desired = request.settings;
        var restored = new ParanoiaProxy.Snapshot {
            Flags = desired.Flags, Server = desired.Server,
            Bypass = desired.Bypass, AutoConfig = desired.AutoConfig
        };
        // If auto-detect (bit 4) or an auto-config URL is now set, those current values are kept.
        // Only the manual proxy is switched off in favour of direct (bit 1).
        if ((current.Flags & 4) != 0 || !String.IsNullOrEmpty(current.AutoConfig)) {
            return new ParanoiaProxy.Snapshot {
                Flags = (current.Flags & ~2u) | 1,
                Server = null, Bypass = current.Bypass,
                AutoConfig = current.AutoConfig
            };
        }
        if ((restored.Flags & 2) != 0) {
            int savedPort = SavedLoopbackPort(restored.Server);
            // A saved server that is this guardian's own loopback entry would point back at the
            // dead listener, so it is cleared to direct.
            if (ProxyOwnership.OwnsServer(restored.Server, request.expected)) {
                restored.Flags = (restored.Flags & ~2u) | 1;
                restored.Server = null;
            } else if (savedPort != 0 && (restored.Flags & 4) == 0 &&
                probe(savedPort) == false) {
                restored.Flags = (restored.Flags & ~2u) | 1;
            }
        }
        // Bit 8, if set in the current settings, is carried over, and a bypass list changed from
        // the expected value (default "<local>") is kept rather than overwritten.
        if ((current.Flags & 8) != 0) restored.Flags |= 8;
        if (!String.Equals(current.Bypass, request.expectedBypass ?? "<local>",
            StringComparison.OrdinalIgnoreCase)) restored.Bypass = current.Bypass;
        return restored;
    }

    internal static bool Restore(Request request, Func<ParanoiaProxy.Snapshot> read,
        Action<ParanoiaProxy.Snapshot> write, Func<int, bool?> probe) {
        // Lock timeouts from Acquire propagate to the caller. The lease is released however
        // RestoreLocked ends.
        using (ProxyOwnership.Acquire()) return RestoreLocked(request, read, write, probe);
    }

    private static bool RestoreLocked(Request request,
        Func<ParanoiaProxy.Snapshot> read, Action<ParanoiaProxy.Snapshot> write,
        Func<int, bool?> probe) {
        ParanoiaProxy.Snapshot current = read();
        if (!Valid(current) || !Owned(current, request)) return false;
        // Target may probe the network, so the settings are read again and any change in the
        // meantime aborts without writing.
        ParanoiaProxy.Snapshot target = Target(current, request, probe);
        if (!Same(current, read())) return false;
        // The read-back is checked against this copy of the target's values.
        ParanoiaProxy.Snapshot written = new ParanoiaProxy.Snapshot {
            Flags = target.Flags, Server = target.Server, Bypass = target.Bypass, AutoConfig = target.AutoConfig };
        write(target);
        ParanoiaProxy.Snapshot actual = read();
        // Success needs a read-back of exactly what was written, so a write that had no effect or
        // was overwritten at once is not reported as restored.
        return Valid(actual) && !Owned(actual, request) && Same(actual, written);
    }

    /// <summary>
    /// Returns 2 for missing or invalid requests and 0 otherwise. Malformed base64 or JSON, or a
    /// parent that cannot be inspected, surfaces as an exception.
    /// </summary>
    internal static int Run() {
        string encoded = ReadLine(80000);
        if (encoded == null) return 2;
        Request request = Json.Deserialize<Request>(Encoding.UTF8.GetString(
            Convert.FromBase64String(encoded)));
        int port = request == null ? 0 : ProxyOwnership.ExpectedPort(request.expected);
        if (port == 0 || !Valid(request.settings) || !ValidText(request.expectedBypass) ||
            request.parentPid < 1 || !Regex.IsMatch(request.nonce ?? "", "^[a-f0-9]{32}$") ||
            !Path.IsPathRooted(request.parentExecutable)) return 2;
        // The parent's start time is recorded so that a different process later reusing the same
        // pid counts as the parent ending.
        using (Process parent = Process.GetProcessById(request.parentPid)) {
            if (parent.HasExited || !String.Equals(parent.MainModule.FileName,
                request.parentExecutable, StringComparison.OrdinalIgnoreCase)) return 2;
            DateTime parentStarted = parent.StartTime.ToUniversalTime();
            // Control reader: "disarm" stops the guard, and any other line or end of input counts
            // as the pipe closing.
            new Thread(() => {
                try {
                    string line;
                    while ((line = ReadLine(32)) != null) {
                        if (line == "disarm") {
                            Interlocked.Exchange(ref disarmed, 1);
                            return;
                        } else throw new InvalidDataException();
                    }
                } catch { }
                finally { Interlocked.Exchange(ref pipeClosed, 1); }
            }) { IsBackground = true }.Start();
            // The nonce echo lets the parent match this ready line to its own request.
            Console.WriteLine("PG_GUARD_READY:" + request.nonce);
            Console.Out.Flush();
            int failures = 0;
            while (Interlocked.CompareExchange(ref disarmed, 0, 0) == 0) {
                bool parentEnded = false;
                try { parentEnded = parent.HasExited ||
                    parent.StartTime.ToUniversalTime() != parentStarted; }
                catch { parentEnded = true; }
                bool controlClosed = Interlocked.CompareExchange(
                    ref pipeClosed, 0, 0) != 0;
                // Disarm is checked again after the slow checks above, so a disarm that arrived
                // meanwhile wins over a restore.
                if (Interlocked.CompareExchange(ref disarmed, 0, 0) != 0) return 0;
                if ((parentEnded || controlClosed) &&
                    NeedsRestore(parentEnded, controlClosed, false, null, ref failures)) {
                    TryRestore(request);
                    return 0;
                }
                ParanoiaProxy.Snapshot current = ParanoiaProxy.Read();
                bool owned = Owned(current, request);
                // The listener is probed only while the proxy is still owned. Otherwise false is
                // passed with owned=false, which resets the failure count.
                bool? listener = owned ? PortOpen(port) : false;
                if (Interlocked.CompareExchange(ref disarmed, 0, 0) != 0) return 0;
                if (NeedsRestore(false, false, owned, listener, ref failures)) {
                    TryRestore(request);
                    return 0;
                }
                Thread.Sleep(1000);
            }
        }
        return 0;
    }
    /// <summary>
    /// Up to three attempts. Success flushes DNS and reports PG_GUARD_RESTORED. A refused restore
    /// ends silently once the settings are no longer owned. Exceptions such as lock timeouts wait
    /// 100 ms and retry. Running out of attempts reports PG_GUARD_RESTORE_FAILED.
    /// </summary>
    private static void TryRestore(Request request) {
        for (int i = 0; i < 3; i++) {
            try {
                if (Restore(request, ParanoiaProxy.Read,
                    s => ParanoiaProxy.Write(s.Flags, s.Server, s.Bypass, s.AutoConfig),
                    PortOpen)) {
                    ParanoiaProxy.FlushDns();
                    Console.WriteLine("PG_GUARD_RESTORED");
                    Console.Out.Flush();
                    return;
                }
                if (!Owned(ParanoiaProxy.Read(), request)) return;
            } catch { Thread.Sleep(100); }
        }
        Console.WriteLine("PG_GUARD_RESTORE_FAILED");
        Console.Out.Flush();
    }

    /// <summary>
    /// Checks the failure threshold and the restore rules through in-memory read and write
    /// delegates, so no proxy setting is changed, though the real mutex is still taken. When every
    /// check passes it prints a JSON summary with 23 checks.
    /// </summary>
    internal static void SelfTest() {
        var request = new Request { expected = "http=127.0.0.1:25349;https=127.0.0.1:25349",
            expectedBypass = "<local>",
            settings = new ParanoiaProxy.Snapshot { Flags = 1 } };
        int checks = 0, listenerFailures = 0;
        if (NeedsRestore(false, false, true, false, ref listenerFailures) ||
            NeedsRestore(false, false, true, false, ref listenerFailures) ||
            !NeedsRestore(false, false, true, false, ref listenerFailures)) throw new Exception("Listener threshold");
        checks++;
        NeedsRestore(false, false, true, null, ref listenerFailures);
        if (listenerFailures != 0) throw new Exception("Unknown listener");
        checks++;
        if (!NeedsRestore(true, false, false, null, ref listenerFailures) ||
            !NeedsRestore(false, true, false, null, ref listenerFailures))
            throw new Exception("Parent lifetime");
        checks++;
        for (int i = 0; i < 8; i++)
            if (NeedsRestore(false, false, false, false, ref listenerFailures))
                throw new Exception("Foreign proxy");
        checks++;
        var unchanged = new ParanoiaProxy.Snapshot { Flags = 3, Server = request.expected,
            Bypass = "<local>", AutoConfig = null };
        // Each variant starts from an owned current state and changes one condition. "race" makes
        // the second read differ, and the "saved-" variants vary the saved proxy and the probe
        // result.
        foreach (string variant in new[] { "own", "foreign", "pac", "edit", "race",
            "saved-own", "saved-open", "saved-closed", "saved-plain", "saved-unknown" }) {
            var current = new ParanoiaProxy.Snapshot { Flags = 3, Server = request.expected,
                Bypass = "<local>", AutoConfig = null };
            int writes = 0, reads = 0;
            request.settings = new ParanoiaProxy.Snapshot { Flags = 1 };
            if (variant == "foreign") current.Server = "127.0.0.1:9999";
            if (variant == "pac") { current.Flags = 7; current.AutoConfig = "https://company.example/proxy.pac"; }
            if (variant == "edit") current.Bypass = "<local>;user.example";
            if (variant.StartsWith("saved-")) {
                request.settings.Flags = 3;
                request.settings.Server = variant == "saved-own" ? request.expected
                    : "http=127.0.0.1:9999;https=127.0.0.1:9999";
            }
            if (variant == "saved-plain") request.settings.Server = "127.0.0.1:9999";
            Func<ParanoiaProxy.Snapshot> read = () => {
                reads++;
                return variant == "race" && reads == 2
                    ? new ParanoiaProxy.Snapshot { Flags = 1 } : current;
            };
            bool restored = Restore(request, read, s => { current = s; writes++; },
                delegate(int p) {
                    if (variant == "saved-open") return true;
                    if (variant == "saved-unknown") return null;
                    return false;
                });
            // Only a foreign server and a concurrent change must refuse without writing. Every
            // other variant must write exactly once.
            bool expectNo = variant == "foreign" || variant == "race";
            if (restored == expectNo || writes != (expectNo ? 0 : 1))
                throw new Exception("Guardian test: " + variant);
            checks++;
            if (!expectNo) {
                if (variant == "pac") {
                    if (current.AutoConfig == null || (current.Flags & 4) == 0) throw new Exception("PAC changed");
                }
                if (variant == "edit" && current.Bypass != "<local>;user.example") throw new Exception("Bypass changed");
                bool keepsProxy = variant == "saved-open" || variant == "saved-unknown";
                // The proxy bit must survive only when the saved port's probe reported open or
                // unknown.
                if (((current.Flags & 2) == 0) == keepsProxy) throw new Exception("Saved proxy lost");
                checks++;
            }
        }
        request.settings = new ParanoiaProxy.Snapshot { Flags = 1 };
        // A write that changes nothing leaves the proxy owned on read-back, so Restore must report
        // failure.
        if (Restore(request, () => unchanged,
            s => { },
            p => false)) throw new Exception("Unconfirmed write reported successful");
        checks++;
        Console.WriteLine("{\"passed\":true,\"systemSettingsChanged\":false,\"tests\":" + checks + "}");
    }
}
