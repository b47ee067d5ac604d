/*
 * Runs either as a Windows Forms window or, when given arguments, as a console tool that picks a
 * mode from the first argument: embedded JSON requests, self-tests, local TLS and TCP probes, a
 * report file, a scripted UI test or a screenshot preview. In embedded mode one JSON line is read
 * from standard input, checked, and sent to inspection, repair with verification, or a Winsock
 * reset, and one JSON object is written back. Repair and reset first call
 * EmbeddedContext.Configure, which uses WMI to confirm that the launching process is the expected
 * parent executable at the expected install path. It records the parent's start time and collects
 * same-named descendants. Verify and Allows later compare stored start times, so a reused PID is
 * not taken for the original process.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;

public static class RecoveryApp {
    /// <summary>
    /// Fields match the keys of the embedded JSON request: operation must be one of three names,
    /// host may be empty, and parentPid and confirmed only matter for the two operations that
    /// change settings.
    /// </summary>
    public sealed class EmbeddedRequest {
        public string operation;
        public string host;
        public int parentPid;
        public bool confirmed;
    }

    static int Embedded() {
        // Standard output goes to a null writer while work runs, so console writes from the called
        // services cannot corrupt the single JSON reply; the finally block restores it before the
        // reply is written.
        var realOut = Console.Out;
        Console.SetOut(TextWriter.Null);
        object response;
        int exit = 0;
        try {
            var raw = new StringBuilder();
            int ch;
            // Reads until end of input or the first newline, so only the first line counts as the
            // request; the cap is checked before each append, so the 16385th character throws.
            while ((ch = Console.In.Read()) != -1 && ch != '\n') {
                if (raw.Length >= 16384) throw new InvalidDataException("Слишком большой запрос.");
                raw.Append((char)ch);
            }
            var request = RecoveryService.Json.Deserialize<EmbeddedRequest>(raw.ToString());
            // A null result or any operation outside the three allowed names is rejected before
            // anything runs.
            if (request == null || !new[] { "check", "repair", "winsock" }.Contains(request.operation))
                throw new InvalidDataException("Неизвестная операция.");
            bool restart = false; NetworkDiagnosis diagnosis = null; RepairOutcome repair = null;
            string verificationError = null;
            // The host is trimmed and lowercased; an empty host skips ValidHost and is passed to
            // Inspect as the empty string.
            string host = (request.host ?? "").Trim().ToLowerInvariant();
            if (host != "" && !RecoveryService.ValidHost(host))
                throw new InvalidOperationException("Некорректный домен проверки.");
            string report;
            if (request.operation == "check") {
                var inspection = RecoveryService.Inspect(host);
                report = inspection.report;
                diagnosis = inspection.analysis;
            } else {
                // Both changing operations need confirmed set to true and then a confirmed parent;
                // if Configure throws, the request ends in the error reply and nothing is changed.
                if (!request.confirmed) throw new InvalidOperationException("Восстановление требует подтверждения.");
                EmbeddedContext.Configure(request.parentPid);
                if (request.operation == "repair") {
                    // The repair and a fresh inspection are passed as delegates, and the
                    // workflow's report, analysis, repair outcome and verification error are
                    // copied into the reply.
                    var execution = RecoveryWorkflow.RepairAndVerify(
                        () => RecoveryService.RepairDetailed(new RepairOptions()),
                        () => RecoveryService.Inspect(host));
                    report = execution.report;
                    diagnosis = execution.analysis;
                    repair = execution.repair;
                    verificationError = execution.verificationError;
                }
                else {
                    var reset = WinsockRepair.Run();
                    report = reset.Report;
                    restart = reset.RestartRequired;
                }
            }
            // Fields the chosen operation did not set stay null or false, so every success reply
            // has the same shape.
            response = new { success = true, report = report, restartRequired = restart, analysis = diagnosis, repair = repair, verificationError = verificationError };
        } catch (Exception ex) {
            // Any exception, including validation failures, becomes success false with only the
            // message text, and the exit code becomes 1.
            response = new { success = false, error = ex.Message };
            exit = 1;
        } finally { Console.SetOut(realOut); }
        Console.WriteLine(RecoveryService.Json.Serialize(response)); return exit;
    }

    [STAThread]
    public static int Main(string[] args) {
        try {
            if (args.Length > 0) {
                // With any argument the console streams are wrapped as UTF-8 without a byte order
                // mark, and the writers auto-flush, so JSON and Cyrillic text pass through pipes
                // unchanged.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
                Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
            }
            if (args.Length == 1 && args[0] == "--embedded") return Embedded();
            // Configures against the given PID and reports whether Allows accepts that same
            // process; an argument that is not a number returns exit code 2.
            if (args.Length == 2 && args[0] == "--embedded-context-self-test") {
                int parentId; if (!int.TryParse(args[1], out parentId)) return 2;
                EmbeddedContext.Configure(parentId);
                using (var p = Process.GetProcessById(parentId))
                    Console.WriteLine(RecoveryService.Json.Serialize(new { allowed = EmbeddedContext.Allows(p), mutated = false }));
                return 0;
            }
            if ((args.Length == 1 || args.Length == 2) && args[0] == "--self-test") {
                int checks = RecoveryService.SelfTest();
                if (args.Length == 2) File.WriteAllText(args[1], "{\"passed\":true,\"checks\":" + checks + ",\"systemSettingsChanged\":false,\"networkRequests\":0}");
                return 0;
            }
            if ((args.Length == 2 || args.Length == 3) && args[0] == "--test-local") {
                int port;
                // A value that is not a number or is outside 1–65535 returns 2, so a bad argument
                // can be told apart from a failed probe, which returns 1.
                if (!int.TryParse(args[1], out port) || port < 1 || port > 65535) return 2;
                // SslProtocols.None lets the operating system choose the TLS version; success is
                // read from the prefix of the result text.
                string result = NetworkCheck.Tls("localhost", IPAddress.Loopback, port, SslProtocols.None);
                bool ok = result.StartsWith("TLS OK");
                if (args.Length == 3) File.WriteAllText(args[2], RecoveryService.Json.Serialize(new { ok = ok, result = result }));
                return ok ? 0 : 1;
            }
            if (args.Length == 2 && args[0] == "--check-to") {
                // Writes the report for an empty host with a UTF-8 byte order mark, unlike the
                // console streams.
                File.WriteAllText(args[1], RecoveryService.Check(""), new UTF8Encoding(true));
                return 0;
            }
            if (args.Length == 3 && args[0] == "--test-tcp-local") {
                int port;
                if (!int.TryParse(args[1], out port) || port < 1 || port > 65535) return 2;
                string result = GameCheck.Tcp(IPAddress.Loopback, port);
                bool ok = result.StartsWith("TCP OPEN");
                File.WriteAllText(args[2], RecoveryService.Json.Serialize(new { ok = ok, result = result }));
                return ok ? 0 : 1;
            }
            // Visual styles must be set before the first window is created, so this runs only
            // after every console-only mode has returned.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--ui-test") {
                // The result stays 1 unless every step passes; the scenario runs in the Shown
                // handler on the UI thread, and closing the window ends Application.Run.
                int uiTestResult = 1; RecoveryWindow window = new RecoveryWindow();
                try {
                    window.Testing = true; int checks = 0, repairs = 0;
                    window.Check = delegate (string host) { System.Threading.Interlocked.Increment(ref checks); return "Тестовый отчёт DNS/TLS"; };
                    window.Repair = delegate (RepairOptions options) {
                        // The stub throws unless all five options are on, which checks that the
                        // window selects all of them by default.
                        if (!options.Proxy || !options.Dns || !options.Firewall || !options.Adapters || !options.WinHttp)
                            throw new Exception("Unexpected defaults");
                        System.Threading.Interlocked.Increment(ref repairs); return "Тестовое исправление";
                    };
                    window.Shown += async delegate {
                        try {
                            await window.RunCheck();
                            if (checks != 1 || !window.Report.Text.Contains("Тестовый отчёт") || !window.RepairButton.Enabled) throw new Exception("Check UI failed");
                            await window.RunRepair();
                            // The test expects a repair to be followed by another Check call, so
                            // the check count must reach 2.
                            if (checks != 2 || repairs != 1 || !window.Report.Text.Contains("Тестовое исправление") || !window.CheckButton.Enabled) throw new Exception("Repair UI failed");
                            window.Repair = delegate { throw new InvalidOperationException("VPN активен — изменение отменено"); };
                            await window.RunRepair();
                            if (!window.Status.Text.Contains("VPN активен") || !window.RepairButton.Enabled || !window.Report.Text.Contains("Операция остановлена")) throw new Exception("Error UI failed");
                            window.Proxy.Checked = window.Dns.Checked = window.Firewall.Checked = window.Adapters.Checked = window.WinHttp.Checked = false;
                            await window.RunRepair();
                            if (!window.Status.Text.Contains("Выберите")) throw new Exception("Empty options failed");
                            window.Check = delegate { System.Threading.Thread.Sleep(600); return "Медленная проверка"; };
                            // The check sleeps for 600 ms, so after 100 ms the task must still be
                            // pending and the button disabled; this shows the work runs off the UI
                            // thread.
                            var pending = window.RunCheck(); await System.Threading.Tasks.Task.Delay(100);
                            if (pending.IsCompleted || window.CheckButton.Enabled) throw new Exception("Background work did not stay asynchronous");
                            await pending; if (!window.CheckButton.Enabled) throw new Exception("Background completion failed");
                            // Declining the confirmation must leave the count at 0 and accepting
                            // must raise it to 1. A third call must not run the reset again after
                            // a restart-required result.
                            int resets = 0; window.Reset = delegate { resets++; return new ResetResult { RestartRequired = true, Report = "Тестовый сброс — нужна перезагрузка" }; };
                            window.ConfirmReset = delegate { return false; }; await window.RunReset();
                            if (resets != 0 || !window.Status.Text.Contains("отменён")) throw new Exception("Reset cancellation failed");
                            window.ConfirmReset = delegate { return true; }; await window.RunReset();
                            if (resets != 1 || window.WinsockButton.Enabled || !window.Status.Text.Contains("перезагрузите")) throw new Exception("Reset result UI failed");
                            await window.RunReset();
                            if (resets != 1) throw new Exception("Repeated reset must be blocked");
                            File.WriteAllText(args[1], "{\"passed\":true,\"uiChecks\":8,\"systemSettingsChanged\":false,\"networkRequests\":0}");
                            uiTestResult = 0;
                        } catch (Exception ex) { File.WriteAllText(args[1], ex.ToString()); }
                        finally { window.Close(); }
                    };
                    Application.Run(window);
                } finally { window.Dispose(); }
                return uiTestResult;
            }
            if (args.Length == 2 && args[0] == "--ui-preview") {
                RecoveryWindow window = new RecoveryWindow();
                try {
                    window.Testing = true;
                    window.Report.Text =
                        "Демонстрация интерфейса — сетевые настройки не менялись.\r\n\r\n" +
                        "Windows-прокси: включён\r\n" +
                        "Локальный порт 127.0.0.1:25349: закрыт\r\n" +
                        "DNS: ответы получены\r\n" +
                        "TLS: требуется проверка на проблемном ПК\r\n\r\n" +
                        "«Восстановить доступ» проверит и исправит выбранные пункты.\r\n" +
                        "«Сброс Winsock…» — отдельный шаг с подтверждением\r\n" +
                        "и ручной перезагрузкой.";
                    window.Status.Text = "Макет с тестовыми данными. Реальная проверка ещё не запускалась.";
                    // Creating, showing and pumping messages once lets the window lay out and
                    // paint before it is rendered into a bitmap of its own size.
                    window.CreateControl(); window.Show(); Application.DoEvents();
                    using (Bitmap bitmap = new Bitmap(window.Width, window.Height)) {
                        window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(args[1]);
                    }
                    window.Close();
                } finally { window.Dispose(); }
                return 0;
            }
            Application.Run(new RecoveryWindow());
            return 0;
        } catch (Exception ex) {
            // Console modes print the full exception to standard error, while the plain window
            // mode shows only the message in a dialog.
            if (args.Length > 0) Console.Error.WriteLine(ex.ToString());
            else MessageBox.Show(ex.Message, "DorreTix Network Recovery", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

/// <summary>
/// Static state shared by Configure, Verify and Allows; a parentId of 0 means not configured, in
/// which case Verify does nothing and Allows returns false.
/// </summary>
public static class EmbeddedContext {
    static int parentId;
    static long parentStart;
    /// <summary>
    /// Maps each accepted PID to its start time in UTC ticks; a PID only matches while its start
    /// time is unchanged.
    /// </summary>
    static readonly Dictionary<int, long> allowed = new Dictionary<int, long>();

    // The PID alone is never treated as durable Windows process identity.
    public static void Configure(int expectedParent) {
        int actualParent = 0;
        // If WMI returns no row, actualParent stays 0 and the check below fails.
        using (var searcher = new ManagementObjectSearcher(
            "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId=" + Process.GetCurrentProcess().Id))
        using (var results = searcher.Get())
            foreach (ManagementObject item in results)
                using (item) actualParent = Convert.ToInt32(item["ParentProcessId"]);
        // The caller's claimed PID must be positive and equal to the real parent reported by WMI.
        if (expectedParent <= 0 || actualParent != expectedParent)
            throw new InvalidOperationException("Не подтверждён родительский процесс VPN.");
        var parent = Process.GetProcessById(actualParent);
        try {
            // Besides the name, this executable's full path must equal a fixed path under the
            // parent's directory, compared without regard to case.
            if (parent.ProcessName != "Paranoia Guard") throw new InvalidOperationException(
                "Встроенное восстановление доступно из установленного Paranoia Guard.");
            string directory = Path.GetDirectoryName(parent.MainModule.FileName);
            string expected = Path.Combine(directory, "resources", "app.asar.unpacked",
                "assets", "native", "dorretix-network-recovery.exe");
            if (!string.Equals(Path.GetFullPath(expected),
                Path.GetFullPath(Assembly.GetExecutingAssembly().Location),
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Путь встроенной утилиты не подтверждён.");
            parentId = actualParent;
            // The start time is stored in UTC ticks, so the PID and start time together identify
            // this process instance.
            parentStart = parent.StartTime.ToUniversalTime().Ticks;
        } finally { if (parent != null) parent.Dispose(); }
        // Also allow descendants of that proven VPN instance.
        var parents = new Dictionary<int, int>();
        // Collects every process with the parent's executable name and its parent PID; only these
        // entries are used for the ancestor walk.
        using (var searcher = new ManagementObjectSearcher(
            "SELECT ProcessId,ParentProcessId FROM Win32_Process WHERE Name='Paranoia Guard.exe'"))
        using (var results = searcher.Get())
            foreach (ManagementObject item in results) using (item)
                parents[Convert.ToInt32(item["ProcessId"])] =
                    Convert.ToInt32(item["ParentProcessId"]);
        foreach (var pair in parents) {
            int id = pair.Key; bool insideVpn = id == parentId;
            // Walks up at most 16 levels and stops at a process missing from the map or one that
            // is its own parent, so chains through other process names are not followed; for
            // example A→B→parent is accepted at the second step.
            for (int depth = 0; !insideVpn && depth < 16; depth++) {
                int next;
                if (!parents.TryGetValue(id, out next) || next == id) break;
                id = next;
                insideVpn = id == parentId;
            }
            if (insideVpn) {
                // A process that exits before it can be opened throws and is skipped, so it never
                // enters the map.
                try { using (var p = Process.GetProcessById(pair.Key))
                    allowed[pair.Key] = p.StartTime.ToUniversalTime().Ticks; } catch { }
            }
        }
        // Confirms the parent is still the same instance before returning.
        Verify();
    }
    public static void Verify() {
        if (parentId == 0) return;
        using (var parent = Process.GetProcessById(parentId))
            if (parent.HasExited || parent.StartTime.ToUniversalTime().Ticks != parentStart)
                throw new InvalidOperationException("VPN-клиент завершился. Восстановление остановлено.");
    }
    public static bool Allows(Process process) {
        if (parentId == 0) return false;
        Verify();
        long start;
        // A process is allowed only if its name matches, its PID was collected by Configure, and
        // its start time is unchanged.
        return process.ProcessName == "Paranoia Guard" && allowed.TryGetValue(process.Id, out start)
            && process.StartTime.ToUniversalTime().Ticks == start;
    }
}
