/*
 * Measures how long kernel DPC and interrupt routines run, by starting a real-time kernel trace
 * session and feeding each event to a callback for a fixed period. Start spawns a background
 * thread whose Run starts the session, arms a timer to stop it after Seconds, and blocks in
 * OpenAndProcess while OnEvent adds to per-routine-address statistics and duration buckets held in
 * fields. When processing returns, Summarise maps routine addresses to loaded driver names, fills
 * a Result, and WriteReport writes latency.txt. The Result is also saved as key=value lines, so
 * the constructor can reload the previous run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace TelsaVia
{
    // DPC / ISR checker.
    //
    // A DPC or hardware-interrupt driver that runs long is the usual cause of audio
    // crackling and dropouts. This watches the kernel logger for a minute and reports
    // the worst offenders.
    class LatencyCheck
    {
        /// <summary>
        /// Both StartSession and StopSession address the session by this fixed name, so a session
        /// left behind by an earlier run can be stopped before a new one starts.
        /// </summary>
        const string SessionName = "FenteTor-Latency";
        /// <summary>
        /// These kernel logger flags are OR'd into EnableFlags in StartSession, so the session
        /// records DPC and interrupt events.
        /// </summary>
        const int EVENT_TRACE_FLAG_DPC = 0x00000020;
        const int EVENT_TRACE_FLAG_INTERRUPT = 0x00000040;

        /// <summary>
        /// Length of one run, used by the stop timer, SecondsLeft and the report header.
        /// </summary>
        public const int Seconds = 60;
        /// <summary>
        /// These two thresholds drive the Over500/Over1000 counters in OnEvent, two of the
        /// histogram edges and Result.Verdict.
        /// </summary>
        public const double WarnUs = 500;   // audio gets sketchy here
        public const double BadUs = 1000;   // and definitely here

        /// <summary>
        /// Start sets this and the end of Run clears it; it is volatile because other threads read
        /// it while the worker thread writes it.
        /// </summary>
        public volatile bool Running;
        /// <summary>
        /// Largest duration seen so far in the current run; Start resets it to zero and OnEvent
        /// raises it as events arrive.
        /// </summary>
        public double LiveMaxUs;
        public DateTime StartedAt;
        /// <summary>
        /// Most recent completed result; the constructor loads it from disk (null if it is absent
        /// or unreadable) and each Run replaces it.
        /// </summary>
        public Result Last;
        string diagDir;
        /// <summary>
        /// Handle filled in by StartTrace; StopSession stops the session by name with handle 0, so
        /// stopping does not depend on it.
        /// </summary>
        ulong session;
        static readonly Guid PerfInfo = new Guid("ce1dbfb4-137e-4da6-87b0-3f59aa102cbc"); // PerfInfo provider

        /// <summary>
        /// Loading the saved result here lets Last be shown before any check has run in this
        /// process.
        /// </summary>
        public LatencyCheck(string diag) { diagDir = diag; Last = LoadLast(); }

        // The last result is saved (SaveLast) and loaded back here, so it is still
        // available after a restart.
        static string LastPath { get { return Path.Combine(SensorHub.DataDir, "latency-last.txt"); } }

        /// <summary>
        /// Writes each Result field as a key=value line in invariant culture, so LoadLast can parse
        /// it under any locale. Durations are rounded to whole microseconds, and a null Error is
        /// written as an empty value. Any I/O failure is swallowed, so a failed save only loses the
        /// persisted copy.
        /// </summary>
        static void SaveLast(Result r)
        {
            try
            {
                var c = CultureInfo.InvariantCulture;
                Directory.CreateDirectory(SensorHub.DataDir);
                File.WriteAllLines(LastPath, new[]
                {
                    "ended=" + r.Ended.ToString("yyyy-MM-dd HH:mm:ss", c),
                    "max_dpc_us=" + r.MaxDpcUs.ToString("0", c),
                    "max_dpc_driver=" + r.MaxDpcDriver,
                    "max_isr_us=" + r.MaxIsrUs.ToString("0", c),
                    "max_isr_driver=" + r.MaxIsrDriver,
                    "dpcs=" + r.Dpcs,
                    "isrs=" + r.Isrs,
                    "over500=" + r.Over500,
                    "over1000=" + r.Over1000,
                    "error=" + (r.Error ?? "")
                });
            }
            catch { }
        }

        static Result LoadLast()
        {
            try
            {
                if (!File.Exists(LastPath)) return null;
                var c = CultureInfo.InvariantCulture;
                // Lines without '=' are skipped, and each line splits at its first '=', so a
                // driver name or error containing '=' keeps everything after it. A repeated key
                // makes ToDictionary throw, which the catch turns into null.
                var d = File.ReadAllLines(LastPath).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));

                // Missing keys read as empty strings and unparsable numbers as 0, so a partial
                // file still loads as long as its end time parses.
                Func<string, string> g = k => d.TryGetValue(k, out var v) ? v : "";
                Func<string, double> gd = k => double.TryParse(g(k), NumberStyles.Float, c, out var v) ? v : 0;

                // The end time is the only required field: without a parsable ended value, the
                // file is treated as if it were absent.
                if (!DateTime.TryParse(g("ended"), c, DateTimeStyles.None, out var e)) return null;
                return new Result
                {
                    Ended = e,
                    MaxDpcUs = gd("max_dpc_us"),
                    MaxDpcDriver = g("max_dpc_driver"),
                    MaxIsrUs = gd("max_isr_us"),
                    MaxIsrDriver = g("max_isr_driver"),
                    Dpcs = (long)gd("dpcs"),
                    Isrs = (long)gd("isrs"),
                    Over500 = (long)gd("over500"),
                    Over1000 = (long)gd("over1000"),
                    Error = g("error") == "" ? null : g("error")
                };
            }
            catch { return null; }
        }
        /// <summary>
        /// Counts down from Seconds using StartedAt and is clamped at 0. For example, 45 s after
        /// Start it returns 15. It is 0 whenever no run is active.
        /// </summary>
        public double SecondsLeft { get { return Running ? Math.Max(0, Seconds - (DateTime.Now - StartedAt).TotalSeconds) : 0; } }

        public void Start()
        {
            // A call made while a run is active does nothing.
            if (Running) return;
            // Running is set before the thread starts, so an immediate second Start returns early
            // and SecondsLeft is valid at once.
            Running = true; StartedAt = DateTime.Now; LiveMaxUs = 0;

            // A background thread, so a run in progress does not keep the process alive at exit.
            new Thread(Run) { IsBackground = true, Name = "latency" }.Start();
        }
        /// <summary>
        /// The worker still runs Summarise afterwards, so an early stop produces a report over the
        /// shorter period. Exceptions here are ignored.
        /// </summary>
        public void Stop()
        {
            // Stopping the session ends ProcessTrace too
            try { StopSession(); } catch { }
        }

        void Run()
        {
            var res = new Result();
            // Fresh collections for each run. OnEvent fills them, and Summarise and WriteReport
            // read them after processing returns.
            dpcByDrv = new Dictionary<ulong, Stat>();
            isrByDrv = new Dictionary<ulong, Stat>();
            // Seven histogram buckets, matching the index range chosen in OnEvent and the seven
            // labels in WriteReport.
            buckets = new long[7];

            // PerfInfo provider id on little-endian: first 8 bytes of the GUID in DataD1/D2/D3 order.
            var g = PerfInfo.ToByteArray();
            // OnEvent compares each event's provider id against these two halves as two 64-bit
            // reads, instead of building a Guid per event.
            guidA = BitConverter.ToInt64(g, 0); guidB = BitConverter.ToInt64(g, 8);
            // Converts raw tick differences to microseconds. For example, at a 10 MHz Stopwatch
            // frequency each tick is 0.1 µs.
            usPerTick = 1e6 / Stopwatch.Frequency;

            Timer t = null;
            try
            {
                // Stopping first clears any session of the same name still running from an
                // interrupted run; StartTrace fails for a name that is already in use.
                StopSession();
                StartSession();

                // Give it the time, without blocking the session: end the trace from a timer.
                t = new Timer(_ => StopSession(), null, Seconds * 1000, Timeout.Infinite);
                OpenAndProcess(SessionName, cb = OnEvent);   // blocks until the session is stopped

                // Summarise runs only when processing returns normally. On an exception, res keeps
                // its default values and carries the message in Error.
                Summarise(res);
            }
            catch (Exception ex) { res.Error = ex.Message; }
            // The timer goes with this run even when processing throws, so it can't stop a later
            // run's session. A user Stop can end processing before the timer fires.
            finally { if (t != null) t.Dispose(); try { StopSession(); } catch { } }

            // Running is cleared last, after Last is set and saved, so a caller that sees Running
            // false also sees the new result.
            res.Ended = DateTime.Now; Last = res; SaveLast(res); Running = false;
        }

        // ---- trace properties (EVENT_TRACE_PROPERTIES + room for the logger name) --------
        //
        // Layout (x64):  Wnode.BufferSize 0  Wnode.Guid 24  Wnode.ClientContext 40  Wnode.Flags 44
        // BufferSize 48  MinimumBuffers 52  MaximumBuffers 56  LogFileMode 64  FlushTimer 68
        // EnableFlags 72  LoggerNameOffset 116

        internal static IntPtr NewProps()
        {
            const int size = 1144;                 // generous: structure + logger name
            // Callers own the returned block and must free it with Marshal.FreeHGlobal, as
            // StartSession and StopSession do in their finally blocks.
            var p = Marshal.AllocHGlobal(size);
            // The block is zero-filled because AllocHGlobal does not clear memory; this leaves
            // every field not written below at 0.
            for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
            Marshal.WriteInt32(p, 0, size);        // Wnode.BufferSize = whole structure
            Marshal.WriteInt32(p, 40, 1);          // Wnode.ClientContext = QPC timestamps
            Marshal.WriteInt32(p, 44, 131072);     // Wnode.Flags = WNODE_FLAG_TRACED_GUID
            Marshal.WriteInt32(p, 116, 120);       // LoggerNameOffset
            return p;
        }

        void StartSession()
        {
            var p = NewProps();
            try
            {
                // Wnode.Guid: a fresh id for this session.
                Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, p + 24, 16);
                Marshal.WriteInt32(p, 48, 0x100);      // BufferSize, KB
                Marshal.WriteInt32(p, 52, 16);         // MinimumBuffers
                Marshal.WriteInt32(p, 56, 128);        // MaximumBuffers
                Marshal.WriteInt32(p, 64, 0x02000100); // LogFileMode = system logger | real time
                Marshal.WriteInt32(p, 68, 1);          // FlushTimer, seconds
                Marshal.WriteInt32(p, 72, EVENT_TRACE_FLAG_DPC | EVENT_TRACE_FLAG_INTERRUPT); // EnableFlags

                // StartTrace returns a Win32 status code, 0 on success. Any other value throws,
                // and Run's catch turns the message into Result.Error.
                int rc = StartTrace(out session, SessionName, p);
                if (rc != 0) throw new Exception("couldn't start the kernel trace (error " + rc + ")");
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        void StopSession()
        {
            var p = NewProps();
            // Handle 0 with the session name stops the session by name. The return code is
            // ignored, so this can be called before a start, from the timer, from Stop and in
            // Run's finally.
            try { ControlTrace(0, SessionName, p, 1 /*EVENT_TRACE_CONTROL_STOP*/); }
            finally { Marshal.FreeHGlobal(p); }
        }

        // ---- EVENT_TRACE_LOGFILE (x64) -------------------------------------------------------
        // 0 LogFileName  8 LoggerName  28 ProcessTraceMode  424 EventRecordCallback

        EventRecordCallback cb;

        internal static void OpenAndProcess(string sessionName, EventRecordCallback cb)
        {
            // The size covers the logfile structure up to and including the callback pointer at
            // offset 424.
            const int size = 448;
            var p = Marshal.AllocHGlobal(size);
            for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);

            // The session name is copied to unmanaged UTF-16 memory because the structure holds a
            // raw pointer to it.
            var name = Marshal.StringToHGlobalUni(sessionName);
            try
            {
                Marshal.WriteIntPtr(p, 8, name);                          // LoggerName
                Marshal.WriteInt32(p, 28, 0x10001100);                    // ProcessTraceMode = event record + raw timestamps + real time

                // The caller keeps the delegate in a field so it stays alive while native code holds
                // the function pointer made from it.
                Marshal.WriteIntPtr(p, 424, Marshal.GetFunctionPointerForDelegate(cb));

                ulong trace = OpenTrace(p);
                // OpenTrace signals failure with an all-ones handle. SetLastError on the import
                // lets the Win32 error be read here.
                if (trace == ulong.MaxValue) throw new Exception("couldn't open the trace (error " + Marshal.GetLastWin32Error() + ")");

                ProcessTrace(new[] { trace }, 1, IntPtr.Zero, IntPtr.Zero);   // returns when stopped
                // CloseTrace is reached only after ProcessTrace returns; when opening fails, the
                // throw skips it.
                CloseTrace(trace);
            }
            // Both native buffers are freed whether the trace opened or not.
            finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(p); }
        }

        // ---- EVENT_RECORD (x64) -------------------------------------------------------------
        // Header: TimeStamp 16  ProviderId 24  Opcode 45
        // Record: UserDataLength 86  UserData 96

        void OnEvent(IntPtr rec)
        {
            // Runs for every event on the thread blocked in ProcessTrace. The catch stops any read
            // failure from leaving the callback into native code.
            try
            {
                // ProviderId: Guid1 = Data1|Data2<<32 | Data3<<48  (bytes 24..31), Guid2 = bytes 32..39
                if (Marshal.ReadInt64(rec, 24) != guidA) return;
                if (Marshal.ReadInt64(rec, 32) != guidB) return;

                // The opcode selects the event kind. Only the four listed opcodes are counted;
                // every other PerfInfo event is dropped.
                int op = Marshal.ReadByte(rec, 45);
                bool isr;
                if (op == 67) isr = true;                    // ISR
                else if (op == 66 || op == 68 || op == 69) isr = false; // thread DPC, DPC, timer DPC
                else return;

                // Read as unsigned, so a length above 32767 does not turn negative. At least 16
                // bytes are needed for the start time and routine address read below.
                int dataLen = (ushort)Marshal.ReadInt16(rec, 86);
                if (dataLen < 16) return;
                var data = Marshal.ReadIntPtr(rec, 96);

                long ts = Marshal.ReadInt64(rec, 16);
                long dpcStart = Marshal.ReadInt64(data, 0);          // QuadPart = "InitialTime"
                ulong addr = (ulong)Marshal.ReadInt64(data, 8);      // Routine

                // Duration is the event timestamp minus the recorded start, both in ticks. For
                // example, 5,000 ticks at 10 MHz gives 500 µs.
                double us = (ts - dpcStart) * usPerTick;
                if (us < 0 || us > 1e6) return;              // out of range

                // Statistics are keyed by routine address here; Summarise maps the addresses to
                // driver names later.
                var map = isr ? isrByDrv : dpcByDrv;
                Stat st;
                if (!map.TryGetValue(addr, out st)) { st = new Stat(); map[addr] = st; }
                st.Count++; st.TotalUs += us; if (us > st.MaxUs) st.MaxUs = us;
                if (us > LiveMaxUs) LiveMaxUs = us;
                // Both thresholds are inclusive, so an event of exactly 1000 µs counts in both
                // Over500 and Over1000.
                if (us >= WarnUs) st.Over500++;
                if (us >= BadUs) st.Over1000++;

                // Bucket edges are 50, 100, 250, WarnUs, BadUs and 2000 µs, each excluded from the
                // lower bucket. For example, 320 µs lands in bucket 3 and exactly 500 µs in bucket
                // 4.
                int b = us < 50 ? 0 : us < 100 ? 1 : us < 250 ? 2 : us < WarnUs ? 3 : us < BadUs ? 4 : us < 2000 ? 5 : 6;
                buckets[b]++;
            }
            catch { }
        }

        /// <summary>
        /// Signature of the per-event callback; its argument points to an event record read with
        /// the offsets listed above OnEvent.
        /// </summary>
        internal delegate void EventRecordCallback(IntPtr eventRecord);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int StartTrace(out ulong handle, string name, IntPtr props);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int ControlTrace(ulong handle, string name, IntPtr props, uint code);
        [DllImport("advapi32.dll", EntryPoint = "OpenTraceW", SetLastError = true)]
        static extern ulong OpenTrace(IntPtr logfile);
        [DllImport("advapi32.dll")]
        static extern int ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
        [DllImport("advapi32.dll")]
        static extern int CloseTrace(ulong handle);
        [DllImport("psapi.dll", SetLastError = true)]
        static extern bool EnumDeviceDrivers(IntPtr[] bases, uint cb, out uint needed);
        [DllImport("psapi.dll", EntryPoint = "GetDeviceDriverBaseNameW", CharSet = CharSet.Unicode)]
        static extern int GetDeviceDriverBaseName(IntPtr imageBase, StringBuilder name, int size);

        /// <summary>
        /// State for one run, set at the start of Run and read by OnEvent, Summarise and
        /// WriteReport.
        /// </summary>
        double usPerTick; long guidA, guidB;
        Dictionary<ulong, Stat> dpcByDrv, isrByDrv;
        long[] buckets;

        // Kernel drivers own a contiguous range of the 64-bit kernel address space, so a DPC
        // routine address resolves to the driver whose [base, base+size) contains it.
        class Drv { public ulong Base; public string Name; }
        /// <summary>
        /// Builds the list of loaded kernel driver images with their base addresses, sorted by base
        /// for DriverOf's binary search. The first EnumDeviceDrivers call only asks for the byte
        /// count; the array then gets 16 extra slots. Any failure returns whatever was gathered,
        /// possibly an empty list.
        /// </summary>
        List<Drv> LoadDrivers()
        {
            var list = new List<Drv>();
            try
            {
                // Debug privilege is requested when available; a failure is ignored and
                // enumeration is tried anyway.
                try { Process.EnterDebugMode(); } catch { }
                uint needed; EnumDeviceDrivers(null, 0, out needed);
                var bases = new IntPtr[needed / IntPtr.Size + 16];
                if (!EnumDeviceDrivers(bases, (uint)(bases.Length * IntPtr.Size), out needed)) return list;
                var sb = new StringBuilder(260);
                for (int i = 0; i < needed / IntPtr.Size; i++)
                {
                    // Zero bases are skipped; the loop bound comes from the count reported by the
                    // second call.
                    if (bases[i] == IntPtr.Zero) continue;
                    sb.Length = 0;
                    // The name is read up to the builder's capacity of 260 characters. A failed
                    // lookup leaves the name empty.
                    GetDeviceDriverBaseName(bases[i], sb, sb.Capacity);
                    list.Add(new Drv { Base = (ulong)bases[i].ToInt64(), Name = sb.ToString() });
                }
            }
            catch { }
            list.Sort((a, b) => a.Base.CompareTo(b.Base));
            return list;
        }
        /// <summary>
        /// Binary search for the last driver whose base is at or below addr. If there is none, or
        /// addr lies more than 128 MB past that base, the address is returned as hex text. For
        /// example, an address 0x1000 above a driver's base resolves to that driver's name.
        /// </summary>
        static string DriverOf(List<Drv> list, ulong addr)
        {
            int lo = 0, hi = list.Count - 1, best = -1;
            while (lo <= hi) { int mid = (lo + hi) / 2; if (list[mid].Base <= addr) { best = mid; lo = mid + 1; } else hi = mid - 1; }
            if (best < 0 || addr - list[best].Base > 128 * 1024 * 1024) return "0x" + addr.ToString("X");
            return list[best].Name;
        }
        /// <summary>
        /// Descriptions for common driver file names, matched case-insensitively. They only add
        /// text to the report and never affect grouping.
        /// </summary>
        static readonly Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "nvlddmkm.sys", "NVIDIA graphics driver" }, { "dxgkrnl.sys", "Windows graphics kernel" },
            { "ndis.sys", "network (driver framework)" }, { "tcpip.sys", "network (TCP/IP)" },
            { "Wdf01000.sys", "driver framework (USB/devices)" }, { "USBXHCI.SYS", "USB 3 controller" },
            { "USBPORT.SYS", "USB controller" }, { "ucx01000.sys", "USB controller" },
            { "storport.sys", "storage" }, { "stornvme.sys", "NVMe drives" }, { "storahci.sys", "SATA drives" },
            { "ACPI.sys", "power management (ACPI)" }, { "HDAudBus.sys", "HD audio bus" },
            { "portcls.sys", "Windows audio" }, { "ntoskrnl.exe", "Windows kernel" }, { "hal.dll", "Windows hardware layer" },
            { "Netwtw10.sys", "Intel Wi-Fi" }, { "rt640x64.sys", "Realtek network" }, { "e1d68x64.sys", "Intel network" },
            { "HIDCLASS.SYS", "keyboard/mouse (HID)" }, { "i8042prt.sys", "PS/2 keyboard/mouse" },
            { "amdppm.sys", "AMD power management" }, { "amdgpio2.sys", "AMD GPIO" }, { "CLASSPNP.SYS", "disk class driver" },
            { "dxgmms2.sys", "Windows graphics memory" }, { "afd.sys", "network sockets" },
            { "symcryptk.dll", "Windows crypto" }, { "disk.sys", "disk driver" }, { "amdpsp.sys", "AMD security processor" },
            { "Ntfs.sys", "file system" }
        };
        /// <summary>
        /// Unknown names, including hex addresses, map to an empty description.
        /// </summary>
        static string What(string drv) { return known.TryGetValue(drv, out string w) ? w : ""; }
        /// <summary>
        /// Appends the description after a dash when one is known; otherwise returns the bare name.
        /// </summary>
        static string Friendly(string drv) { var w = What(drv); return w == "" ? drv : drv + " – " + w; }

        /// <summary>
        /// Groups the per-address statistics by resolved driver name, so several routines of one
        /// driver merge into one row with summed counts and the largest maximum. Each list is
        /// ordered by longest single event, and the totals and worst DPC and ISR are taken from
        /// these lists.
        /// </summary>
        void Summarise(Result r)
        {
            // The driver list is read once, after the trace has ended, and both groupings use it.
            var drivers = LoadDrivers();
            Func<Dictionary<ulong, Stat>, List<DrvStat>> Group = map =>
            {
                var by = new Dictionary<string, DrvStat>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in map)
                {
                    string name = DriverOf(drivers, kv.Key);
                    DrvStat d;
                    if (!by.TryGetValue(name, out d)) { d = new DrvStat { Name = name }; by[name] = d; }
                    d.Count += kv.Value.Count; d.TotalUs += kv.Value.TotalUs;
                    d.MaxUs = Math.Max(d.MaxUs, kv.Value.MaxUs);
                    d.Over500 += kv.Value.Over500; d.Over1000 += kv.Value.Over1000;
                }
                return by.Values.OrderByDescending(x => x.MaxUs).ToList();
            };

            var dl = Group(dpcByDrv); var il = Group(isrByDrv);

            r.Dpcs = dl.Sum(x => x.Count); r.Isrs = il.Sum(x => x.Count);
            r.Over500 = dl.Sum(x => x.Over500) + il.Sum(x => x.Over500);
            r.Over1000 = dl.Sum(x => x.Over1000) + il.Sum(x => x.Over1000);

            // Index 0 holds the longest event because of the descending sort. With no events,
            // these fields keep 0 and empty names.
            if (dl.Count > 0) { r.MaxDpcUs = dl[0].MaxUs; r.MaxDpcDriver = dl[0].Name; }
            if (il.Count > 0) { r.MaxIsrUs = il[0].MaxUs; r.MaxIsrDriver = il[0].Name; }
            // Receiving no events is recorded as an error text even though the trace itself ran,
            // so both the report's Note line and Last show it.
            if (r.Dpcs + r.Isrs == 0) r.Error = "no DPC/interrupt events were received";

            // The report is written even when no events arrived.
            WriteReport(r, dl, il);
        }

        /// <summary>
        /// Writes the plain-text report to latency.txt in diagDir: an explanation, the verdict, the
        /// totals, the duration histogram and the per-driver tables. Write failures are swallowed.
        /// </summary>
        void WriteReport(Result r, List<DrvStat> dl, List<DrvStat> il)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Sanity H.U.D. – audio latency check, " + DateTime.Now.ToString("yyyy-MM-dd h:mm tt") + " (" + Seconds + " seconds)");
            sb.AppendLine();
            sb.AppendLine("What this means: a DPC or interrupt (ISR) is a driver doing urgent work. While it runs, audio");
            sb.AppendLine("can't be processed. Under " + WarnUs + " µs is fine; " + WarnUs + "–" + BadUs + " µs can crackle at small audio buffers;");
            sb.AppendLine("over " + BadUs + " µs regularly is the kind of thing that causes dropouts.");
            sb.AppendLine();

            // WorstDriver picks the DPC driver when the DPC maximum is at least the ISR maximum,
            // so ties go to the DPC side.
            sb.AppendLine("Verdict: " + r.Verdict + "  –  longest " + r.WorstUs.ToString("0") + " µs (" + Friendly(r.WorstDriver) + ")");
            sb.AppendLine("Longest DPC: " + r.MaxDpcUs.ToString("0") + " µs  " + Friendly(r.MaxDpcDriver));
            sb.AppendLine("Longest ISR: " + r.MaxIsrUs.ToString("0") + " µs  " + Friendly(r.MaxIsrDriver));
            sb.AppendLine("Counted: " + r.Dpcs.ToString("N0") + " DPCs, " + r.Isrs.ToString("N0") + " interrupts; " +
                          r.Over500 + " over 500 µs, " + r.Over1000 + " over 1000 µs");
            sb.AppendLine();

            string[] labels = { "< 50 µs", "50–100", "100–250", "250–500", "500–1000", "1000–2000", ">= 2000" };
            sb.AppendLine("How long they ran (DPC + ISR):");
            // The histogram mixes DPCs and ISRs because OnEvent uses one buckets array for both.
            for (int i = 0; i < 7; i++) sb.AppendLine("  " + labels[i].PadRight(10) + buckets[i].ToString("N0").PadLeft(12));
            sb.AppendLine();

            Action<string, List<DrvStat>> Emit = (title, list) =>
            {
                sb.AppendLine(title);
                sb.AppendLine("  " + "driver".PadRight(22) + "longest µs".PadLeft(11) + "avg µs".PadLeft(9) + "count".PadLeft(11) + ">500".PadLeft(7) + ">1000".PadLeft(7) + "   what it is");
                // Only the first 15 drivers, those with the longest events, are listed. The
                // average divides by at least 1, so a zero count cannot divide by zero.
                foreach (var d in list.Take(15))
                    sb.AppendLine("  " + d.Name.PadRight(22) + d.MaxUs.ToString("0").PadLeft(11)
                        + (d.TotalUs / Math.Max(1, d.Count)).ToString("0.0").PadLeft(9) + d.Count.ToString("N0").PadLeft(11)
                        + d.Over500.ToString().PadLeft(7) + d.Over1000.ToString().PadLeft(7) + "   " + What(d.Name));
                sb.AppendLine();
            };
            Emit("DPCs by driver (longest first):", dl);
            Emit("Interrupts (ISRs) by driver (longest first):", il);

            if (r.Error != null) sb.AppendLine("Note: " + r.Error);

            try { File.WriteAllText(Path.Combine(diagDir, "latency.txt"), sb.ToString(), Encoding.UTF8); } catch { }
        }
        class DrvStat { public string Name; public long Count; public double TotalUs, MaxUs; public long Over500, Over1000; }

        class Stat { public long Count; public double TotalUs, MaxUs; public long Over500, Over1000; }

        /// <summary>
        /// Outcome of one run, and also the shape SaveLast persists. WorstUs, Verdict and
        /// WorstDriver derive from the two maxima: for example, a DPC at 620 µs and an ISR at 80 µs
        /// give WorstUs 620, verdict WATCH and the DPC driver.
        /// </summary>
        public class Result
        {
            public DateTime Ended;
            public double MaxDpcUs, MaxIsrUs;
            public string MaxDpcDriver = "", MaxIsrDriver = "";
            public long Dpcs, Isrs, Over500, Over1000;
            public string Error;
            public double WorstUs { get { return Math.Max(MaxDpcUs, MaxIsrUs); } }
            public string Verdict { get { return WorstUs >= BadUs ? "PROBLEM" : WorstUs >= WarnUs ? "WATCH" : "GOOD"; } }
            public string WorstDriver { get { return MaxDpcUs >= MaxIsrUs ? MaxDpcDriver : MaxIsrDriver; } }
        }
    }
}
