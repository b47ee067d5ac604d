using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Starts the built programs the way the README does, each run with the given HOME.</summary>
static class Programs {
    public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public sealed class Result { public int Exit; public string Output; public string Error; }

    public static string NewHome() {
        string home = Path.Combine(Path.GetTempPath(), "recovery-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    /// <summary>Runs a program from bin/ (an .exe under mono, anything else as is) in its own folder.</summary>
    public static Result Run(string home, string program, string arguments, string input = null, string wrapper = null) {
        return Run(home, program, arguments, pid => input, wrapper);
    }

    /// <summary>The input may name the started process, as the embedded mode's parentPid does; a
    /// control channel such as the guard's stays open until the program ends when closeInput is false.</summary>
    public static Result Run(string home, string program, string arguments, Func<int, string> input, string wrapper = null, bool closeInput = true) {
        string path = Path.Combine(Bin, program);
        string file = path.EndsWith(".exe") ? "mono" : path;
        string args = path.EndsWith(".exe") ? "\"" + path + "\" " + arguments : arguments;
        if (wrapper != null) { args = "-a " + file + " " + args; file = wrapper; }
        var start = new ProcessStartInfo(file, args) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(path), StandardOutputEncoding = Encoding.UTF8
        };
        start.EnvironmentVariables["HOME"] = home;
        using (var process = Process.Start(start)) {
            string line = input(process.Id);
            if (line != null) process.StandardInput.WriteLine(line);
            if (closeInput) process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(program + " " + arguments); }
            return new Result { Exit = process.ExitCode, Output = output, Error = error.Result };
        }
    }

    /// <summary>Writes the firewall stand-in's rules file: one line a rule with the given name and Enabled state.</summary>
    public static void FirewallRules(string home, params string[] rules) {
        Directory.CreateDirectory(Path.Combine(home, ".winstub"));
        File.WriteAllLines(Path.Combine(home, ".winstub", "firewall"), Array.ConvertAll(rules, rule => rule.Replace(":", "\t2\t0\t256\t\t\t")));
    }

    public const string OwnRule = "Paranoia Guard - VPN Drop Protection";

    public static string Base64(object value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(value))); }
}
