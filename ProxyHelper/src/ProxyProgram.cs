/*
 * A one-argument command-line helper that runs a proxy-settings operation, a self-test, a guardian
 * loop, a loopback TCP listing, a DNS flush, a network refresh or a firewall-rule check, and
 * prints one JSON line to stdout. For read, enable and restore, Main decodes a base64 JSON Request
 * from one stdin line, and Execute holds the ProxyOwnership lock while ExecuteLocked reads the
 * live snapshot, checks it against what the caller saw and what it expects, and writes only when
 * those checks pass. Any exception ends with exit code 1 and a fixed token on stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

public static class ProxyProgram {
  /// <summary>
  /// The length limit equals the stdin line cap in Main; decoded base64 is shorter than its text,
  /// so any accepted line fits.
  /// </summary>
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 150000 };
  /// <summary>
  /// settings is what gets written; observed, when present, must match the live snapshot exactly;
  /// expected is the helper's own proxy server string, and expectedBypass its bypass list, treated
  /// as "&lt;local&gt;" when null.
  /// </summary>
  public class Request {
    public ParanoiaProxy.Snapshot settings;
    public ParanoiaProxy.Snapshot observed;
    public string expected;
    public string expectedBypass;
  }

  [DllImport("iphlpapi.dll", SetLastError = true)]
  private static extern uint GetExtendedTcpTable(
      IntPtr table, ref int size, bool sorted, uint family, int tableClass, uint reserved);

  /// <summary>
  /// Counts rules with this exact name that block (Action 0) outbound traffic (Direction 2) for any
  /// protocol (256) with no application or service scope, reading them through the Windows Firewall
  /// COM policy.
  /// </summary>
  private static object FirewallStatus() {
    dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
    int connected = 0, rules = 0;
    try {
      foreach (dynamic rule in policy.Rules) {
        if ((string)rule.Name != "Paranoia Guard - VPN Drop Protection") continue;
        if ((int)rule.Direction != 2 || (int)rule.Action != 0) continue;
        if ((int)rule.Protocol != 256) continue;
        if (!string.IsNullOrEmpty((string)rule.ApplicationName)) continue;
        if (!string.IsNullOrEmpty((string)rule.ServiceName)) continue;
        rules++;
        if ((bool)rule.Enabled) connected++;
      }
      // blocking is true only while a matching rule is enabled; profiles is the count of matching
      // rules, not of firewall profiles.
      return new { blocking = connected > 0, profiles = rules, connected = connected };
    } finally {
      // Runs even when enumeration throws, so the COM reference is released on every path.
      if (Marshal.IsComObject(policy)) Marshal.ReleaseComObject(policy);
    }
  }

  /// <summary>
  /// Lists established TCP connections with a loopback local address, IPv4 first and then IPv6,
  /// stopping after 512 rows.
  /// </summary>
  private static object ReadTcp() {
    const uint AfInet = 2, AfInet6 = 23;
    const int TableOwnerPidAll = 5;
    var rows = new List<object>();
    bool truncated = false;
    var names = new Dictionary<int, string>();
    uint[] families = { AfInet, AfInet6 };
    foreach (uint family in families) {
      int size = 0;
      // The probe call with no buffer should fail with 122 (ERROR_INSUFFICIENT_BUFFER) and fill
      // size; under 4 bytes cannot hold the row count, and the 16 MiB cap bounds the allocation.
      uint first = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TableOwnerPidAll, 0);
      if (first != 122 || size < 4 || size > 16 * 1024 * 1024) continue;
      IntPtr table = Marshal.AllocHGlobal(size);
      try {
        uint second = GetExtendedTcpTable(table, ref size, false, family, TableOwnerPidAll, 0);
        if (second != 0) continue;
        int count = Marshal.ReadInt32(table);
        // Strides follow MIB_TCPROW_OWNER_PID and MIB_TCP6ROW_OWNER_PID; the field offsets below
        // come from the same layouts.
        int stride = family == AfInet ? 24 : 56;
        // Stops a bad count from reading past the buffer: a size of 76 bytes allows at most (76 -
        // 4) / 24 = 3 IPv4 rows.
        if (count < 0 || count > (size - 4) / stride) continue;
        for (int index = 0; index < count; index++) {
          IntPtr row = IntPtr.Add(table, 4 + index * stride);
          int state = Marshal.ReadInt32(row, family == AfInet ? 0 : 48);
          if (state != 5) continue; // MIB_TCP_STATE_ESTAB
          int pid = Marshal.ReadInt32(row, family == AfInet ? 20 : 52);
          string name = null;
          int localPortOffset = family == AfInet ? 8 : 20;
          int remotePortOffset = family == AfInet ? 16 : 44;
          // Ports sit in network byte order, so the first byte is the high byte: bytes 0x1F then
          // 0x90 give 8080.
          int port = (Marshal.ReadByte(row, localPortOffset) << 8)
                   | Marshal.ReadByte(row, localPortOffset + 1);
          int remotePort = (Marshal.ReadByte(row, remotePortOffset) << 8)
                         | Marshal.ReadByte(row, remotePortOffset + 1);
          string local, remote;
          if (family == AfInet) {
            // The raw DWORD is passed on unchanged; IPAddress takes the first octet from its low
            // byte, which matches the in-memory network order on little-endian machines.
            local = new IPAddress(unchecked((uint)Marshal.ReadInt32(row, 4))).ToString();
            remote = new IPAddress(unchecked((uint)Marshal.ReadInt32(row, 12))).ToString();
          } else {
            byte[] address = new byte[16];
            Marshal.Copy(row, address, 0, 16);
            local = new IPAddress(address).ToString();
            Marshal.Copy(IntPtr.Add(row, 24), address, 0, 16);
            remote = new IPAddress(address).ToString();
          }
          if (local != "127.0.0.1" && local != "::1") continue;
          // A lookup that throws (process gone or access refused) caches null, so each pid is
          // looked up at most once.
          if (!names.TryGetValue(pid, out name)) {
            try {
              using (var process = Process.GetProcessById(pid)) name = process.ProcessName + ".exe";
            } catch {}
            names[pid] = name;
          }
          rows.Add(new {
            pid = pid,
            name = name,
            localAddress = local,
            port = port,
            remoteAddress = remote,
            remotePort = remotePort
          });
          // Ends only the row loop; the finally still frees the buffer, and the check after it
          // skips the IPv6 table.
          if (rows.Count >= 512) { truncated = true; break; }
        }
      } finally {
        Marshal.FreeHGlobal(table);
      }
      if (truncated) break;
    }
    return new { connections = rows, truncated = truncated };
  }

  /// <summary>
  /// Null strings pass; set strings must be at most 8192 characters with no NUL, and Flags must not
  /// exceed 15.
  /// </summary>
  private static bool Valid(ParanoiaProxy.Snapshot value) {
    if (value == null || value.Flags > 15) return false;
    foreach (var item in new[] { value.Server, value.Bypass, value.AutoConfig })
      if (item != null && (item.Length > 8192 || item.IndexOf('\0') >= 0)) return false;
    return true;
  }

  /// <summary>
  /// Exact ordinal match of all four fields; both arguments must be non-null.
  /// </summary>
  private static bool Same(ParanoiaProxy.Snapshot a, ParanoiaProxy.Snapshot b) {
    return a.Flags == b.Flags && string.Equals(a.Server, b.Server, StringComparison.Ordinal)
        && string.Equals(a.Bypass, b.Bypass, StringComparison.Ordinal)
        && string.Equals(a.AutoConfig, b.AutoConfig, StringComparison.Ordinal);
  }

  private static object Execute(string operation, Request request,
      Func<ParanoiaProxy.Snapshot> read, Action<ParanoiaProxy.Snapshot> write) {
    // Holding the lock across read, checks and write keeps another lock holder from changing
    // settings in between.
    using (ProxyOwnership.Acquire()) return ExecuteLocked(operation, request, read, write);
  }

  private static object ExecuteLocked(string operation, Request request,
      Func<ParanoiaProxy.Snapshot> read, Action<ParanoiaProxy.Snapshot> write) {
    if (operation == "read") return read();
    if (operation != "enable" && operation != "restore") throw new InvalidOperationException();
    if (request == null || !Valid(request.settings)) throw new InvalidOperationException();
    if (request.observed != null && !Valid(request.observed)) throw new InvalidOperationException();
    ParanoiaProxy.Snapshot live = read();
    // A difference means someone edited the settings after the caller looked, so nothing is
    // written; this applies to enable as well as restore.
    if (request.observed != null && !Same(live, request.observed)) return new { restored = false, externalChange = true };
    if (operation == "restore") {
      // A 0 port makes the expected string invalid; the self-test expects 0 for mismatched ports
      // or a port above 65535.
      if (ProxyOwnership.ExpectedPort(request.expected) == 0) throw new InvalidOperationException();
      if (request.expectedBypass != null && (request.expectedBypass.Length > 8192
          || request.expectedBypass.IndexOf('\0') >= 0)) throw new InvalidOperationException();
      // Restore needs the live server to be owned by the expected proxy and flag bit 2 set.
      if (!ProxyOwnership.OwnsServer(live.Server, request.expected) || (live.Flags & 2) == 0)
        return new { restored = false, externalChange = true };
      // Without an observed snapshot the live state must be exactly what the helper set: same
      // server ignoring case, Flags 3, the expected bypass and no auto-config URL. With observed,
      // the exact match above already stands in for this, which lets the self-test restore Flags
      // 11 with an extra bypass entry.
      if (request.observed == null && (!string.Equals(live.Server, request.expected, StringComparison.OrdinalIgnoreCase)
          || live.Flags != 3 || !string.Equals(live.Bypass, request.expectedBypass ?? "<local>", StringComparison.OrdinalIgnoreCase)
          || !string.IsNullOrEmpty(live.AutoConfig)))
        return new { restored = false, externalChange = true };
    }
    // enable reaches here after only the observed check, with none of the ownership rules.
    write(request.settings);
    return new { restored = true };
  }

  private static void Assert(bool condition) { if (!condition) throw new InvalidOperationException("self-test"); }
  /// <summary>
  /// Runs every case against in-memory read and write delegates, so system settings are never
  /// touched; the writes counter shows which cases wrote.
  /// </summary>
  private static void SelfTest() {
    var snapshot = new ParanoiaProxy.Snapshot {
      Flags = 13, Server = "company.example:8080",
      Bypass = "<local>;*.internal", AutoConfig = "https://company.example/proxy.pac"
    };
    var decoded = Json.Deserialize<ParanoiaProxy.Snapshot>(Json.Serialize(snapshot));
    Assert(Valid(decoded) && decoded.Flags == 13 && decoded.AutoConfig == snapshot.AutoConfig
        && decoded.Bypass == snapshot.Bypass);
    var expectedServer = "http=127.0.0.1:25349;https=127.0.0.1:25349";
    ParanoiaProxy.Snapshot current = new ParanoiaProxy.Snapshot { Flags = 3, Server = expectedServer, Bypass = "<local>" };
    int writes = 0;
    Func<ParanoiaProxy.Snapshot> read = () => current;
    Action<ParanoiaProxy.Snapshot> write = value => { writes++; current = value; };
    var request = new Request { expected = expectedServer, settings = snapshot };
    // Matching state is restored: one write, and current is replaced by the Flags 13 snapshot.
    Assert(Json.Serialize(Execute("restore", request, read, write)) == "{\"restored\":true}" && writes == 1 && current.Flags == 13);
    current = new ParanoiaProxy.Snapshot { Flags = 3, Server = "another.example:8000", Bypass = "<local>" };
    Assert(Json.Serialize(Execute("restore", request, read, write)).Contains("\"externalChange\":true") && writes == 1);
    current = new ParanoiaProxy.Snapshot { Flags = 3, Server = expectedServer, Bypass = "<local>", AutoConfig = "https://new.example/pac" };
    Assert(Json.Serialize(Execute("restore", request, read, write)).Contains("\"externalChange\":true") && writes == 1);
    Assert(!Valid(new ParanoiaProxy.Snapshot { Flags = 16 }) && !Valid(new ParanoiaProxy.Snapshot { Flags = 1, Server = "bad\0value" }));
    bool invalidRejected = false;
    try { Execute("delete", request, read, write); } catch (InvalidOperationException) { invalidRejected = true; }
    Assert(invalidRejected && writes == 1);
    var bypass = "<local>;steampowered.com;*.steampowered.com";
    current = new ParanoiaProxy.Snapshot { Flags = 3, Server = expectedServer, Bypass = bypass };
    request.expectedBypass = bypass;
    Assert(Json.Serialize(Execute("restore", request, read, write)) == "{\"restored\":true}" && writes == 2
        && current.Flags == 13);
    current = new ParanoiaProxy.Snapshot { Flags = 3, Server = expectedServer, Bypass = bypass + ";user.example" };
    Assert(Json.Serialize(Execute("restore", request, read, write)).Contains("\"externalChange\":true") && writes == 2);
    var scoped = "127.0.0.1:25349";
    // The second string expects OwnsServer to accept spacing, uppercase, reversed order and a
    // trailing semicolon.
    foreach (var diagnosticServer in new[] { scoped, " HTTPS = 127.0.0.1:25349 ;http=127.0.0.1:25349;" }) {
      current = new ParanoiaProxy.Snapshot { Flags = 11, Server = diagnosticServer,
        Bypass = "<local>;user.example" };
      request.observed = current;
      Assert(Json.Serialize(Execute("restore", request, read, write)) == "{\"restored\":true}"
          && ReferenceEquals(current, snapshot));
    }
    current = new ParanoiaProxy.Snapshot { Flags = 3, Server = "127.0.0.1:8080", Bypass = "<local>" };
    request.observed = current;
    int externallyChangedWrites = writes;
    Assert(Json.Serialize(Execute("restore", request, read, write)).Contains("\"externalChange\":true")
        && writes == externallyChangedWrites);
    // observed captures the owned state, then current changes, simulating an edit made after the
    // caller read it.
    current = new ParanoiaProxy.Snapshot { Flags = 3, Server = expectedServer, Bypass = "<local>" };
    request.observed = current;
    current = new ParanoiaProxy.Snapshot { Flags = 3, Server = expectedServer, Bypass = "<local>;new-edit" };
    Assert(Json.Serialize(Execute("restore", request, read, write)).Contains("\"externalChange\":true")
        && writes == externallyChangedWrites);
    // enable is refused by the same observed mismatch.
    Assert(Json.Serialize(Execute("enable", request, read, write)).Contains("\"externalChange\":true")
        && writes == externallyChangedWrites);
    Assert(!ProxyOwnership.OwnsServer("http=127.0.0.1:25349;https=other.example:25349", expectedServer));
    Assert(!ProxyOwnership.OwnsServer("http=127.0.0.1:25349;https=127.0.0.1:25349;socks=127.0.0.1:25349", expectedServer));
    Assert(ProxyOwnership.ExpectedPort("http=127.0.0.1:25349;https=127.0.0.1:8080") == 0
        && ProxyOwnership.ExpectedPort("http=127.0.0.1:99999;https=127.0.0.1:99999") == 0);
    // Reached only when every assertion passed; the test count is a fixed literal.
    Console.WriteLine("{\"passed\":true,\"systemSettingsChanged\":false,\"tests\":16}");
  }

  public static int Main(string[] args) {
    // A UTF-8 encoding without BOM keeps the first stdout byte part of the JSON.
    Console.OutputEncoding = new UTF8Encoding(false);
    Console.InputEncoding = Encoding.UTF8;
    try {
      if (args.Length != 1) throw new InvalidOperationException();
      if (args[0] == "--self-test") {
        SelfTest();
        return 0;
      }
      if (args[0] == "--self-test-guardian") {
        ProxyGuardian.SelfTest();
        return 0;
      }
      if (args[0] == "guard") return ProxyGuardian.Run();
      if (args[0] == "read-tcp") {
        Console.WriteLine(Json.Serialize(ReadTcp()));
        return 0;
      }
      if (args[0] == "flush-dns") {
        bool flushed = ParanoiaProxy.FlushDns();
        Console.WriteLine(Json.Serialize(new { flushed = flushed }));
        return flushed ? 0 : 1;
      }
      if (args[0] == "refresh-network") {
        bool notified = ParanoiaProxy.NotifyNetwork();
        // The exit code is 0 whatever either flush or notify returned.
        Console.WriteLine(Json.Serialize(new { adaptersFlushed = ParanoiaProxy.FlushDns(), notified = notified }));
        return 0;
      }
      if (args[0] == "firewall-status") {
        Console.WriteLine(Json.Serialize(FirewallStatus()));
        return 0;
      }
      Request request = null;
      // Every other argument, including unknown operations, reads stdin first; Execute then
      // rejects the unknown ones.
      if (args[0] != "read") {
        string encoded = Console.ReadLine();
        if (encoded == null || encoded.Length > 150000) throw new InvalidOperationException();
        request = Json.Deserialize<Request>(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
      }
      var result = Execute(args[0], request, ParanoiaProxy.Read,
          v => ParanoiaProxy.Write(v.Flags, v.Server, v.Bypass, v.AutoConfig));
      Console.WriteLine(Json.Serialize(result));
      return 0;
    } catch {
      Console.Error.WriteLine("PG_PROXY_OPERATION_FAILED");
      return 1;
    }
  }
}
