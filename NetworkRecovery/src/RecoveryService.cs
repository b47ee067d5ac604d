using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class Inspection {
    public string report;
    public NetworkDiagnosis analysis;
}

public sealed class RepairOutcome {
    public string report;
    public string backupDirectory;
    public string[] changed;
    public string[] failed;
}

public sealed class RepairExecution {
    public string report;
    public NetworkDiagnosis analysis;
    public RepairOutcome repair;
    public string verificationError;
}

public sealed class CommandResult { public int ExitCode; public string Output; public bool TimedOut; public bool Truncated; }

public sealed class ResetResult { public bool RestartRequired; public string Report; }

/// <summary>
/// Keeps two repairs from running at once; a second lock, taken on another thread or by another
/// process of this user, throws instead of waiting.
/// </summary>
public sealed class RepairLock : IDisposable {
    Mutex mutex;
    public RepairLock() {
        var value = new Mutex(false, "Local\\DorreTixNetworkRecoveryRepair");
        bool locked;
        try { locked = value.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
        if (!locked) { value.Dispose(); throw new InvalidOperationException("Другое восстановление уже выполняется."); }
        mutex = value;
    }
    public void Dispose() {
        Mutex value = mutex;
        if (value == null) return;
        mutex = null;
        try { value.ReleaseMutex(); } finally { value.Dispose(); }
    }
}

public static class RecoveryWorkflow {
    /// <summary>
    /// Runs the repair, then a fresh inspection; a failed inspection is reported in
    /// verificationError and never hides the repair result.
    /// </summary>
    public static RepairExecution RepairAndVerify(Func<RepairOutcome> repair, Func<Inspection> inspect) {
        var execution = new RepairExecution { repair = repair() };
        execution.report = execution.repair.report;
        try {
            Inspection inspection = inspect();
            execution.analysis = inspection.analysis;
            execution.report += "\r\n\r\nПовторная проверка:\r\n" + inspection.report;
        } catch (Exception ex) {
            execution.verificationError = ex.Message;
            execution.report += "\r\nНе удалось завершить повторную проверку: " + ex.Message;
        }
        return execution;
    }
}

public static class WinHttpRepair {
    public sealed class Snapshot { public uint AccessType; public string Server; public string Bypass; }

    [StructLayout(LayoutKind.Sequential)]
    struct ProxyInfo { public uint AccessType; public IntPtr Proxy; public IntPtr Bypass; }
    [DllImport("winhttp.dll", SetLastError = true)] static extern bool WinHttpGetDefaultProxyConfiguration(ref ProxyInfo info);
    [DllImport("winhttp.dll", SetLastError = true)] static extern bool WinHttpSetDefaultProxyConfiguration(ref ProxyInfo info);
    [DllImport("kernel32.dll")] static extern IntPtr GlobalFree(IntPtr pointer);

