/*
 * Measures TCP connect time to each host and port pair, sending each connection out through a
 * chosen local interface. MeasureAllCore starts one task per host, with a shared semaphore
 * limiting how many run at once, and each task calls Measure. Measure resolves the host and picks
 * the first usable target address, trying IPv4 before IPv6. It then times one or three connects on
 * sockets from CreateSocket and returns the median. Failures and timeouts become null, and the
 * streaming variant also prints each result as it arrives.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

public static class ParanoiaDirectPing
{
    const SocketOptionName UnicastInterface = (SocketOptionName)31;

    public static Socket CreateSocket(IPAddress local, int index)
    {
        Socket s = new Socket(local.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            bool v4 = local.AddressFamily == AddressFamily.InterNetwork;
            // The IPv4 interface index goes through HostToNetworkOrder, while the IPv6 index is
            // passed unchanged; binding to port 0 lets the system pick the local port.
            s.SetSocketOption(v4 ? SocketOptionLevel.IP : SocketOptionLevel.IPv6, UnicastInterface, v4 ? IPAddress.HostToNetworkOrder(index) : index);
            s.Bind(new IPEndPoint(local, 0));
            return s;
        }
        catch
        {
            // Disposed before rethrowing so a half-configured socket never reaches the caller.
            s.Dispose();
            throw;
        }
    }

    static async Task<int?> Measure(string host, int port, string local4, int index4, string local6, int index6, bool fast)
    {
        try
        {
            IPAddress address;
            IPAddress[] addresses;
            if (IPAddress.TryParse(host, out address)) addresses = new[] { address };
            else
            {
                Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(host);
                // If the lookup takes more than 1500 or 2000 ms, the host gets null and the lookup
                // result is ignored.
                if (await Task.WhenAny(lookup, Task.Delay(fast ? 1500 : 2000)) != lookup) return null;
                addresses = await lookup;
            }
            IPAddress target = null, local = null;
            int ifindex = 0;
            foreach (AddressFamily family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
            {
                string localAddress = family == AddressFamily.InterNetwork ? local4 : local6;
                int index = family == AddressFamily.InterNetwork ? index4 : index6;
                // A family is tried only when its index is positive and its local address parses;
                // the filter skips loopback, unspecified, link-local and multicast targets.
                if (index > 0 && IPAddress.TryParse(localAddress, out local))
                    foreach (IPAddress candidate in addresses)
                        if (candidate.AddressFamily == family && !IPAddress.IsLoopback(candidate) && !candidate.Equals(IPAddress.Any) && !candidate.Equals(IPAddress.IPv6Any) && !candidate.IsIPv6LinkLocal && !candidate.IsIPv6Multicast)
                        {
                            target = candidate;
                            ifindex = index;
                            break;
                        }
                // Stopping at the first family with a target means IPv4 wins whenever both
                // families qualify.
                if (target != null) break;
            }
            if (target == null) return null;
            var results = new System.Collections.Generic.List<int>();
            for (int i = 0; i < (fast ? 1 : 3); i++)
            {
                // Each attempt gets a new socket, so one failed or finished connect cannot affect
                // the next.
                using (Socket socket = CreateSocket(local, ifindex))
                {
                    try
                    {
                        Stopwatch time = Stopwatch.StartNew();
                        Task connect = Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, new IPEndPoint(target, port), null);
                        if (await Task.WhenAny(connect, Task.Delay(fast ? 900 : 1500)) != connect)
                        {
                            // Disposing aborts the pending connect, and awaiting it observes the
                            // resulting exception so the attempt can be skipped quietly.
                            socket.Dispose();
                            try { await connect; } catch { }
                            continue;
                        }
                        await connect;
                        // The elapsed time is rounded and kept at 1 ms or more, so a success never
                        // reads as 0.
                        results.Add(Math.Max(1, (int)Math.Round(time.Elapsed.TotalMilliseconds)));
                    }
                    catch { }
                }
            }
            if (results.Count == 0) return null;
            results.Sort();
            // Median after sorting: [12, 15, 40] gives index 1, which is 15; [12, 15] also gives
            // index 1, which is the upper value 15.
            return results[results.Count / 2];
        }
        catch { return null; }
    }

    public static int?[] MeasureAll(string[] hosts, int[] ports, string local4, int index4, string local6, int index6, bool fast)
    {
        return MeasureAllCore(hosts, ports, local4, index4, local6, index6, fast, false);
    }

    public static int?[] MeasureAllStreaming(string[] hosts, int[] ports, string local4, int index4, string local6, int index6, bool fast)
    {
        return MeasureAllCore(hosts, ports, local4, index4, local6, index6, fast, true);
    }

    static int?[] MeasureAllCore(string[] hosts, int[] ports, string local4, int index4, string local6, int index6, bool fast, bool stream)
    {
        // At most 8 (fast) or 6 measurements run at the same time.
        SemaphoreSlim limit = new SemaphoreSlim(fast ? 8 : 6);
        Task<int?>[] tasks = new Task<int?>[hosts.Length];
        for (int i = 0; i < hosts.Length; i++)
        {
            string host = hosts[i];
            int port = ports[i];
            // A per-iteration copy, so each delegate reports its own position rather than the
            // final loop value.
            int ordinal = i;
            tasks[i] = Task.Run(async delegate
            {
                await limit.WaitAsync();
                try
                {
                    int? ping = await Measure(host, port, local4, index4, local6, index6, fast);
                    if (stream)
                    {
                        // Lines look like {"index":3,"ping":42} and appear in completion order,
                        // not input order.
                        Console.WriteLine("{\"index\":" + ordinal + ",\"ping\":" + (ping.HasValue ? ping.Value.ToString() : "null") + "}");
                        Console.Out.Flush();
                    }
                    return ping;
                }
                finally { limit.Release(); }
            });
        }
        // Tasks still running after 5000 or 12000 ms leave null in their slot but are not
        // cancelled.
        Task.WaitAll(tasks, fast ? 5000 : 12000);
        int?[] results = new int?[hosts.Length];
        for (int i = 0; i < tasks.Length; i++)
        {
            if (tasks[i].Status == TaskStatus.RanToCompletion) results[i] = tasks[i].Result;
        }
        return results;
    }
}
