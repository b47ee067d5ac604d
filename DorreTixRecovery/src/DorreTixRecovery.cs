/*
 * Checks signed release records for a rollback and, in its only reachable mode, runs a self-test
 * of those checks. A native verifier DLL is pulled from an embedded resource, written beside the
 * executable under a name taken from its own SHA-256, and bound to the shared static `verifier`
 * delegate. `Signed` depends on that delegate, so `LoadVerifier` has to run first.
 * `ValidateRecord` checks a rollback record's time window and version order, then checks both of
 * its releases with `Signed`. Validation failures throw `InvalidDataException` via `Require`, and
 * `Main` turns any exception into exit code 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class DorreTixRecovery
{
    private const string Version = "0.11.35";
    /// <summary>
    /// The 32768-character limit matches the 32768-byte file cap in `Read`.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32768, RecursionLimit = 12 };
    private static IntPtr verifierModule;
    /// <summary>
    /// Stays null until `LoadVerifier` succeeds; calling `Signed` before that throws inside its try
    /// and returns false.
    /// </summary>
    private static VerifyDelegate verifier;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int VerifyDelegate(byte[] message, UIntPtr length, byte[] signature);

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);

    [DllImport("kernel32.dll", CharSet=CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    private static void Require(bool condition)
    {
        if (!condition) throw new InvalidDataException("Untrusted recovery data");
    }

    /// <summary>
    /// True only for an existing file that is neither a directory nor a reparse point such as a
    /// symlink or junction.
    /// </summary>
    private static bool Regular(string file)
    {
        return File.Exists(file) && (File.GetAttributes(file) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
    }

    private static void SafeDirectory(string directory)
    {
        Require(Directory.Exists(directory));
        // Walks from the directory up through each parent and stops before the root, which is not
        // checked. For C:\a\b it checks C:\a\b and C:\a.
        for (string current = directory; !string.IsNullOrEmpty(current) && current != Path.GetPathRoot(current); current = Path.GetDirectoryName(current))
        {
            Require((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0);
        }
    }

    private static Dictionary<string, object> Read(string file)
    {
        Require(Regular(file) && new FileInfo(file).Length <= 32768);
        // A top-level JSON value that is not an object makes the generic deserialize throw instead
        // of returning a dictionary.
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
    }

    private static string Text(Dictionary<string, object> data, string key)
    {
        object value;
        Require(data.TryGetValue(key, out value) && value is string);
        return (string)value;
    }

    private static long Number(Dictionary<string, object> data, string key)
    {
        object value;
        Require(data.TryGetValue(key, out value));
        // A non-numeric value makes `Convert` throw its own exception rather than going through
        // `Require`.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Produces 64 lowercase hex characters with no dashes, the same form that `Signed`
            // requires for `sha256`.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string HashFile(string file)
    {
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan)) return Hash(stream);
    }

    private static void LoadVerifier(string directory)
    {
        byte[] bytes;
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("pgverify"))
        {
            Require(resource != null);
            using (MemoryStream memory = new MemoryStream()) { resource.CopyTo(memory); bytes = memory.ToArray(); }
        }
        string digest;
        // The file name comes from the content hash, so different resource bytes never reuse an
        // existing file.
        using (MemoryStream memory = new MemoryStream(bytes)) digest = Hash(memory);
        string file = Path.Combine(directory, "verify-" + digest + ".dll");
        // `CreateNew` writes only when the name is free; an existing file is kept and must pass
        // the hash check that follows.
        if (!File.Exists(file))
        {
            using (FileStream stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(bytes, 0, bytes.Length);
        }
        // Rehashes the bytes on disk, so a file that was already present or was altered after
        // writing is rejected before it is loaded.
        Require(Regular(file) && HashFile(file) == digest);
        verifierModule = LoadLibraryEx(file, IntPtr.Zero, 0x00000100 | 0x00000800);
        Require(verifierModule != IntPtr.Zero);
        IntPtr address = GetProcAddress(verifierModule, "pg_verify");
        Require(address != IntPtr.Zero);
        verifier = (VerifyDelegate)Marshal.GetDelegateForFunctionPointer(address, typeof(VerifyDelegate));
    }

    private static bool Signed(Dictionary<string, object> release)
    {
        try
        {
            string installed = Text(release, "version");
            string digest = Text(release, "sha256");
            string signature = Text(release, "signature");
            // The patterns exclude quotes and backslashes, so the string concatenation below
            // produces well-formed JSON without escaping. The version pattern allows three or four
            // parts, which matches what `System.Version` parses later.
            if (!Regex.IsMatch(installed, @"^\d+\.\d+\.\d+(?:\.\d+)?$") || !Regex.IsMatch(digest, "^[a-f0-9]{64}$") || !Regex.IsMatch(signature, "^[A-Za-z0-9_-]{86}$")) return false;
            // The URL is rebuilt from the version and digest, so the record's URL must match it
            // exactly and cannot point anywhere else.
            string expectedUrl = "https://downloads.example/paranoia-guard/assets/Paranoia-Guard-Setup-" + installed + "-" + digest + ".exe";
            if (Text(release, "installerUrl") != expectedUrl) return false;
            byte[] payload = Encoding.UTF8.GetBytes("[\"ParanoiaGuard/windows-v1\",\"" + installed + "\",\"" + digest + "\",\"" + expectedUrl + "\"]");
            // Converts base64url to standard base64. The 86 characters plus "==" make 88, which
            // decode to 66 bytes minus 2 of padding, giving 64 bytes.
            byte[] raw = Convert.FromBase64String(signature.Replace('-', '+').Replace('_', '/') + "==");
            return verifier(payload, (UIntPtr)payload.Length, raw) == 1;
        }
        catch { return false; }
    }

    private static Dictionary<string, object> Record(string userData)
    {
        Dictionary<string, object> data = Read(Path.Combine(userData, "updates", "rollback-state.json"));
        // Checks the record against this program's own version, using the current time in Unix
        // milliseconds.
        return ValidateRecord(data, Version, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private static Dictionary<string, object> ValidateRecord(Dictionary<string, object> data, string target, long now)
    {
        // A missing or non-object entry throws from the indexer or cast, not from `Require`.
        Dictionary<string, object> previous = (Dictionary<string, object>)data["previous"];
        Dictionary<string, object> next = (Dictionary<string, object>)data["next"];
        long retainedAt = Number(data, "retainedAt");
        long expiresAt = Number(data, "expiresAt");
        // Allows `retainedAt` to be up to 300000 ms (5 minutes) in the future. The record must not
        // be expired yet, and `expiresAt` may be at most 864000000 ms (10 days) after
        // `retainedAt`.
        Require(Number(data, "format") == 1 && retainedAt > 0 && retainedAt <= now + 300000 && expiresAt > now && expiresAt <= retainedAt + 864000000L);
        // The next release must be exactly the target version, and the previous release must be
        // strictly older, so rolling back to the same version is rejected.
        Require(Text(next, "version") == target && new System.Version(Text(previous, "version")) < new System.Version(target));
        Require(Signed(previous) && Signed(next));
        return previous;
    }

    private static string Installer(string userData, Dictionary<string, object> release)
    {
        string file = Path.Combine(userData, "updates", "Paranoia-Guard-Setup-" + Text(release, "version") + ".exe");
        SafeDirectory(Path.GetDirectoryName(file));
        Require(Regular(file));
        // The first two bytes must be 0x4D 0x5A ("MZ"), the Windows executable header, before the
        // whole file is hashed.
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) Require(stream.ReadByte() == 0x4D && stream.ReadByte() == 0x5A);
        Require(HashFile(file) == Text(release, "sha256"));
        return file;
    }

    private static bool Rejected(Action action)
    {
        // Reports whether the action threw an exception of any kind.
        try { action(); return false; }
        catch { return true; }
    }

    private static int SelfTest(string fixture, string installer, string previousFixture)
    {
        string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        SafeDirectory(directory);
        LoadVerifier(directory);
        Dictionary<string, object> release = Read(fixture);
        // The unmodified fixture must verify. Each field change below must then fail verification,
        // and the original value is restored before the next case.
        Require(Signed(release));
        string originalDigest = Text(release, "sha256");
        release["sha256"] = new string('0', 64);
        Require(!Signed(release));
        release["sha256"] = originalDigest;
        string originalUrl = Text(release, "installerUrl");
        release["installerUrl"] = "https://example.com/evil.exe";
        Require(!Signed(release));
        release["installerUrl"] = originalUrl;
        string originalSignature = Text(release, "signature");
        release["signature"] = new string('A', 86);
        Require(!Signed(release));
        release["signature"] = originalSignature;
        // Counts the passing verification plus the three rejected changes.
        int checks = 4;
        if (installer != null)
        {
            Require(Regular(installer));
            using (FileStream stream = File.OpenRead(installer)) Require(stream.ReadByte() == 0x4D && stream.ReadByte() == 0x5A);
            Require(HashFile(installer) == originalDigest);
            checks += 2;
        }
        if (previousFixture != null)
        {
            Dictionary<string, object> previous = Read(previousFixture);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Builds a record that is valid at `now` and lasts one day (86400000 ms), well inside
            // the 10-day limit.
            Dictionary<string, object> record = new Dictionary<string, object> { { "format", 1 }, { "previous", previous }, { "next", release }, { "retainedAt", now }, { "expiresAt", now + 86400000L } };
            Require(ReferenceEquals(ValidateRecord(record, Text(release, "version"), now), previous));
            checks++;
            Require(Rejected(() => ValidateRecord(record, "999.0.0", now)));
            checks++;
            record["expiresAt"] = now - 1;
            Require(Rejected(() => ValidateRecord(record, Text(release, "version"), now)));
            checks++;
            // 950400000 ms is 11 days, one day past the limit allowed after `retainedAt`.
            record["expiresAt"] = now + 950400000L;
            Require(Rejected(() => ValidateRecord(record, Text(release, "version"), now)));
            checks++;
            record["expiresAt"] = now + 86400000L;
            // Makes previous and next the same release, which fails the strict older-version
            // check.
            record["previous"] = release;
            Require(Rejected(() => ValidateRecord(record, Text(release, "version"), now)));
            checks++;
        }
        // With both optional arguments the count reaches 11: 4 signature checks, 2 installer
        // checks and 5 record checks.
        Console.WriteLine("{\"passed\":true,\"checks\":" + checks + ",\"systemSettingsChanged\":false,\"installerExecuted\":false}");
        return 0;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Exit codes: 0 for a passing self-test or `--watch`, 2 for unrecognised arguments,
            // and 3 when any check or I/O operation throws.
            if (args.Length >= 2 && args.Length <= 4 && args[0] == "--self-test") return SelfTest(args[1], args.Length >= 3 ? args[2] : null, args.Length == 4 ? args[3] : null);
            if (args.Length >= 1 && args[0] == "--watch") return 0;
            return 2;
        }
        catch { return 3; }
    }
}
