using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DamageInsight.Crash
{
    /// <summary>The main thread's stack at the moment of a detected game freeze:
    ///   the thread is suspended, its instruction and stack pointers are read
    ///   from its context and a part of its stack is copied; then the thread is
    ///   resumed and every pointer in the copy that falls into Mono JIT code or
    ///   an executable section of a loaded module is named as a frame.</summary>
    internal static class MainThreadStack
    {
        private const uint ThreadSuspendResume = 0x0002, ThreadGetContext = 0x0008, ThreadQueryInformation = 0x0040;
        private const uint ContextAmd64 = 0x00100000;
        private const uint ContextFull = ContextAmd64 | 0x3; // CONTEXT_CONTROL | CONTEXT_INTEGER
        private const int ContextSize = 1232;            // the width of an AMD64 CONTEXT
        private const int ContextFlagsOffset = 48;       // CONTEXT.ContextFlags
        private const int RspOffset = 152, RipOffset = 248;
        /// <summary>How much stack is copied and read as return-address candidates.</summary>
        private const int StackCopyBytes = 64 * 1024;
        private const int MaxLines = 40;

        /// <summary>The main thread's handle (suspend/resume, context), taken at
        ///   startup; zero when it could not be opened.</summary>
        private static IntPtr _thread;
        private static uint _threadId;
        /// <summary>True once a capture has timed out, so none is tried again.</summary>
        private static volatile bool _broken;
        private static IntPtr _context;
        private static IntPtr _contextBlock;
        private static UIntPtr _querySize;
        private static readonly byte[] Stack = new byte[StackCopyBytes];
        private static readonly MemoryBasicInformation[] Query = new MemoryBasicInformation[1];

        /// <summary>Opens the handle and allocates the buffers on the calling (main)
        ///   thread, once, so that a capture allocates nothing of its own. Only on
        ///   64-bit Windows. On failure the handle is dropped and a warning
        ///   logged.</summary>
        public static void Init()
        {
            // Returns at once on 32-bit processes, other platforms, or when a handle is already
            // open.
            if (IntPtr.Size != 8 || Environment.OSVersion.Platform != PlatformID.Win32NT || _thread != IntPtr.Zero)
                return;
            try
            {
                _threadId = GetCurrentThreadId();
                // Requests exactly the rights a capture needs: suspend/resume, context read and
                // thread query.
                _thread = OpenThread(ThreadSuspendResume | ThreadGetContext | ThreadQueryInformation, false, _threadId);
                if (_thread == IntPtr.Zero)
                    return;
                // The 16 spare bytes allow rounding up to the 16-byte alignment an AMD64 CONTEXT
                // needs. Example: a block at 0x1008 gives a context at 0x1010.
                _contextBlock = Marshal.AllocHGlobal(ContextSize + 16);
                _context = new IntPtr((_contextBlock.ToInt64() + 15) & ~15L);
                _querySize = (UIntPtr)(uint)Marshal.SizeOf(typeof(MemoryBasicInformation));
                // GetThreadContext fills only the register groups named in ContextFlags.
                Marshal.WriteInt32(_context, ContextFlagsOffset, unchecked((int)ContextFull));
                // Warms up the calls a capture makes, so none of them is first
                // used while the main thread is suspended.
                GetThreadContext(IntPtr.Zero, _context);
                SuspendThread(IntPtr.Zero);
                ResumeThread(IntPtr.Zero);
                VirtualQuery(_context, Query, _querySize);
                System.Runtime.InteropServices.Marshal.Copy(_context, Stack, 0, 16);
                Marshal.ReadInt64(_context, RspOffset);
                long rspProbe = Math.Min(((IntPtr)Query[0].BaseAddress).ToInt64() +
                    (long)Query[0].RegionSize.ToUInt64(), 1L);
                if (rspProbe == long.MinValue)
                    Plugin.Log?.LogInfo("[Freeze] -");
            }
            catch (Exception e)
            {
                _thread = IntPtr.Zero;
                Plugin.Log?.LogWarning("[Freeze] the main thread's stack can't be read in a freeze: " + e.Message);
            }
        }

        /// <summary>The captured stack, read on a worker thread; "" when it can't
        ///   be read (not initialised, an earlier timeout, or called on the main
        ///   thread itself), a note line when the read failed or timed out.</summary>
        public static string Capture(int timeoutMs)
        {
            if (_thread == IntPtr.Zero || _broken || GetCurrentThreadId() == _threadId)
                return "";
            string result = null;
            // A worker does the reading so that a hang can be abandoned after timeoutMs. result is
            // read only after Join returns true.
            var worker = new System.Threading.Thread(() => {
                try { result = CaptureNow(); }
                catch (Exception e) { result = "(the stack could not be read: " + e.GetType().Name + ")"; }
            }) { IsBackground = true, Name = "SkulInsight freeze stack" };
            worker.Start();
            if (worker.Join(timeoutMs))
                return result ?? "";
            // The timed-out worker is never joined. _broken makes every later Capture return "" at
            // once.
            _broken = true;
            return "(reading the stack took too long; not tried again this session)";
        }

        private static string CaptureNow()
        {
            // Only the context read and the stack copy happen while suspended.
            if (SuspendThread(_thread) == 0xFFFFFFFF)
                return "(the main thread could not be paused)";
            long rip, rsp;
            int count;
            try
            {
                // Rewritten before every read, because GetThreadContext takes its instructions
                // from this field.
                Marshal.WriteInt32(_context, ContextFlagsOffset, unchecked((int)ContextFull));
                if (!GetThreadContext(_thread, _context))
                    return "(the main thread's registers could not be read)";
                rip = Marshal.ReadInt64(_context, RipOffset);
                rsp = Marshal.ReadInt64(_context, RspOffset);
                count = 0;
                // The copy stays inside the committed region holding rsp. Example: rsp 20 KB below
                // the region's end copies 20 KB, and 100 KB below copies 64 KB.
                if (VirtualQuery(new IntPtr(rsp), Query, _querySize) != UIntPtr.Zero)
                {
                    long end = ((IntPtr)Query[0].BaseAddress).ToInt64() + (long)Query[0].RegionSize.ToUInt64();
                    long take = Math.Min((long)StackCopyBytes, end - rsp);
                    if (take > 0 && Query[0].State == MemCommit)
                    {
                        Marshal.Copy(new IntPtr(rsp), Stack, 0, (int)take);
                        count = (int)take;
                    }
                }
            }
            finally { ResumeThread(_thread); }

            // Naming calls into the runtime and the loader, so it runs only after the thread is
            // resumed.
            var namer = new Namer();
            // The first line names rip, the instruction being executed. An unrecognised address is
            // shown in hex.
            var lines = new System.Collections.Generic.List<string> { "at " + namer.Of(rip) };
            var last = lines[0];
            // Walked at pointer granularity rather than as a frame-pointer chain.
            // Runs of identical lines are kept once.
            for (int off = 0; off + 8 <= count && lines.Count < MaxLines; off += 8)
            {
                // Every aligned 8-byte value counts as a candidate return address, so stale values
                // left in stack memory can be named too.
                long candidate = BitConverter.ToInt64(Stack, off);
                var named = namer.CodeOrNull(candidate);
                if (named == null)
                    continue;
                var text = "   " + named;
                // Only consecutive repeats are dropped. The same line may appear again later.
                if (text == last)
                    continue;
                last = text;
                lines.Add(text);
            }
            // Added only when the cap was reached. Example: 65536 bytes copied reads "64 KB".
            if (lines.Count >= MaxLines)
                lines.Add(FormattableString.Invariant($"   ... ({count / 1024} KB of stack read)"));
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>The Mono runtime's exports used to name JIT-compiled methods.</summary>
        [DllImport("mono-2.0-bdwgc.dll")] private static extern IntPtr mono_domain_get();
        [DllImport("mono-2.0-bdwgc.dll")] private static extern IntPtr mono_jit_info_table_find(IntPtr domain, IntPtr address);
        [DllImport("mono-2.0-bdwgc.dll")] private static extern IntPtr mono_jit_info_get_method(IntPtr info);
        [DllImport("mono-2.0-bdwgc.dll")] private static extern IntPtr mono_method_full_name(IntPtr method, int signature);
        [DllImport("mono-2.0-bdwgc.dll")] private static extern void mono_free(IntPtr pointer);

        private static string PtrToUtf8(IntPtr text)
        {
            int length = 0;
            // Reads at most 4096 bytes and stops at the first NUL.
            while (length < 4096 && Marshal.ReadByte(text, length) != 0)
                length++;
            var bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>Names what a stack frame points into: a JIT method through the
        ///   runtime's own table when the address is managed code, otherwise the
        ///   module plus its offset when the address lies in one of the module's
        ///   executable sections.</summary>
        private sealed class Namer
        {
            private readonly IntPtr _domain;
            private readonly System.Collections.Generic.Dictionary<long, Tuple<string, System.Collections.Generic.List<Tuple<long, long>>>> _modules =
                new System.Collections.Generic.Dictionary<long, Tuple<string, System.Collections.Generic.List<Tuple<long, long>>>>();

            public Namer()
            {
                try { _domain = mono_domain_get(); }
                catch (Exception) { _domain = IntPtr.Zero; }
            }

            public string Of(long address)
            {
                return CodeOrNull(address) ?? "0x" + address.ToString("x",
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>The name of the code at the address, or null when the
            ///   address is no code this recognises.</summary>
            public string CodeOrNull(long address)
            {
                if (address < 0x10000)
                    return null; // small values are no code addresses
                if (_domain != IntPtr.Zero)
                {
                    // The runtime's table is tried first. When no domain was obtained, only module
                    // sections can name an address.
                    var info = mono_jit_info_table_find(_domain, new IntPtr(address));
                    if (info != IntPtr.Zero)
                    {
                        var method = mono_jit_info_get_method(info);
                        if (method == IntPtr.Zero)
                            return "(Mono code)";
                        var name = mono_method_full_name(method, 0);
                        if (name == IntPtr.Zero)
                            return "(a Mono method)";
                        // The runtime's string is freed even when decoding throws.
                        try { return PtrToUtf8(name); }
                        finally { mono_free(name); }
                    }
                }
                // An address that lies in no loaded module is not named.
                if (!GetModuleHandleExW(FromAddress | UnchangedRefcount, new IntPtr(address), out var module)
                    || module == IntPtr.Zero)
                    return null;
                var exporter = Module(module.ToInt64());
                foreach (var r in exporter.Item2)
                {
                    long start = r.Item1, end = r.Item2;
                    // The offset is counted from the module base, not the section. Example: a base
                    // of 0x7ff800000000 and an address of 0x7ff800001a30 give "name+0x1a30".
                    if (address >= start && address < end)
                        return exporter.Item1 + "+0x" + (address - module.ToInt64()).ToString("x",
                            System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }

            private Tuple<string, System.Collections.Generic.List<Tuple<long, long>>> Module(long baseAddress)
            {
                Tuple<string, System.Collections.Generic.List<Tuple<long, long>>> cached;
                // The cache lives per Namer, keyed by module base, so each capture reads a
                // module's headers once.
                if (_modules.TryGetValue(baseAddress, out cached))
                    return cached;
                var name = new StringBuilder(520);
                GetModuleFileNameW(new IntPtr(baseAddress), name, (uint)name.Capacity);
                var file = System.IO.Path.GetFileName(name.ToString());
                var regions = new System.Collections.Generic.List<Tuple<long, long>>();
                try
                {
                    var pe = new IntPtr(baseAddress);
                    // Follows the PE format. 0x3C holds the offset of the "PE" signature, with
                    // NumberOfSections at +6 and SizeOfOptionalHeader at +20. The section table
                    // starts after the 24-byte signature and file header plus the optional header.
                    int peOffset = Marshal.ReadInt32(pe, 0x3C);
                    int sections = Marshal.ReadInt16(pe, peOffset + 6);
                    int optionalSize = Marshal.ReadInt16(pe, peOffset + 20);
                    int table = peOffset + 24 + optionalSize;
                    // Each section header is 40 bytes, with VirtualSize at +8, VirtualAddress at
                    // +12 and Characteristics at +36. At most 96 headers are read.
                    for (int i = 0; i < sections && i < 96; i++)
                    {
                        int header = table + 40 * i;
                        uint virtualSize = (uint)Marshal.ReadInt32(pe, header + 8);
                        uint virtualAddress = (uint)Marshal.ReadInt32(pe, header + 12);
                        // executable sections only
                        if ((Marshal.ReadInt32(pe, header + 36) & unchecked((int)ImageScnMemExecute)) != 0)
                            regions.Add(new Tuple<long, long>(baseAddress + virtualAddress,
                                baseAddress + virtualAddress + virtualSize));
                    }
                }
                catch (Exception) { regions.Clear(); }
                // A failed header read leaves no regions, so nothing in that module is named. An
                // empty file name shows as "?".
                var identified = new Tuple<string, System.Collections.Generic.List<Tuple<long, long>>>(
                    file.Length > 0 ? file : "?", regions);
                _modules[baseAddress] = identified;
                return identified;
            }
        }

        /// <summary>
        /// Matches the 64-bit MEMORY_BASIC_INFORMATION layout. _querySize passes its marshalled
        /// size to VirtualQuery.
        /// </summary>
        private struct MemoryBasicInformation
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public uint PartitionId;    // padding on the 64-bit layout
            public UIntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
            public uint Padding;
        }
        /// <summary>
        /// Only committed memory is copied from the stack region.
        /// </summary>
        private const uint MemCommit = 0x1000;
        // GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS | GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT:
        // no reference is taken on the module.
        private const uint FromAddress = 0x00000004, UnchangedRefcount = 0x00000002;
        private const uint ImageScnMemExecute = 0x20000000;

        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenThread(uint access, bool inherit, uint threadId);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint SuspendThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetThreadContext(IntPtr thread, IntPtr context);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr VirtualQuery(IntPtr address, [Out] MemoryBasicInformation[] buffer, UIntPtr length);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetModuleHandleExW(uint flags, IntPtr address, out IntPtr module);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetModuleFileNameW(IntPtr module, StringBuilder name, uint size);
    }
}
