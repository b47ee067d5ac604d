using System;
using System.Linq;

// Measures direct TCP connect times with ParanoiaDirectPing:
// Example.exe LOCAL4 INDEX4 LOCAL6 INDEX6 HOST:PORT [HOST:PORT ...]
public static class Example
{
    public static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: Example.exe LOCAL4 INDEX4 LOCAL6 INDEX6 HOST:PORT [HOST:PORT ...]");
            return 2;
        }
        string[] targets = args.Skip(4).ToArray();
        string[] hosts = targets.Select(t => t.Substring(0, t.LastIndexOf(':'))).ToArray();
        int[] ports = targets.Select(t => int.Parse(t.Substring(t.LastIndexOf(':') + 1))).ToArray();
        int?[] results = ParanoiaDirectPing.MeasureAllStreaming(hosts, ports, args[0], int.Parse(args[1]), args[2], int.Parse(args[3]), false);
        for (int i = 0; i < targets.Length; i++)
            Console.WriteLine(targets[i] + ": " + (results[i].HasValue ? results[i] + " ms" : "no result"));
        return 0;
    }
}
