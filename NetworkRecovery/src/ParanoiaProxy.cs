/*
 * Reads and replaces the current user's per-connection proxy settings through WinINet, and asks
 * the system to reload network settings and clear its DNS resolver cache. Read and Write each
 * build an Options header that points at an unmanaged array of four Option records placed one
 * after another. They pass that header to the WinINet option calls and free the array in a finally
 * block. Read returns a flags word and three strings as a Snapshot, and Write takes the same four
 * kinds of value.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

public static class ParanoiaProxy {
    public class Snapshot {
        public uint Flags;
        public string Server;
        public string Bypass;
        public string AutoConfig;
    }

    const uint PerConnectionOption=75, SettingsChanged=39, Refresh=37, Empty=0, FlagsUi=10, ServerId=2, BypassId=3, AutoConfigId=4;

    [DllImport("wininet.dll", SetLastError=true)]
    static extern bool InternetQueryOptionW(IntPtr handle, uint option, ref Options options, ref uint size);
    [DllImport("wininet.dll", SetLastError=true)]
    static extern bool InternetSetOptionW(IntPtr handle, uint option, ref Options options, uint size);
    [DllImport("wininet.dll", SetLastError=true)]
    static extern bool InternetSetOptionW(IntPtr handle, uint option, IntPtr buffer, uint size);
    [DllImport("kernel32.dll")]
    static extern IntPtr GlobalFree(IntPtr pointer);
    [DllImport("dnsapi.dll", SetLastError=true)]
    static extern bool DnsFlushResolverCache();

    public static bool FlushDns() {
        return DnsFlushResolverCache();
    }

    /// <summary>
    /// Both notifications are always sent, even if the first one fails, and the result is true only
    /// when both succeed.
    /// </summary>
    public static bool NotifyNetwork() {
        bool settings=InternetSetOptionW(IntPtr.Zero, SettingsChanged, IntPtr.Zero, Empty);
        bool connections=InternetSetOptionW(IntPtr.Zero, Refresh, IntPtr.Zero, Empty);
        return settings && connections;
    }

    /// <summary>
    /// The result of NotifyNetwork is discarded, so the return value reflects only the DNS cache
    /// flush.
    /// </summary>
    public static bool RefreshNetwork() {
        NotifyNetwork();
        return DnsFlushResolverCache();
    }

    /// <summary>
    /// The query fills each record in place. Slot 0 carries a number, and slots 1 to 3 carry string
    /// pointers that WinINet allocates. This method copies those strings into managed strings and
    /// releases each pointer with GlobalFree.
    /// </summary>
    public static Snapshot Read() {
        int size=Marshal.SizeOf(typeof(Option));
        Options options=new Options {
            Size=(uint)Marshal.SizeOf(typeof(Options)),
            Count=4,
            Items=Marshal.AllocHGlobal(size*4)
        };
        uint[] ids=new uint[] {FlagsUi,ServerId,BypassId,AutoConfigId};
        // Each record is written with only its Id set, so the query knows which value to return in
        // that slot. The order of the ids fixes the slot indices used below.
        for (int i=0;i<4;i++) Marshal.StructureToPtr(new Option { Id=ids[i] }, IntPtr.Add(options.Items, size*i), false);
        try {
            uint bufferSize=options.Size;
            // bufferSize starts at the header size and is passed by reference.
            if (!InternetQueryOptionW(IntPtr.Zero, PerConnectionOption, ref options, ref bufferSize)) throw new Win32Exception(Marshal.GetLastWin32Error());
            Snapshot state=new Snapshot();
            for (int i=0;i<4;i++) {
                Option option=(Option)Marshal.PtrToStructure(IntPtr.Add(options.Items, size*i), typeof(Option));
                if (i==0) {
                    state.Flags=option.Data.Number;
                    continue;
                }
                // A zero pointer gives a null string, so values that are not set come back as
                // null.
                string text=Marshal.PtrToStringUni(option.Data.Text);
                if (i==1) state.Server=text;
                else if (i==2) state.Bypass=text;
                else state.AutoConfig=text;
                if (option.Data.Text!=IntPtr.Zero) GlobalFree(option.Data.Text);
            }
            return state;
        } finally {
            // This runs on success and failure alike, so the record array is not leaked when the
            // query throws.
            Marshal.FreeHGlobal(options.Items);
        }
    }

    /// <summary>
    /// Null strings are sent as zero pointers. The string copies live in HGlobal memory owned by
    /// this method and are freed after the call, whether or not it succeeded.
    /// </summary>
    public static void Write(uint flags, string server, string bypass, string autoConfig) {
        int size=Marshal.SizeOf(typeof(Option));
        Options options=new Options {
            Size=(uint)Marshal.SizeOf(typeof(Options)),
            Count=4,
            Items=Marshal.AllocHGlobal(size*4)
        };
        string[] values=new string[] {server,bypass,autoConfig};
        IntPtr[] texts=new IntPtr[3];
        try {
            Marshal.StructureToPtr(new Option { Id=1, Data=new Value { Number=flags } }, options.Items, false);
            for (int i=0;i<3;i++) {
                texts[i]=values[i]==null ? IntPtr.Zero : Marshal.StringToHGlobalUni(values[i]);
                // Ids count up from ServerId: i=0 gives 2, i=1 gives 3 and i=2 gives 4, matching
                // BypassId and AutoConfigId. Record i goes into slot i+1, after the flags record.
                Marshal.StructureToPtr(new Option { Id=(uint)(i+ServerId), Data=new Value { Text=texts[i] } }, IntPtr.Add(options.Items, size*(i+1)), false);
            }
            if (!InternetSetOptionW(IntPtr.Zero, PerConnectionOption, ref options, options.Size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The change notifications are sent only after a successful set, and their results are
            // ignored.
            InternetSetOptionW(IntPtr.Zero, SettingsChanged, IntPtr.Zero, Empty);
            InternetSetOptionW(IntPtr.Zero, Refresh, IntPtr.Zero, Empty);
        } finally {
            foreach (IntPtr text in texts) if (text!=IntPtr.Zero) Marshal.FreeHGlobal(text);
            Marshal.FreeHGlobal(options.Items);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Options {
        public uint Size;
        public IntPtr Connection;
        public uint Count;
        public uint Error;
        public IntPtr Items;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Option {
        public uint Id;
        public Value Data;
    }

    /// <summary>
    /// Number and Text share offset zero, so which member holds a valid value depends on the
    /// record's Id.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Value {
        [FieldOffset(0)] public uint Number;
        [FieldOffset(0)] public IntPtr Text;
        /// <summary>
        /// The two-word FILETIME makes this union 8 bytes wide on both 32-bit and 64-bit, aligned
        /// like the pointer, so Option keeps its native size even though Time is never read.
        /// </summary>
        [FieldOffset(0)] public System.Runtime.InteropServices.ComTypes.FILETIME Time;
    }
}
