using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

public static class ParanoiaProxy
{
    public class Snapshot
    {
        public uint Flags;
        public string Server;
        public string Bypass;
        public string AutoConfig;
    }
    public struct Option
    {
        public uint Id;
        public Value Data;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct Options
    {
        public uint Size;
        public IntPtr Connection;
        public uint Count;
        public uint Error;
        public IntPtr Items;
    }
    [StructLayout(LayoutKind.Explicit)]
    public struct Value
    {
        [FieldOffset(0)] public uint Number;
        [FieldOffset(0)] public IntPtr Text;
        [FieldOffset(0)] public System.Runtime.InteropServices.ComTypes.FILETIME Time;
    }
    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
    static extern bool Query(IntPtr handle, uint option, ref Options options, ref uint size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    static extern bool Set(IntPtr handle, uint option, ref Options options, uint size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    static extern bool Notify(IntPtr handle, uint option, IntPtr buffer, uint size);

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree")] static extern IntPtr GlobalFree(IntPtr pointer);

    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache", SetLastError = true)]
    static extern bool DnsFlushResolverCache();

    public static bool FlushDns()
    {
        return DnsFlushResolverCache();
    }
    public static bool NotifyNetwork()
    {
        bool first = Notify(IntPtr.Zero, 39, IntPtr.Zero, 0);
        bool second = Notify(IntPtr.Zero, 37, IntPtr.Zero, 0);
        return first && second;
    }
    public static bool RefreshNetwork()
    {
        NotifyNetwork();
        return DnsFlushResolverCache();
    }
    public static Snapshot Read()
    {
        int itemSize = Marshal.SizeOf(typeof(Option));
        Options options = new Options {
            Size = (uint)Marshal.SizeOf(typeof(Options)),
            Count = 4, Items = Marshal.AllocHGlobal(itemSize * 4)
        };
        uint[] ids = { 10, 2, 3, 4 }; // flags, server, bypass, auto-config
        for (int i = 0; i < 4; i++) {
            Marshal.StructureToPtr(new Option { Id = ids[i] }, IntPtr.Add(options.Items, itemSize * i), false);
        }
        try {
            uint size = options.Size;
            if (!Query(IntPtr.Zero, 75, ref options, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            Snapshot snapshot = new Snapshot();
            for (int i = 0; i < 4; i++) {
                Option item = (Option)Marshal.PtrToStructure(
                    IntPtr.Add(options.Items, itemSize * i), typeof(Option));
                if (i == 0) { snapshot.Flags = item.Data.Number; continue; }
                string text = Marshal.PtrToStringUni(item.Data.Text);
                if (i == 1) snapshot.Server = text;
                else if (i == 2) snapshot.Bypass = text;
                else snapshot.AutoConfig = text;
                if (item.Data.Text != IntPtr.Zero) GlobalFree(item.Data.Text);
            }
            return snapshot;
        } finally { Marshal.FreeHGlobal(options.Items); }
    }
    public static void Write(uint flags, string server, string bypass, string autoConfig)
    {
        int itemSize = Marshal.SizeOf(typeof(Option));
        Options options = new Options {
            Size = (uint)Marshal.SizeOf(typeof(Options)),
            Count = 4, Items = Marshal.AllocHGlobal(itemSize * 4)
        };
        string[] values = { server, bypass, autoConfig };
        IntPtr[] pointers = new IntPtr[3];
        try {
            Marshal.StructureToPtr(new Option {
                Id = 1, Data = new Value { Number = flags }
            }, options.Items, false);
            for (int i = 0; i < 3; i++) {
                pointers[i] = values[i] == null ? IntPtr.Zero
                    : Marshal.StringToHGlobalUni(values[i]);
                Marshal.StructureToPtr(new Option {
                    Id = (uint)(i + 2), Data = new Value { Text = pointers[i] }
                }, IntPtr.Add(options.Items, itemSize * (i + 1)), false);
            }
            if (!Set(IntPtr.Zero, 75, ref options, options.Size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            Notify(IntPtr.Zero, 39, IntPtr.Zero, 0);
            Notify(IntPtr.Zero, 37, IntPtr.Zero, 0);
        }
        finally {
            foreach (IntPtr pointer in pointers)
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            Marshal.FreeHGlobal(options.Items);
        }
    }
}
