/*
 * Decides whether a proxy server string is the guardian's loopback endpoint, and serializes proxy
 * changes between processes of one user through a named mutex.
 */
using System;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

public static class ProxyOwnership {
    /// <summary>
    /// Waits up to 5 seconds, and an abandoned mutex counts as acquired. On timeout or error the
    /// mutex is disposed and the exception rethrown. The lease must be disposed on the acquiring
    /// thread, since only the owning thread can release a Mutex.
    /// </summary>
    public static IDisposable Acquire() {
        string sid=WindowsIdentity.GetCurrent().User.Value;
        Mutex mutex=new Mutex(false,"Local\\ParanoiaGuardProxySettings-"+sid);
        bool locked=false;
        try {
            try {
                locked=mutex.WaitOne(5000);
            } catch(AbandonedMutexException) {
                locked=true;
            }
            if(!locked) throw new TimeoutException("Proxy settings are busy.");
            return new Lease(mutex);
        } catch {
            mutex.Dispose();
            throw;
        }
    }

    public static int ExpectedPort(string expected) {
        if(expected==null) return 0;
        // The \1 backreference demands the same digits twice. Any other shape, or a port outside
        // 1..65535, gives 0.
        Match match=Regex.Match(expected,@"^http=127\.0\.0\.1:(\d{1,5});https=127\.0\.0\.1:\1$");
        int port;
        if(!match.Success || !int.TryParse(match.Groups[1].Value,out port) || port<=0 || port>65535) return 0;
        return port;
    }

    public static bool OwnsServer(string server,string expected) {
        int port=ExpectedPort(expected);
        if(port==0 || server==null || server.Length>8192) return false;
        string value=server.Trim().TrimEnd(';');
        string[] parts=value.Split(';');
        bool hasHttp=false,hasHttps=false;
        foreach(string rawPart in parts) {
            Match match=Regex.Match(rawPart.Trim(),@"^(?:(http|https)\s*=\s*)?127\.0\.0\.1:(\d{1,5})$",RegexOptions.IgnoreCase);
            int actual;
            if(!match.Success || !int.TryParse(match.Groups[2].Value,out actual) || actual!=port) return false;
            string scheme=match.Groups[1].Value.ToLowerInvariant();
            if(scheme=="") {
                return parts.Length==1;
            } else if(scheme=="http") {
                if(hasHttp) return false;
                hasHttp=true;
            } else {
                if(hasHttps) return false;
                hasHttps=true;
            }
        }
        return parts.Length==2 && hasHttp && hasHttps;
    }

    private sealed class Lease:IDisposable {
        private Mutex mutex;
        public Lease(Mutex value) { mutex=value; }
        public void Dispose() {
            Mutex value=mutex;
            if(value==null) return;
            mutex=null;
            try { value.ReleaseMutex(); }
            finally { value.Dispose(); }
        }
    }
}