    public static Snapshot Read() {
        var info = new ProxyInfo();
        if (!WinHttpGetDefaultProxyConfiguration(ref info)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try {
            return new Snapshot { AccessType = info.AccessType, Server = Marshal.PtrToStringUni(info.Proxy), Bypass = Marshal.PtrToStringUni(info.Bypass) };
        } finally {
            // WinHTTP allocates both strings, and the caller releases them with GlobalFree.
            if (info.Proxy != IntPtr.Zero) GlobalFree(info.Proxy);
            if (info.Bypass != IntPtr.Zero) GlobalFree(info.Bypass);
        }
    }

    public static void Write(Snapshot value) {
        var info = new ProxyInfo { AccessType = value.AccessType, Proxy = Marshal.StringToHGlobalUni(value.Server), Bypass = Marshal.StringToHGlobalUni(value.Bypass) };
        try {
            if (!WinHttpSetDefaultProxyConfiguration(ref info)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        } finally {
            Marshal.FreeHGlobal(info.Proxy);
            Marshal.FreeHGlobal(info.Bypass);
        }
    }

    static bool Same(Snapshot a, Snapshot b) { return a.AccessType == b.AccessType && a.Server == b.Server && a.Bypass == b.Bypass; }

    /// <summary>
    /// Turns a named WinHTTP proxy (access type 3) into a direct connection (1) only when every
    /// entry is a local endpoint that is confirmed closed. Order: guard, read and probe, guard,
    /// save the copy, guard, reread and probe again, write, reread, save the result. A change seen
    /// on the reread, a port that opened, or a write that did not take effect throws.
    /// </summary>
    public static bool Repair(Func<Snapshot> read, Action<Snapshot> write, Func<IPEndPoint, bool> isClosed, Action guard, Action<Snapshot> save) {
        guard();
        Snapshot before = read();
        IPEndPoint[] endpoints = before.AccessType == 3 ? RecoveryService.LocalEndpoints(before.Server) : null;
        if (endpoints == null || !endpoints.All(isClosed)) return false;
        guard();
        save(before);
        guard();
        if (!Same(before, read())) throw new InvalidOperationException("Настройки WinHTTP изменились во время проверки. Изменение отменено.");
        if (!endpoints.All(isClosed)) throw new InvalidOperationException("Локальный прокси WinHTTP снова отвечает. Изменение отменено.");
        write(new Snapshot { AccessType = 1 });
        Snapshot after = read();
        if (after.AccessType != 1) throw new InvalidOperationException("Windows не применила прямое подключение WinHTTP.");
        save(after);
        return true;
    }
}

public static class RecoveryService {
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    static readonly string[] Sites = { "www.microsoft.com", "www.cloudflare.com", "www.google.com" };
    internal static readonly string[] CoreProcesses = { "dorretix-xray", "dorretix-tunnel", "dorretix-tun2proxy", "sing-box", "xray" };

    public static string BackupDirectory {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorreTix", "NetworkRecovery", "backups"); }
    }
    static string UndoFile { get { return Path.Combine(BackupDirectory, "proxy-undo.json"); } }

    public static bool ValidHost(string host) {
        return host != null && host.Length <= 253 &&
            Regex.IsMatch(host, @"^(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z][a-z0-9-]{0,61}[a-z0-9]$", RegexOptions.IgnoreCase);
    }

    public static bool IsAdministrator() {
        using (var identity = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Only a refused connection counts as closed; an accepted connection, a timeout or any other
    /// error leaves the endpoint open or unknown.
    /// </summary>
    public static bool IsClosed(IPEndPoint endpoint) {
        try {
            using (var client = new TcpClient(endpoint.AddressFamily)) {
                IAsyncResult pending = client.BeginConnect(endpoint.Address, endpoint.Port, null, null);
                try {
                    if (!pending.AsyncWaitHandle.WaitOne(1500)) return false;
                    client.EndConnect(pending);
                    return false;
                } finally { pending.AsyncWaitHandle.Close(); }
            }
        } catch (SocketException e) { return e.SocketErrorCode == SocketError.ConnectionRefused; }
    }

    /// <summary>
    /// The endpoints of a proxy list ("host:port" or "scheme=host:port;…") when every entry is on
    /// this computer, otherwise null.
    /// </summary>
    public static IPEndPoint[] LocalEndpoints(string server) {
        if (string.IsNullOrWhiteSpace(server)) return null;
        var endpoints = new List<IPEndPoint>();
        foreach (string part in server.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
            Match match = Regex.Match(part, @"^(?:\w+=)?(?:\w+://)?(127(?:\.\d{1,3}){3}|localhost|\[::1\]):(\d{1,5})/?$", RegexOptions.IgnoreCase);
            int port;
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out port) || port < 1 || port > 65535) return null;
            string host = match.Groups[1].Value;
            IPAddress address = host == "[::1]" ? IPAddress.IPv6Loopback : host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? IPAddress.Loopback : IPAddress.Parse(host);
            endpoints.Add(new IPEndPoint(address, port));
        }
        return endpoints.Count > 0 ? endpoints.ToArray() : null;
    }

    /// <summary>
    /// The settings that turn off a PAC served from a closed local port and a manual proxy whose
    /// local ports are all closed, or null when neither applies.
    /// </summary>
    public static ParanoiaProxy.Snapshot PlanProxy(ParanoiaProxy.Snapshot current, Func<IPEndPoint, bool> isClosed) {
        var plan = new ParanoiaProxy.Snapshot { Flags = current.Flags, Server = current.Server, Bypass = current.Bypass, AutoConfig = current.AutoConfig };
        IPEndPoint[] pac = LocalEndpoints(current.AutoConfig == null ? null : Regex.Replace(current.AutoConfig, @"^(\w+://[^/]+).*$", "$1"));
        if (((current.Flags & 4) != 0 || !string.IsNullOrEmpty(current.AutoConfig)) && pac != null && pac.All(isClosed)) {
            plan.Flags &= ~(uint)4;
            plan.AutoConfig = null;
        }
        IPEndPoint[] manual = LocalEndpoints(current.Server);
        if ((current.Flags & 2) != 0 && manual != null && manual.All(isClosed)) plan.Flags &= ~(uint)2;
        if (plan.Flags == current.Flags && plan.AutoConfig == current.AutoConfig) return null;
        plan.Flags |= 1;
        return plan;
    }

    public static bool OwnAdapter(string name) {
        return name != null && (name.StartsWith("DorreTix", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Paranoia Guard", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The guard of every change: refuses while a VPN core runs or once the embedded parent exited.
    /// </summary>
    public static void RequireClosedClients() {
        EmbeddedContext.Verify();
        foreach (string name in CoreProcesses) {
            Process[] list = Process.GetProcessesByName(name);
            foreach (Process process in list) process.Dispose();
            if (list.Length > 0) throw new InvalidOperationException("VPN активен — изменение отменено. Полностью закройте VPN-клиент (" + name + ") и повторите.");
        }
    }

    static string Describe(ParanoiaProxy.Snapshot proxy) {
        string text = (proxy.Flags & 2) != 0 ? "включён (" + proxy.Server + ")" : "выключен";
        if ((proxy.Flags & 4) != 0 || !string.IsNullOrEmpty(proxy.AutoConfig)) text += ", PAC " + proxy.AutoConfig;
        return text;
    }

    public static Inspection Inspect(string host) {
        string[] hosts = host == "" || Sites.Contains(host) ? Sites : Sites.Concat(new[] { host }).ToArray();
        NetworkCollection collection = NetworkCheck.Collect(hosts);
        NetworkEnvironment environment = NetworkAnalysis.EnvironmentState(hosts);
        NetworkDiagnosis analysis = NetworkAnalysis.Analyze(collection, environment);
        var report = new StringBuilder();
        report.Append(analysis.title).Append("\r\n").Append(analysis.checkedAt).Append("\r\n\r\n");
        try { report.Append("Windows-прокси: ").Append(Describe(ParanoiaProxy.Read())).Append("\r\n"); }
        catch (Exception ex) { report.Append("Windows-прокси: недоступно (").Append(ex.Message).Append(")\r\n"); }
        try {
            WinHttpRepair.Snapshot winhttp = WinHttpRepair.Read();
            report.Append("WinHTTP: ").Append(winhttp.AccessType == 3 ? "прокси " + winhttp.Server : "прямое подключение").Append("\r\n");
        } catch (Exception ex) { report.Append("WinHTTP: недоступно (").Append(ex.Message).Append(")\r\n"); }
        report.Append("VPN-ядро: ").Append(environment.vpnCoreRunning ? "работает" : "не найдено").Append("\r\n");
        report.Append("Сайты: ").Append(analysis.reachableSites).Append(" из ").Append(analysis.requestedSites).Append(" подтвердили доступ\r\n");
        foreach (NetworkSiteSummary site in analysis.sites)
            report.Append("  ").Append(site.host).Append(": DNS ").Append(site.dns).Append(", IPv4 ").Append(site.ipv4).Append(", IPv6 ").Append(site.ipv6)
                .Append(", Windows ").Append(site.windows).Append(" (").Append(site.elapsedMs).Append(" мс)\r\n");
        foreach (NetworkFinding finding in analysis.findings)
            report.Append("\r\n[").Append(finding.level).Append("] ").Append(finding.title).Append("\r\n").Append(finding.detail).Append("\r\n").Append(finding.action).Append("\r\n");
        report.Append("\r\n").Append(analysis.advice);
        return new Inspection { report = report.ToString(), analysis = analysis };
    }

    public static string Check(string host) { return Inspect((host ?? "").Trim().ToLowerInvariant()).report; }

    public static string Repair(RepairOptions options) { return RepairDetailed(options).report; }

    /// <summary>
    /// Runs each selected item on its own, so one failure is reported and the others still run;
    /// every item saves a copy into a new backup folder before it changes anything.
    /// </summary>
    public static RepairOutcome RepairDetailed(RepairOptions options) {
        using (new RepairLock()) {
            RequireClosedClients();
            string directory = Path.Combine(BackupDirectory, "repair-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Action<string, string> save = delegate (string file, string text) {
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, file), text, new UTF8Encoding(true));
            };
            var report = new StringBuilder("Восстановление выбранных пунктов:\r\n");
            var changed = new List<string>(); var failed = new List<string>();
            var items = new List<KeyValuePair<string, Func<string>>>();
            if (options.Proxy) items.Add(new KeyValuePair<string, Func<string>>("proxy", () => RepairProxy(save)));
            if (options.Dns) items.Add(new KeyValuePair<string, Func<string>>("dns", () => {
                if (!ParanoiaProxy.FlushDns()) throw new InvalidOperationException("Windows не очистила DNS-кеш.");
                return "DNS-кеш очищен.";
            }));
            if (options.Firewall) items.Add(new KeyValuePair<string, Func<string>>("firewall", () => RepairFirewall(save)));
            if (options.Adapters) items.Add(new KeyValuePair<string, Func<string>>("adapters", () => RepairAdapters(save)));
            if (options.WinHttp) items.Add(new KeyValuePair<string, Func<string>>("winhttp", () => {
                int copies = 0;
                return WinHttpRepair.Repair(WinHttpRepair.Read, WinHttpRepair.Write, IsClosed, RequireClosedClients,
                    s => save(++copies == 1 ? "winhttp-before.json" : "winhttp-after.json", Json.Serialize(s)))
                    ? "WinHTTP: неработающий локальный прокси отключён, копия сохранена." : "WinHTTP: изменений не требуется.";
            }));
            foreach (var item in items) {
                try {
                    string line = item.Value();
                    if (!line.Contains("не требуется") && !line.Contains("не найден")) changed.Add(item.Key);
                    report.Append("• ").Append(line).Append("\r\n");
                } catch (Exception ex) {
                    failed.Add(item.Key);
                    report.Append("• ").Append(item.Key).Append(": ошибка — ").Append(ex.Message).Append("\r\n");
                }
            }
            if (Directory.Exists(directory)) report.Append("Копии сохранены: ").Append(directory).Append("\r\n");
            return new RepairOutcome { report = report.ToString(), backupDirectory = Directory.Exists(directory) ? directory : null, changed = changed.ToArray(), failed = failed.ToArray() };
        }
    }

    static string RepairProxy(Action<string, string> save) {
        using (ProxyOwnership.Acquire()) {
            ParanoiaProxy.Snapshot before = ParanoiaProxy.Read();
            ParanoiaProxy.Snapshot plan = PlanProxy(before, IsClosed);
            if (plan == null) return "Прокси Windows: изменений не требуется (" + Describe(before) + ").";
            string copy = Json.Serialize(new { before = before, after = plan });
            save("proxy-before.json", copy);
            Directory.CreateDirectory(BackupDirectory);
            File.WriteAllText(UndoFile, copy);
            RequireClosedClients();
            if (!ProxyGuardian.Same(before, ParanoiaProxy.Read())) throw new InvalidOperationException("Настройки прокси изменились во время проверки. Изменение отменено.");
            ParanoiaProxy.Write(plan.Flags, plan.Server, plan.Bypass, plan.AutoConfig);
            if (!ProxyGuardian.Same(plan, ParanoiaProxy.Read())) throw new InvalidOperationException("Windows не применила новые настройки прокси.");
            return "Прокси Windows: неработающий локальный прокси или PAC отключён, копия сохранена («Вернуть прокси» отменит).";
        }
    }

    static string RepairFirewall(Action<string, string> save) {
        dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
        try {
            int disabled = 0;
            foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules) {
                if ((string)rule.Name != "Paranoia Guard - VPN Drop Protection" || (int)rule.Direction != 2 || (int)rule.Action != 0 || (int)rule.Protocol != 256 ||
                    !string.IsNullOrEmpty((string)rule.ApplicationName) || !string.IsNullOrEmpty((string)rule.ServiceName) || !(bool)rule.Enabled) continue;
                save("firewall-before.txt", (string)rule.Name + ": enabled");
                RequireClosedClients();
                rule.Enabled = false;
                disabled++;
            }
            return disabled > 0 ? "Правило блокировки DorreTix отключено." : "Правило блокировки DorreTix не найдено.";
        } finally { if (Marshal.IsComObject(policy)) Marshal.ReleaseComObject(policy); }
    }

    static string RepairAdapters(Action<string, string> save) {
        var names = new List<string>();
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            if (adapter.OperationalStatus == OperationalStatus.Up && OwnAdapter(adapter.Name)) names.Add(adapter.Name);
        if (names.Count == 0) return "Адаптер DorreTix не найден.";
        foreach (string name in names) {
            save("adapter-" + Regex.Replace(name, @"[^\w-]", "_") + ".txt", name + ": enabled");
            RequireClosedClients();
            // Disabling the adapter also removes the routes that point through it.
            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                "interface set interface name=\"" + name.Replace("\"", "") + "\" admin=disabled") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                bool exited = process.WaitForExit(20000);
                if (!exited || process.ExitCode != 0) throw new InvalidOperationException(("Windows не отключила адаптер " + name + ". " + (exited ? output.Result + error.Result : "")).Trim());
            }
        }
        return "Адаптер DorreTix отключён: " + string.Join(", ", names.ToArray()) + ".";
    }

    public static string UndoProxy() {
        using (ProxyOwnership.Acquire()) {
            if (!File.Exists(UndoFile)) throw new InvalidOperationException("Сохранённой копии прокси нет.");
            var copy = Json.Deserialize<Dictionary<string, ParanoiaProxy.Snapshot>>(File.ReadAllText(UndoFile));
            RequireClosedClients();
            // Settings changed after the repair are the user's newer choice and are not overwritten.
            if (!ProxyGuardian.Same(copy["after"], ParanoiaProxy.Read())) throw new InvalidOperationException("Настройки прокси изменились после восстановления. Возврат отменён.");
            ParanoiaProxy.Snapshot before = copy["before"];
            ParanoiaProxy.Write(before.Flags, before.Server, before.Bypass, before.AutoConfig);
            File.Delete(UndoFile);
            return "Прокси Windows возвращён: " + Describe(before) + ".";
        }
    }

    public static int SelfTest() {
        int checks = 0;
        RepairTests.Run(delegate (bool passed) {
            if (!passed) throw new Exception("Self-test check " + (checks + 1) + " failed.");
            checks++;
        });
        return checks;
    }
}
