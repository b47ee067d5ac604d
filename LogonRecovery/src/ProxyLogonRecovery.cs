using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static partial class ProxyLogonRecovery
{
    private const string StateKey = @"Software\Paranoia Guard\NetworkRecovery";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "Paranoia Guard Network Recovery";
    private const string Source = "Paranoia Guard per-user network recovery v1";

    private static string Sid { get { return WindowsIdentity.GetCurrent().User.Value; } }
    private static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "paranoia-guard"); } }
    private static string DirectoryPath { get { return Path.Combine(Root, "recovery"); } }
    private static string TaskName { get { return "Paranoia Guard Network Recovery - " + Sid; } }

    private static bool Channel(string value) { return value == "vpn" || value == "external"; }
    private static bool Id(string value) { Guid id; return value != null && Guid.TryParseExact(value, "D", out id); }
    private static bool Text(string value) { return value == null || (value.Length <= 8192 && value.IndexOf('\0') < 0); }

    private static bool Valid(Backup b, bool requireId)
    {
        return b != null && (!requireId || Id(b.recoveryId)) &&
            (b.recoveryId == null || Id(b.recoveryId)) &&
            ProxyOwnership.ExpectedPort(b.expected) > 0 &&
            Text(b.expectedBypass) && b.settings != null && b.settings.Flags <= 15 &&
            Text(b.settings.Server) && Text(b.settings.Bypass) && Text(b.settings.AutoConfig);
    }

    private static Backup Parse(string text)
    {
        try
        {
            if (text == null || text.Length > 60000) return null;
            Backup b = Json.Deserialize<Backup>(text);
            return Valid(b, false) ? b : null;
        }
        catch { return null; }
    }

    private static string BackupFile(string channel)
    {
        return channel == "external"
            ? Path.Combine(Root, "external-proxy", "windows-proxy-backup.json")
            : Path.Combine(Root, "windows-proxy-backup.json");
    }

    private static string ReadFile(string file)
    {
        try
        {
            FileInfo f = new FileInfo(file);
            if (!f.Exists) return null;
            if (f.Length > 60000) return "invalid";
            return File.ReadAllText(file);
        }
        catch { return "unreadable"; }
    }

    private static string ReadRecord(string channel)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StateKey))
        {
            return key == null ? null : key.GetValue(channel, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        }
    }

    // Never delete a newer record written while recovery was running.
    private static void ClearRecord(string channel, string captured)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StateKey, true))
        {
            if (key != null && captured != null && string.Equals(key.GetValue(channel) as string, captured, StringComparison.Ordinal))
            {
                key.DeleteValue(channel, false);
                key.Flush();
            }
        }
    }

    private static void ClearFile(string file, string captured)
    {
        if (captured != null && captured != "invalid" && captured != "unreadable" &&
            string.Equals(ReadFile(file), captured, StringComparison.Ordinal))
        {
            File.Delete(file);
        }
    }

    private static void Arm(Message message)
    {
        if (message == null || !Channel(message.channel) || !Valid(message.backup, true))
            throw new InvalidDataException();
        using (ProxyOwnership.Acquire())
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StateKey))
        {
            key.SetValue(message.channel, Json.Serialize(message.backup), RegistryValueKind.String);
            key.Flush();
        }
    }

    private static void Disarm(Message message)
    {
        if (message == null || !Channel(message.channel) || !Id(message.recoveryId))
            throw new InvalidDataException();
        using (ProxyOwnership.Acquire())
        {
            string text = ReadRecord(message.channel);
            Backup backup = Parse(text);
            if (backup != null && backup.recoveryId == message.recoveryId)
            {
                ClearRecord(message.channel, text);
            }
        }
    }

    private static string RecoverStored(string fileText, string record, Func<ParanoiaProxy.Snapshot> read,
        Action<ParanoiaProxy.Snapshot> write, Func<int, bool?> probe, Action<string> clearFile, Action<string> clearRecord)
    {
        Backup fileBackup = Parse(fileText), recordBackup = Parse(record);
        Backup backup = fileBackup ?? recordBackup;
        if (backup == null) return fileText == null && record == null ? "empty" : "invalid";
        if (fileBackup != null && recordBackup != null && fileBackup.expected != recordBackup.expected)
        {
            // A competing recovery may have committed the file before its
            // record. Keep the later record only to finish that write.
            ParanoiaProxy.Snapshot current = read();
            if (current != null && (current.Flags & 2u) != 0 && ProxyOwnership.OwnsServer(current.Server, recordBackup.expected))
                backup = recordBackup;
        }
        string result = RecoverOne(backup, read, write, probe);
        if (result == "restored" || result == "external")
        {
            clearFile(fileText);
            clearRecord(record);
        }
        return result;
    }

    internal static string RecoverOne(Backup backup, Func<ParanoiaProxy.Snapshot> read,
        Action<ParanoiaProxy.Snapshot> write, Func<int, bool?> probe)
    {
        if (!Valid(backup, false)) return "invalid";
        ParanoiaProxy.Snapshot current = read();
        if (current == null || current.Flags > 15 || !Text(current.Server) || !Text(current.Bypass) || !Text(current.AutoConfig))
            throw new InvalidDataException();
        bool changed = (current.Flags & 2u) == 0 || !ProxyOwnership.OwnsServer(current.Server, backup.expected);
        if (changed) return "external";
        bool? alive = probe(ProxyOwnership.ExpectedPort(backup.expected));
        if (alive != false) return alive == true ? "live" : "unknown";
        var request = new ProxyGuardian.Request
        {
            settings = backup.settings,
            expected = backup.expected,
            expectedBypass = backup.expectedBypass
        };
        return ProxyGuardian.Restore(request, read, write, probe) ? "restored" : "retry";
    }

    private static bool? ProbePort(int port) { return ProxyGuardian.PortOpen(port, 3000); }

    private static string RecoverWithRetries(Func<string> recover, Action wait)
    {
        string last = null;
        bool restored = false;
        for (int i = 0; i < 3; i++)
        {
            // A restore is checked again, so a proxy set back at once is seen; a check that then
            // finds nothing left keeps the restore as the result.
            last = recover();
            if (last == "restored") restored = true;
            else if (last != "unknown" && last != "retry") return restored && (last == "empty" || last == "external") ? "restored" : last;
            if (i < 2) wait();
        }
        return last;
    }

    private static RecoveryResult Recover(string mode)
    {
        var watch = Stopwatch.StartNew();
        int restored = 0, preserved = 0, failed = 0, unknown = 0;
        var channels = new List<ChannelResult>();
        foreach (string channel in new[] { "external", "vpn" })
        {
            string result;
            try
            {
                Func<string> recover = delegate()
                {
                    using (ProxyOwnership.Acquire())
                    {
                        string file = BackupFile(channel);
                        string fileText = ReadFile(file), recordText = ReadRecord(channel);
                        return RecoverStored(fileText, recordText, ParanoiaProxy.Read, s => ParanoiaProxy.Write(s.Flags, s.Server, s.Bypass, s.AutoConfig), ProbePort,
                            c => ClearFile(file, c), c => ClearRecord(channel, c));
                    }
                };
                result = RecoverWithRetries(recover, () => Thread.Sleep(200));
                if (result == "restored") restored++;
                else if (result == "live" || result == "unknown")
                {
                    preserved++;
                    if (result == "unknown") unknown++;
                }
                else if (result == "invalid" || result == "retry") failed++;
            }
            catch { failed++; result = "error"; }
            channels.Add(new ChannelResult { channel = channel, status = result });
        }
        RecoveryResult recoveryResult = new RecoveryResult
        {
            restored = restored, preserved = preserved, failed = failed, unknown = unknown,
            dnsFlushed = restored > 0 && ParanoiaProxy.FlushDns(), channels = channels.ToArray(),
            elapsedMs = watch.ElapsedMilliseconds
        };
        recoveryResult.reportSaved = SaveReport(mode, recoveryResult);
        return recoveryResult;
    }

    // The report is best-effort: returning an unrecovered channel is more
    // important than crashing because a status file could not be replaced.
    private static bool SaveReport(string mode, RecoveryResult result)
    {
        try
        {
            using (ProxyOwnership.Acquire())
            {
                Directory.CreateDirectory(DirectoryPath);
                if ((File.GetAttributes(DirectoryPath) & FileAttributes.ReparsePoint) != 0) return false;
                string file = Path.Combine(DirectoryPath, mode == "logon" ? "last-logon-result.json" : "last-app-result.json");
                string temp = file + ".tmp";
                var report = new RecoveryReport { format = 1, checkedAt = DateTimeOffset.UtcNow.ToString("o"), helperSha256 = Hash(Process.GetCurrentProcess().MainModule.FileName), mode = mode, result = result };
                result.reportSaved = true;
                try
                {
                    File.WriteAllText(temp, Json.Serialize(report), new UTF8Encoding(false));
                    if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                return true;
            }
        }
        catch { return false; }
    }

    private static RecoveryReport LastLogonReport()
    {
        try
        {
            string path = Path.Combine(DirectoryPath, "last-logon-result.json");
            RecoveryReport report = Json.Deserialize<RecoveryReport>(ReadFile(path) ?? "");
            DateTimeOffset ignored;
            if (report == null || report.format != 1 || report.mode != "logon" || !DateTimeOffset.TryParseExact(report.checkedAt, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored) ||
                !Regex.IsMatch(report.helperSha256 ?? "", "^[a-f0-9]{64}$") || report.result == null) return null;
            RecoveryResult result = report.result;
            if (result.restored < 0 || result.restored > 2 || result.preserved < 0 || result.preserved > 2 || result.failed < 0 || result.failed > 2 ||
                result.unknown < 0 || result.unknown > 2 || result.channels == null || result.channels.Length != 2) return null;
            foreach (ChannelResult channel in result.channels)
                if (channel == null || !Channel(channel.channel) || !Regex.IsMatch(channel.status ?? "", "^(restored|live|unknown|invalid|retry|empty|external|error)$"))
                    return null;
            return report;
        }
        catch { return null; }
    }

    private static int RecoveryExitCode(RecoveryResult result)
    {
        return result.failed > 0 || result.unknown > 0 ? 2 : 0;
    }

    private static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static bool OwnedPath(string file)
    {
        try
        {
            return string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFullPath(DirectoryPath), StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(Path.GetFileName(file), @"^dorretix-logon-[a-f0-9]{64}\.exe$");
        }
        catch { return false; }
    }

    private static bool OwnedCommand(string command)
    {
        if (command == null || !command.StartsWith("\"", StringComparison.Ordinal)) return false;
        foreach (string mode in new[] { "--recover", "--logon" })
        {
            string suffix = "\" " + mode;
            if (command.EndsWith(suffix, StringComparison.Ordinal) && command.Length > suffix.Length + 1)
                return OwnedPath(command.Substring(1, command.Length - suffix.Length - 1));
        }
        return false;
    }

    private static bool Principal(string user)
    {
        try
        {
            string sid = user.StartsWith("S-1-", StringComparison.Ordinal) ? user :
                ((SecurityIdentifier)new NTAccount(user).Translate(typeof(SecurityIdentifier))).Value;
            return sid == Sid;
        }
        catch { return false; }
    }

    private static bool OwnedDefinition(string source, string user, int logon, int level, int count, int type, string file, string args)
    {
        return source == Source && Principal(user) && logon == 3 && level == 0 && count == 1 &&
            type == 0 && OwnedPath(file) && (args == "--recover" || args == "--logon");
    }

    private static bool OwnedTask(dynamic task)
    {
        try
        {
            dynamic definition = task.Definition;
            // Task Scheduler collections start at 1, so Item(1) is the first action.
            return OwnedDefinition(
                (string)definition.RegistrationInfo.Source,
                (string)definition.Principal.UserId,
                (int)definition.Principal.LogonType,
                (int)definition.Principal.RunLevel,
                (int)definition.Actions.Count,
                (int)definition.Actions.Item(1).Type,
                (string)definition.Actions.Item(1).Path,
                (string)definition.Actions.Item(1).Arguments);
        }
        catch
        {
            // A missing action, a null cast to int, or any COM error counts as a task not owned.
            return false;
        }
    }

    private static dynamic Scheduler()
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        service.Connect();
        return service;
    }
}
