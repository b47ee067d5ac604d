/*
 * Watches the process that set a loopback proxy and puts the user's proxy settings back when that
 * process goes away or its listener stops answering. Run reads one Base64 JSON request from
 * standard input, checks the parent process, prints a ready line and then polls once a second.
 * Meanwhile a background thread waits for a "disarm" line on the same input. Any of these leads to
 * TryRestore and Restore: the parent ends, the control stream closes or carries an invalid line,
 * or the expected port refuses three probes in a row. Restore rewrites the settings under the
 * shared ownership mutex, and only if they did not change in the meantime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ProxyGuardian {
    private static readonly JavaScriptSerializer Json=new JavaScriptSerializer { MaxJsonLength=60000, RecursionLimit=12 };
    /// <summary>
    /// Each is set once to 1 by the listener thread and polled by the main loop through
    /// Interlocked; disarmed is always written before pipeClosed.
    /// </summary>
    private static int disarmed,pipeClosed;

    /// <summary>
    /// settings is what gets written back and expected is the loopback server pair the guardian
    /// owns. A live bypass list other than expectedBypass counts as a user edit.
    /// </summary>
    internal class Request {
        public ParanoiaProxy.Snapshot settings;
        public string expected;
        public string expectedBypass;
        public string parentExecutable;
        public string nonce;
        public int parentPid;
    }

    /// <summary>
    /// Rejects flags above the low four bits, and text fields longer than 8192 characters or
    /// containing NUL.
    /// </summary>
    private static bool Valid(ParanoiaProxy.Snapshot s) {
        return s!=null && s.Flags<=15 && ValidText(s.Server) && ValidText(s.Bypass) && ValidText(s.AutoConfig);
    }
    private static bool ValidText(string s) { return s==null || (s.Length<=8192 && s.IndexOf('\0')<0); }
    internal static bool Same(ParanoiaProxy.Snapshot a,ParanoiaProxy.Snapshot b) {
        return a.Flags==b.Flags && a.Server==b.Server && a.Bypass==b.Bypass && a.AutoConfig==b.AutoConfig;
    }
    /// <summary>
    /// Owned means the manual-proxy bit is set and Server names the expected port in a form that
    /// OwnsServer accepts.
    /// </summary>
    private static bool Owned(ParanoiaProxy.Snapshot s,Request request) {
        return (s.Flags&2)!=0 && ProxyOwnership.OwnsServer(s.Server,request.expected);
    }
    private static int SavedLoopbackPort(string server) {
        if(server==null || server.Length>8192) return 0;
        Match match=Regex.Match(server.Trim(),@"^(?:(?:http|https)\s*=\s*)?127\.0\.0\.1:(\d{1,5})",RegexOptions.IgnoreCase);
        int saved;
        if(!match.Success || !int.TryParse(match.Groups[1].Value,out saved) || saved<1 || saved>65535) return 0;
        if(!ProxyOwnership.OwnsServer(server,"http=127.0.0.1:"+saved+";https=127.0.0.1:"+saved)) return 0;
        return saved;
    }
    // Three samples at the accepted one-second cadence reject connection/reset
    // glitches without giving ordinary network shutdown unlimited latency.
    private static bool NeedsRestore(bool parentEnded,bool controlClosed,bool owned,bool? listener,ref int failures) {
        if(parentEnded || controlClosed) return true;
        failures=owned && listener==false ? failures+1 : 0;
        return failures>=3;
    }

    /// <summary>
    /// A line longer than limit before its LF throws InvalidDataException. End of input returns the
    /// partial line, or null if nothing was read.
    /// </summary>
    private static string ReadLine(int limit) {
        StringBuilder line=new StringBuilder();
        int value;
        while((value=Console.In.Read())>=0) {
            if(value==10) return line.ToString().TrimEnd('\r');
            if(line.Length>=limit) throw new InvalidDataException();
            line.Append((char)value);
        }
        return line.Length==0 ? null : line.ToString();
    }

    // connect() completion means the exact tunnel endpoint is owned by some
    // software. Only a refused connection counts as a closed listener.
    internal static bool? PortOpen(int port) {
        return PortOpen(port,500);
    }
    /// <summary>
    /// Null comes back for timeouts outside 1..10000 ms, for a wait that runs out and for any error
    /// other than a refusal, so only a definite refusal gives false.
    /// </summary>
    internal static bool? PortOpen(int port,int timeoutMilliseconds) {
        if(timeoutMilliseconds<1 || timeoutMilliseconds>10000) return null;
        try {
            using(TcpClient client=new TcpClient(AddressFamily.InterNetwork)) {
                IAsyncResult pending=client.BeginConnect(IPAddress.Loopback,port,null,null);
                try {
                    if(!pending.AsyncWaitHandle.WaitOne(timeoutMilliseconds)) return null;
                    client.EndConnect(pending);
                    return true;
                } finally {
                    pending.AsyncWaitHandle.Close();
                }
            }
        } catch(SocketException e) {
            return e.SocketErrorCode==SocketError.ConnectionRefused ? false : (bool?)null;
        } catch { return null; }
    }

    /// <summary>
    /// Starts from the saved settings. With PAC live (bit 4 or an AutoConfig URL), it keeps the
    /// live PAC data and bypass and only turns manual off and direct on, so live Flags 7 become 5.
    /// </summary>
    private static ParanoiaProxy.Snapshot Target(ParanoiaProxy.Snapshot current,Request request,Func<int,bool?> probe) {
        ParanoiaProxy.Snapshot desired=request.settings;
        ParanoiaProxy.Snapshot target=new ParanoiaProxy.Snapshot {
            Flags=desired.Flags,
            Server=desired.Server,
            Bypass=desired.Bypass,
            AutoConfig=desired.AutoConfig
        };
        if((current.Flags&4)!=0 || !string.IsNullOrEmpty(current.AutoConfig)) {
            // Windows ignores the manual fallback while PAC is enabled. Do not
            // create a pair of hidden manual settings when PAC later turns off.
            return new ParanoiaProxy.Snapshot {
                Flags=(current.Flags & ~(uint)2) | 1,
                Server=null,
                Bypass=current.Bypass,
                AutoConfig=current.AutoConfig
            };
        }
        if((target.Flags&2)!=0) {
            // Preserve the user's manual proxy if loopback ownership cannot be
            // positively confirmed or a sampled port is still listening.
            int savedPort=SavedLoopbackPort(target.Server);
            // Saved settings that already point at the guardian's own endpoint would bring the
            // dead proxy back, so the manual bit is cleared along with Server.
            if(ProxyOwnership.OwnsServer(target.Server,request.expected)) {
                target.Flags=(target.Flags&~(uint)2)|1;
                target.Server=null;
            } else if(savedPort!=0 && (target.Flags&4)==0) {
                bool? open=probe(savedPort);
                if(open==false) target.Flags=(target.Flags&~(uint)2)|1;
            }
        }
        // Bit 8 of the live settings is carried over rather than lost.
        if((current.Flags&8)!=0) target.Flags|=8;
        // The comparison ignores case and uses "<local>" when expectedBypass is null. A live list
        // that differs survives the restore.
        if(!string.Equals(current.Bypass,request.expectedBypass??"<local>",StringComparison.OrdinalIgnoreCase))
            target.Bypass=current.Bypass;
        return target;
    }

    /// <summary>
    /// The mutex covers the whole read, check, write and verify sequence. Acquire throws
    /// TimeoutException after 5 seconds, which TryRestore catches and retries.
    /// </summary>
    internal static bool Restore(Request request,Func<ParanoiaProxy.Snapshot> read,
                                 Action<ParanoiaProxy.Snapshot> write,Func<int,bool?> probe) {
        using(ProxyOwnership.Acquire()) return RestoreLocked(request,read,write,probe);
    }
    private static bool RestoreLocked(Request request,Func<ParanoiaProxy.Snapshot> read,
                                 Action<ParanoiaProxy.Snapshot> write,Func<int,bool?> probe) {
        ParanoiaProxy.Snapshot before=read();
        if(!Valid(before) || !Owned(before,request)) return false;
        ParanoiaProxy.Snapshot target=Target(before,request,probe);
        // Another process or deliberate user edit made the loopback proxy
        // authoritative during the probe window. Leave that newer state intact.
        if(!Same(before,read())) return false;
        write(target);
        // A write that leaves the loopback proxy in place still counts as failure, so success
        // needs a reread that is valid and no longer owned.
        ParanoiaProxy.Snapshot after=read();
        return Valid(after) && !Owned(after,request);
    }

    internal static int Run() {
        string base64=ReadLine(80000);
        if(base64==null) return 2;
        Request request=Json.Deserialize<Request>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        int expectedPort=request==null ? 0 : ProxyOwnership.ExpectedPort(request.expected);
        // Returns exit code 2 unless all of these hold: expected yields a port, the settings and
        // bypass are valid, the pid is positive, the nonce is 32 lowercase hex characters and the
        // executable path is rooted.
        if(expectedPort==0 || !Valid(request.settings) || !ValidText(request.expectedBypass) || request.parentPid<1
           || !Regex.IsMatch(request.nonce??"",@"^[a-f0-9]{32}$")
           || !Path.IsPathRooted(request.parentExecutable)) return 2;

        DateTime parentStart;
        // The module path check catches a pid that now belongs to another program. The saved start
        // time later shows whether the pid has been reused.
        using(Process parent=Process.GetProcessById(request.parentPid)) {
            if(parent.HasExited || !string.Equals(parent.MainModule.FileName,request.parentExecutable,StringComparison.OrdinalIgnoreCase)) return 2;
            parentStart=parent.StartTime.ToUniversalTime();
            // The thread ends on the first line it reads: "disarm" sets disarmed, and anything
            // else throws and is swallowed. Either outcome, and end of input too, sets pipeClosed
            // in finally.
            Thread listenForDisarm=new Thread(() => {
                try {
                    string line;
                    while((line=ReadLine(32))!=null) {
                        if(line=="disarm") { Interlocked.Exchange(ref disarmed,1); return; }
                        throw new InvalidDataException();
                    }
                } catch { }
                finally { Interlocked.Exchange(ref pipeClosed,1); }
            });
            listenForDisarm.IsBackground=true;
            listenForDisarm.Start();
            Console.WriteLine("PG_GUARD_READY:"+request.nonce);
            Console.Out.Flush();

            int listenerFailures=0;
            while(Interlocked.CompareExchange(ref disarmed,0,0)==0) {
                bool parentEnded=false;
                try { parentEnded=parent.HasExited || parent.StartTime.ToUniversalTime()!=parentStart; }
                catch { parentEnded=true; }
                bool controlClosed=Interlocked.CompareExchange(ref pipeClosed,0,0)!=0;
                // Because disarmed is written before pipeClosed, checking it after reading
                // pipeClosed keeps a disarm from being taken for a lost pipe.
                if(Interlocked.CompareExchange(ref disarmed,0,0)!=0) return 0;
                if((parentEnded || controlClosed) && NeedsRestore(parentEnded,controlClosed,false,null,ref listenerFailures)) {
                    TryRestore(request); return 0;
                }
                ParanoiaProxy.Snapshot current=ParanoiaProxy.Read();
                if(Owned(current,request)) {
                    bool? open=PortOpen(expectedPort);
                    // The probe can take up to 500 ms, so disarm is checked again before acting on
                    // its result.
                    if(Interlocked.CompareExchange(ref disarmed,0,0)!=0) return 0;
                    if(NeedsRestore(false,false,true,open,ref listenerFailures)) {
                        TryRestore(request); return 0;
                    }
                } else listenerFailures=0;
                Thread.Sleep(1000);
            }
        }
        return 0;
    }

    /// <summary>
    /// Makes up to three attempts. Success flushes DNS and prints PG_GUARD_RESTORED. A failed
    /// Restore whose reread shows the settings are no longer owned returns quietly, and an
    /// exception waits 100 ms before the next try. PG_GUARD_RESTORE_FAILED is printed only when all
    /// three attempts fail.
    /// </summary>
    private static void TryRestore(Request request) {
        for(int attempt=0;attempt<3;attempt++) {
            try {
                if(Restore(request,ParanoiaProxy.Read,
                           s => ParanoiaProxy.Write(s.Flags,s.Server,s.Bypass,s.AutoConfig),
                           PortOpen)) {
                    ParanoiaProxy.FlushDns();
                    Console.WriteLine("PG_GUARD_RESTORED"); Console.Out.Flush(); return;
                }
                if(!Owned(ParanoiaProxy.Read(),request)) {
                    return;
                }
            } catch { Thread.Sleep(100); }
        }
        Console.WriteLine("PG_GUARD_RESTORE_FAILED"); Console.Out.Flush();
    }

    /// <summary>
    /// Checks NeedsRestore and Restore using in-memory snapshots and stub delegates, never reading
    /// or writing ParanoiaProxy, although Restore still takes the real mutex. It throws on the
    /// first mismatch and otherwise prints the number of checks passed.
    /// </summary>
    internal static void SelfTest() {
        Request request=new Request {
            expected="http=127.0.0.1:25349;https=127.0.0.1:25349",
            expectedBypass="<local>",
            settings=new ParanoiaProxy.Snapshot { Flags=1,Server=null,Bypass=null,AutoConfig=null }
        };
        int tests=0;
        int listenerFailures=0;
        // One transient false edge is insufficient, but true resets the streak
        // and every third consecutive false sample still fail-closes.
        if(NeedsRestore(false,false,true,false,ref listenerFailures) ||
           NeedsRestore(false,false,true,false,ref listenerFailures) ||
           !NeedsRestore(false,false,true,false,ref listenerFailures))
            throw new Exception("Listener threshold");
        tests++;
        NeedsRestore(false,false,true,null,ref listenerFailures);
        if(listenerFailures!=0) throw new Exception("Unknown listener");
        tests++;
        if(!NeedsRestore(true,false,false,null,ref listenerFailures) ||
           !NeedsRestore(false,true,false,null,ref listenerFailures))
            throw new Exception("Parent lifetime");
        tests++;
        for(int i=0;i<8;i++) if(NeedsRestore(false,false,false,false,ref listenerFailures)) throw new Exception("Foreign proxy");
        tests++;
        string[] variants={"own","foreign","pac","edit","race","saved-own","saved-open","saved-closed","saved-plain","saved-unknown"};
        ParanoiaProxy.Snapshot unchanged=new ParanoiaProxy.Snapshot { Flags=3,Server=request.expected,Bypass="<local>",AutoConfig=null };
        foreach(string variant in variants) {
            ParanoiaProxy.Snapshot current=new ParanoiaProxy.Snapshot { Flags=3,Server=request.expected,Bypass="<local>",AutoConfig=null };
            int writes=0;
            request.settings=new ParanoiaProxy.Snapshot { Flags=1,Server=null,Bypass=null,AutoConfig=null };
            if(variant=="foreign") current.Server="127.0.0.1:9999";
            if(variant=="pac") { current.Flags=7; current.AutoConfig="https://company.example/proxy.pac"; }
            if(variant=="edit") current.Bypass="<local>;user.example";
            if(variant.StartsWith("saved-")) {
                request.settings.Flags=3;
                request.settings.Server=variant=="saved-own" ? request.expected
                    : "http=127.0.0.1:9999;https=127.0.0.1:9999";
            }
            if(variant=="saved-plain") request.settings.Server="127.0.0.1:9999";
            int reads=0;
            // In race, the second read is the recheck in RestoreLocked and returns another
            // snapshot, so Same fails before any write.
            bool ok=Restore(request,
              () => { reads++; return variant=="race" && reads==2 ? new ParanoiaProxy.Snapshot { Flags=1 } : current; },
              s => { current=s; writes++; },
              port => variant=="saved-open" ? true : variant=="saved-unknown" ? (bool?)null : false);
            bool expectedOk=variant!="foreign" && variant!="race";
            if(ok!=expectedOk || writes!=(expectedOk?1:0)) throw new Exception("Guardian test: "+variant);
            tests++;
            if(expectedOk) {
                if(variant=="pac" && (current.AutoConfig==null || (current.Flags&4)==0)) throw new Exception("PAC changed");
                if(variant=="edit" && current.Bypass!="<local>;user.example") throw new Exception("Bypass changed");
                // The probe stub answers true for saved-open and null for saved-unknown, so only
                // those two keep the saved manual bit.
                bool savedRemains=variant=="saved-open" || variant=="saved-unknown";
                if(((current.Flags&2)!=0)!=savedRemains) throw new Exception("Saved proxy lost");
                tests++;
            }
        }
        // A successful write followed by loss of exclusive ownership is failure,
        // not a successful disconnect. The outer owner restarts a guardian.
        request.settings=new ParanoiaProxy.Snapshot {Flags=1};
        if(Restore(request,() => unchanged,s => { },port => false))
            throw new Exception("Unconfirmed write reported successful");
        tests++;
        Console.WriteLine("{\"passed\":true,\"systemSettingsChanged\":false,\"tests\":"+tests+"}");
    }
}
