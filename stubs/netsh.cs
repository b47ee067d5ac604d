// Stand-in for Windows' netsh.exe (not the real tool), with only the three Winsock verbs that
// WinsockRepair.Command runs. Linux has no Winsock catalog: "show catalog" lists the kernel's
// socket protocols (/proc/net/protocols), "dump" prints the protocol table (/etc/protocols), and
// "reset" records the reset in $HOME/.winstub/winsock-reset and asks for a restart as Windows does.
// One more verb serves the recovery app's adapter repair: "interface set interface name=<name>
// admin=disabled" takes that link down on this machine (ip link set dev <name> down).
using System;
using System.Diagnostics;
using System.IO;

static class Netsh {
    static int Main(string[] args) {
        string verb = string.Join(" ", args);
        try {
            if (verb == "winsock show catalog") {
                foreach (string line in File.ReadAllLines("/proc/net/protocols"))
                    if (!line.StartsWith("protocol")) Console.WriteLine("Description: " + line.Split(' ')[0]);
            } else if (verb == "winsock dump") {
                Console.Write(File.ReadAllText("/etc/protocols"));
            } else if (verb == "winsock reset") {
                string directory = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/tmp", ".winstub");
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "winsock-reset"), DateTime.UtcNow.ToString("o"));
                Console.WriteLine("Successfully reset the Winsock Catalog.");
                Console.WriteLine("You must restart the computer in order to complete the reset.");
            } else if (args.Length == 5 && string.Join(" ", args, 0, 3) == "interface set interface" && args[3].StartsWith("name=") && args[4] == "admin=disabled") {
                using (var ip = Process.Start(new ProcessStartInfo("ip", "link set dev \"" + args[3].Substring(5) + "\" down") { UseShellExecute = false })) {
                    ip.WaitForExit();
                    return ip.ExitCode;
                }
            } else {
                Console.Error.WriteLine("The following command was not found: " + verb + ".");
                return 1;
            }
            return 0;
        } catch (IOException e) { Console.Error.WriteLine(e.Message); return 1; }
    }
}
