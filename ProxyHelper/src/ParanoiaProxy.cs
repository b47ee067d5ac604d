/*
 * Reads and writes a four-entry block of per-connection options through WinINet by handing it an
 * unmanaged array of Option records, and copies query results into a Snapshot. Read and Write each
 * allocate that array with AllocHGlobal and fill it with StructureToPtr. Each then makes its query
 * or set call and frees the array in a finally block, so the array is released even when the call
 * fails and a Win32Exception is thrown. After a successful set, Write sends the same two
 * bufferless notifications that NotifyNetwork sends, and RefreshNetwork adds a DNS resolver cache
 * flush to those.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

public static class ParanoiaProxy
{
    /// <summary>
    /// Header passed by reference to both the query and set calls; Size must hold its own
    /// marshalled size, 32 bytes on 64-bit (4, 4 padding, 8, 4, 4, 8) or 20 on 32-bit. Connection
    /// stays zero here and Items points at Count records.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Options
    {
        public uint Size;
        public IntPtr Connection;
        public uint Count;
        public uint Error;
        public IntPtr Items;
    }

    /// <summary>
    /// The three fields overlap at offset 0, so Value is 8 bytes on any platform, aligned like the
    /// pointer as the native union is. Only one of them is meaningful, depending on the option Id.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Value
    {
        [FieldOffset(0)]
        public uint Number;

        [FieldOffset(0)]
        public IntPtr Text;

        [FieldOffset(0)]
        public System.Runtime.InteropServices.ComTypes.FILETIME Time;
    }

    /// <summary>
    /// Each Option takes 16 bytes on 64-bit and 12 on 32-bit, as the native one does, so four items
    /// need a 64-byte or a 48-byte buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Option
    {
        public uint Id;
        public Value Data;
    }

    /// <summary>
    /// Managed copy of one query: Flags comes from the first record's number, the rest from the
    /// three string records; a string is null when its returned pointer was zero.
    /// </summary>
    public class Snapshot
    {
        public uint Flags;
        public string Server;
        public string Bypass;
        public string AutoConfig;
    }

    /// <summary>
    /// SetLastError lets callers turn a false result into a Win32Exception carrying the native
    /// error code.
    /// </summary>
    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
    private static extern bool Query(IntPtr handle, uint option, ref Options options, ref uint size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool Set(IntPtr handle, uint option, ref Options options, uint size);

    /// <summary>
    /// Same entry point as Set, but with a raw buffer pointer so an option can be sent with no
    /// buffer and length 0.
    /// </summary>
    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool Notify(IntPtr handle, uint option, IntPtr buffer, uint size);

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
    private static extern IntPtr GlobalFree(IntPtr pointer);

    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache", SetLastError = true)]
    private static extern bool DnsFlushResolverCache();

    public static bool FlushDns()
    {
        return DnsFlushResolverCache();
    }

    /// <summary>
    /// Both calls run before the results are combined, so the second is sent even if the first
    /// fails; true only when both succeed.
    /// </summary>
    public static bool NotifyNetwork()
    {
        bool setting = Notify(IntPtr.Zero, 39, IntPtr.Zero, 0);
        bool proxy = Notify(IntPtr.Zero, 37, IntPtr.Zero, 0);
        return setting && proxy;
    }

    /// <summary>
    /// The notification result is dropped, so the return value reports only the DNS flush.
    /// </summary>
    public static bool RefreshNetwork()
    {
        NotifyNetwork();
        return DnsFlushResolverCache();
    }

    public static Snapshot Read()
    {
        // itemSize is 16 on 64-bit, so the four records fill 64 bytes at offsets 0, 16, 32 and 48;
        // each gets only its Id before the query.
        int itemSize = Marshal.SizeOf(typeof(Option));
        Options options = new Options();
        options.Size = (uint)Marshal.SizeOf(typeof(Options));
        options.Count = 4;
        options.Items = Marshal.AllocHGlobal(itemSize * 4);

        uint[] ids = new uint[] { 10, 2, 3, 4 };
        for (int index = 0; index < 4; index++)
        {
            Option option = new Option();
            option.Id = ids[index];
            Marshal.StructureToPtr(option, IntPtr.Add(options.Items, itemSize * index), false);
        }

        try
        {
            uint size = options.Size;
            if (!Query(IntPtr.Zero, 75, ref options, ref size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            Snapshot snapshot = new Snapshot();
            for (int index = 0; index < 4; index++)
            {
                Option option = (Option)Marshal.PtrToStructure(IntPtr.Add(options.Items, itemSize * index), typeof(Option));
                // Records follow the order of ids: index 0 is read as a number, indexes 1 to 3 as
                // string pointers for Server, Bypass and AutoConfig.
                if (index == 0)
                {
                    snapshot.Flags = option.Data.Number;
                    continue;
                }

                string value = Marshal.PtrToStringUni(option.Data.Text);
                if (index == 1) snapshot.Server = value;
                else if (index == 2) snapshot.Bypass = value;
                else snapshot.AutoConfig = value;

                // The string is already copied into managed memory, so its buffer from the query
                // can be released; a zero pointer is skipped.
                if (option.Data.Text != IntPtr.Zero)
                {
                    GlobalFree(option.Data.Text);
                }
            }

            return snapshot;
        }
        finally
        {
            // Frees only the record array, since each returned string was freed inside the loop.
            Marshal.FreeHGlobal(options.Items);
        }
    }

    public static void Write(uint flags, string server, string bypass, string autoConfig)
    {
        // Same layout as Read, but record 0 carries the flags under Id 1 and records 1 to 3 carry
        // Ids 2, 3 and 4 for server, bypass and autoConfig.
        int itemSize = Marshal.SizeOf(typeof(Option));
        Options options = new Options();
        options.Size = (uint)Marshal.SizeOf(typeof(Options));
        options.Count = 4;
        options.Items = Marshal.AllocHGlobal(itemSize * 4);
        string[] values = new string[] { server, bypass, autoConfig };
        IntPtr[] pointers = new IntPtr[3];

        try
        {
            Option flagOption = new Option();
            flagOption.Id = 1;
            flagOption.Data.Number = flags;
            Marshal.StructureToPtr(flagOption, options.Items, false);

            for (int index = 0; index < 3; index++)
            {
                // A null argument becomes a zero pointer; pointers keeps every allocation so the
                // finally can free them even when Set fails.
                pointers[index] = values[index] == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(values[index]);
                Option option = new Option();
                option.Id = (uint)(index + 2);
                option.Data.Text = pointers[index];
                Marshal.StructureToPtr(option, IntPtr.Add(options.Items, itemSize * (index + 1)), false);
            }

            if (!Set(IntPtr.Zero, 75, ref options, options.Size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Sent only after a successful set, and their results are ignored.
            Notify(IntPtr.Zero, 39, IntPtr.Zero, 0);
            Notify(IntPtr.Zero, 37, IntPtr.Zero, 0);
        }
        finally
        {
            // Zero entries are skipped: null arguments, and slots never reached if the loop threw.
            foreach (IntPtr pointer in pointers)
            {
                if (pointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pointer);
                }
            }

            Marshal.FreeHGlobal(options.Items);
        }
    }
}
