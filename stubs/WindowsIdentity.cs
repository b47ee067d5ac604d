// Stand-in (compiled into the Mono build only) for System.Security.Principal.WindowsIdentity and
// WindowsPrincipal, whose User Mono does not implement: the current user is this Linux user, its
// SID is S-1-22-1-<uid> (the Unix-user SID form), and only uid 0 is an administrator.
using System.IO;
using System.Text.RegularExpressions;

namespace System.Security.Principal {
    public class WindowsIdentity : IDisposable {
        readonly int uid;
        WindowsIdentity(int uid) { this.uid = uid; }
        public static WindowsIdentity GetCurrent() {
            Match match = Regex.Match(File.ReadAllText("/proc/self/status"), @"^Uid:\s+(\d+)", RegexOptions.Multiline);
            return new WindowsIdentity(int.Parse(match.Groups[1].Value));
        }
        public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-" + uid); } }
        internal bool Root { get { return uid == 0; } }
        public void Dispose() { }
    }

    public class WindowsPrincipal {
        readonly WindowsIdentity identity;
        public WindowsPrincipal(WindowsIdentity identity) { this.identity = identity; }
        public bool IsInRole(WindowsBuiltInRole role) { return role == WindowsBuiltInRole.Administrator && identity.Root; }
    }
}
