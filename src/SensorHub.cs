/*
 * Collects hardware and system readings on background threads and publishes them into shared data
 * objects that callers read under the Sync lock. A one-second loop reads CPU, NVIDIA GPU, memory,
 * disk, network, per-process and third-party sensor values, then folds them into histories, peaks,
 * a daily kWh meter and per-drive writer rates. A second, slower loop queries Windows storage WMI
 * for drive model, health, temperature, wear and power-on hours, and maps drive letters to
 * physical disk numbers for hardware-error checks. Start must be called once to launch both
 * threads. Stop clears the running flag, saves the write ledger, writer report and power totals,
 * then stops the helper monitors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace TelsaVia {
    class SensorHub {
        public Settings Cfg;

        /// <summary>
        /// Energy used outside peak hours is billed at PowerRate and peak energy at PowerPeakRate,
        /// or at PowerRate when no peak rate is set. Example: 10 kWh today with 4 kWh in peak, rate
        /// 0.2 and peak rate 0.3 gives 6*0.2 + 4*0.3 = 2.4.
        /// </summary>
        public double CostToday { get { return (KwhToday - KwhPeakToday) * Cfg.PowerRate + KwhPeakToday * (Cfg.PowerPeakRate > 0 ? Cfg.PowerPeakRate : Cfg.PowerRate); } }

        /// <summary>
        /// Both worker threads take this lock while writing the public data objects, so readers
        /// should hold it to see one tick's values together.
        /// </summary>
        public readonly object Sync = new object();
        public readonly CpuData Cpu = new CpuData();
        public readonly GpuData Gpu = new GpuData();
        public readonly MemData Mem = new MemData();
        public readonly List<DiskData> Disks = new List<DiskData>();
        public readonly NetData Net = new NetData();
        public readonly SysData Sys = new SysData();
        public readonly CoolData Cool = new CoolData();
        public readonly GameData Game = new GameData();
        public readonly PawnCheck Pawn = new PawnCheck();
        public string LhmError = "";
        public List<SensorRow> AllSensors = new List<SensorRow>();
        readonly LhmReader lhm = new LhmReader();
        readonly FpsMon fps = new FpsMon();
        public readonly DiskWriters Writers = new DiskWriters();
        public readonly WriteLedger Ledger = new WriteLedger(Path.Combine(DataDir, "writes"));
        public readonly HwErrors Hw = new HwErrors();
        public readonly WinStatus Win = new WinStatus();
        public float PowerW;
        public double KwhToday, KwhPeakToday;
        /// <summary>
        /// Day key for the power file. When the date string changes, the day's totals are saved and
        /// reset.
        /// </summary>
        string powerDay = DateTime.Now.ToString("yyyy-MM-dd");
        DateTime powerSavedAt = DateTime.Now;
        /// <summary>
        /// Disk numbers judged internal by SmartLoop. They are guarded by their own lock and copied
        /// before being handed to the hardware-error check.
        /// </summary>
        readonly HashSet<int> internalDisks = new HashSet<int>();
        Dictionary<char, int> driveDisks = new Dictionary<char, int>();   // drive letter -> disk number
        /// <summary>
        /// Pid to process name, rebuilt by TopProcesses. ApplyWriters uses it so most writer pids
        /// resolve without opening the process.
        /// </summary>
        Dictionary<int, string> pidNames = new Dictionary<int, string>();
        DateTime writersSavedAt = DateTime.Now;

        public readonly NowPlaying Music = new NowPlaying();

        Thread loop, smart;
        /// <summary>
        /// Volatile so both worker threads see Stop's write and leave their loops.
        /// </summary>
        volatile bool running;
        PerformanceCounter cpuTotal, cpuPerf;
        PerformanceCounter[] cpuCores = new PerformanceCounter[0];
        IntPtr gpuDev = IntPtr.Zero;

        // net
        NetworkInterface netIf;
        /// <summary>
        /// -1 means no baseline yet, so the first network sample only records counters and computes
        /// no rate.
        /// </summary>
        long lastRx = -1, lastTx = -1;
        /// <summary>
        /// MinValue forces the adapter search on the first tick.
        /// </summary>
        DateTime netRefreshed = DateTime.MinValue;

        // processes
        Dictionary<int, TimeSpan> procPrev = new Dictionary<int, TimeSpan>();
        /// <summary>
        /// MinValue makes the first wall interval huge, so TopProcesses reports no CPU percentages
        /// on its first pass.
        /// </summary>
        DateTime procAt = DateTime.MinValue;
        double lastT;
        /// <summary>
        /// Monotonic clock for tick timing, so wall-clock changes don't distort dt.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        DateTime drivesRefreshed = DateTime.MinValue;

        public SensorHub(Settings cfg) { Cfg = cfg; }

        public void Start() {
            running = true;
            // Below-normal priority keeps sampling from competing with foreground work. Background
            // threads don't keep the process alive on exit.
            loop = new Thread(Run) { IsBackground = true, Name = "sensors", Priority = ThreadPriority.BelowNormal };
            loop.Start();
            // Separate slow loop for health and drive lookup.
            smart = new Thread(SmartLoop) { IsBackground = true, Name = "smart", Priority = ThreadPriority.Lowest };
            smart.Start();
        }

        public void Stop() {
            running = false;
            // Saves run under Sync so they can't interleave with a tick that is still updating the
            // ledger, disks or kWh totals.
            lock (Sync) { Ledger.Save(); SaveWriters(); SavePower(); }
            Music.Stop();
            Writers.Stop();
            fps.Stop();
            Pawn.Stop();
            lhm.Close();
        }

        // ---- background loop ----
        void Run() {
            // Each init step runs inside its own catch-all wrapper, so a missing GPU library or
            // failing WMI query only leaves that area unset.
            Safe(() => Directory.CreateDirectory(DiagDir));
            Safe(InitCpu);
            Safe(InitGpu);
            Safe(InitMem);
            Sys.IsAdmin = IsAdmin();
            Safe(() => fps.Start(Path.Combine(DiagDir, "presentmon.log")));
            Safe(() => Writers.Start(Path.Combine(DiagDir, "diskwriters.log")));
            Pawn.Start();
            Safe(LoadPower);
            Safe(Music.Start);
            // The sensor library is opened once. Its error text is kept for display, and the full
            // sensor list is dumped to the diag folder.
            Safe(() => { lhm.Open(); LhmError = lhm.Error; lhm.Dump(Path.Combine(DiagDir, "sensors.txt")); });
            lastT = clock.Elapsed.TotalSeconds;
            int i = 0;
            while (running) {
                long t0 = clock.ElapsedMilliseconds;
                double now = clock.Elapsed.TotalSeconds;
                // dt is the real time since the last tick in seconds, floored at 0.2 so rate
                // divisions never use a tiny or zero interval.
                double dt = Math.Max(0.2, now - lastT);
                lastT = now;
                List<ProcLoad> top = null;
                int procCount = -1;
                // The process scan is heavier, so it runs only on every third tick. Sys.Top keeps
                // the previous list in between.
                if (i % 3 == 0) Safe(() => top = TopProcesses(out procCount));
                LhmSnapshot snap = null;
                // Reading the sensor snapshot and scanning processes happen outside the lock,
                // which keeps the locked section short for readers.
                Safe(() => snap = lhm.Read(Cfg));
                lock (Sync) {
                    // The sensor snapshot is applied first so the CPU temperature and power it
                    // sets are current for TrackPeaks and UpdatePower later in the same tick.
                    if (snap != null) Safe(() => ApplyLhm(snap));
                    Safe(() => ApplyWriters(dt));
                    Safe(() => fps.Tick(Game, Cfg.NotGames));
                    Safe(() => Game.TrackPeaks(Cpu.TempC, Gpu.TempC, Gpu.HotC));
                    Safe(Ledger.CheckRollover);
                    Safe(UpdateCpu);
                    Safe(UpdateGpu);
                    Safe(UpdateMem);
                    Safe(() => UpdateDisks(dt));
                    Safe(() => UpdateNet(dt));
                    // UpdatePower must follow ApplyLhm and UpdateGpu because it sums Cpu.PowerW
                    // and Gpu.PowerW from this tick.
                    Safe(() => UpdatePower(dt));
                    Sys.Uptime = TimeSpan.FromMilliseconds(GetTickCount64());
                    if (top != null) { Sys.Top = top; Sys.Processes = procCount; }
                }
                i++;
                long work = clock.ElapsedMilliseconds - t0;
                // Aims for one tick per second. 150 ms of work sleeps 850 ms, and any tick over
                // 900 ms still sleeps the 100 ms minimum.
                Thread.Sleep((int)Math.Max(100, 1000 - work));
            }
        }

        /// <summary>
        /// Swallows every exception, so one failing reading never ends a worker thread or skips the
        /// steps after it.
        /// </summary>
        static void Safe(Action a) { try { a(); } catch { } }

        void ApplyLhm(LhmSnapshot s) {
            Cpu.TempC = s.CpuTemp;
            Cpu.PowerW = s.CpuPower;
            Cpu.Vcore = s.CpuVcore;
            Gpu.HotC = s.GpuHot;
            AllSensors = s.All;
            // Zero or negative CPU temperatures mean no reading and stay out of the history graph.
            if (s.CpuTemp > 0) Cpu.TempH.Add(s.CpuTemp);
            Cool.Fans = s.Fans;
            Cool.Temps = s.Temps;
            foreach (var f in s.Fans) {  // running max per fan
                // TryGetValue leaves m at 0 for a new fan, so its first reading becomes its
                // maximum.
                float m; Cool.FanMax.TryGetValue(f.Raw, out m);
                if (f.Value > m) Cool.FanMax[f.Raw] = f.Value;
            }
            if (s.Storage != null) {
                foreach (var d in Disks) {
                    if (string.IsNullOrEmpty(d.Model)) continue;
                    // An exact case-insensitive model match wins. Otherwise the first storage
                    // entry whose name contains the model, or is contained in it, is used.
                    StorageReading m = s.Storage.FirstOrDefault(x => x.Name.Equals(d.Model, StringComparison.OrdinalIgnoreCase))
                        ?? s.Storage.FirstOrDefault(x => x.Name.IndexOf(d.Model, StringComparison.OrdinalIgnoreCase) >= 0
                                                       || d.Model.IndexOf(x.Name, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (m == null) continue;
                    // Each field is copied only when the sensor supplied it: temperature above 0,
                    // written GB and used percent at or above 0.
                    if (m.Temp > 0) d.Temp = (int)Math.Round(m.Temp);
                    if (m.WrittenGB >= 0) d.LifeWrittenGB = m.WrittenGB;
                    // WearFromLhm stops SmartLoop from overwriting this wear value with its own
                    // WMI value.
                    if (m.UsedPct >= 0) { d.Wear = (int)Math.Round(m.UsedPct); d.WearFromLhm = true; }
                }
            }
        }

        // ---- who writes ----
        void ApplyWriters(double dt) {
            // Keys pack a pid and a drive index. For example, 1234*32 + 2 = 39490 splits back into
            // pid 1234 and index 2, which is drive 'C'.
            var drained = Writers.Take();          // (pid<<5 | driveIdx) -> bytes
            var pids = pidNames;

            // aggregate per drive letter  ->  name -> bytes
            var byLetter = new Dictionary<char, Dictionary<string, double>>();
            foreach (var kv in drained) {
                int pid = (int)(kv.Key / 32);
                int di = (int)(kv.Key % 32);
                char letter = (char)('A' + di);

                string name;
                if (!pids.TryGetValue(pid, out name)) {
                    try { using (var p = Process.GetProcessById(pid)) name = p.ProcessName; }
                    catch { name = pid == 4 ? "System" : "pid " + pid; }
                }
                Dictionary<string, double> m;
                if (!byLetter.TryGetValue(letter, out m)) { m = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); byLetter[letter] = m; }
                double prev; m.TryGetValue(name, out prev);
                m[name] = prev + kv.Value;
            }

            foreach (var d in Disks) {
                Dictionary<string, double> got;
                byLetter.TryGetValue(char.ToUpperInvariant(d.Letter[0]), out got);

                // every known process on THIS drive, active or not
                var names = new HashSet<string>(d.RateByProc.Keys, StringComparer.OrdinalIgnoreCase);
                if (got != null) foreach (var nm in got.Keys) names.Add(nm);

                foreach (var name in names) {
                    double b = 0;
                    if (got != null) got.TryGetValue(name, out b);
                    float prevRate;
                    d.RateByProc.TryGetValue(name, out prevRate);
                    // decay each tick and fold in fresh bytes
                    float rate = prevRate * 0.65f + (float)(b / dt) * 0.35f;
                    // An entry is dropped only when it wrote nothing this tick and its smoothed
                    // rate is below 1 KiB/s.
                    if (rate < 1024f && b == 0) d.RateByProc.Remove(name);
                    else d.RateByProc[name] = rate;
                    if (b > 0) Ledger.AddProc(d.Letter, name, b);
                }

                d.NowWriter = ""; d.NowWriterBps = 0;
                foreach (var kv in d.RateByProc)
                    if (kv.Value > d.NowWriterBps) { d.NowWriterBps = kv.Value; d.NowWriter = kv.Key; }
                // The highest-rate writer is shown only when it is at or above 256 KiB/s, which
                // hides background trickles.
                if (d.NowWriterBps < 256 * 1024) d.NowWriter = "";

                var top = Ledger.TopToday(d.Letter);
                d.TopWriter = top.Key;
                d.TopWriterBytes = top.Value;
            }

            // The ledger is saved every 10 minutes so a crash loses at most that much writer
            // history.
            if ((DateTime.Now - writersSavedAt).TotalMinutes >= 10) { writersSavedAt = DateTime.Now; Ledger.Save(); }
        }

        // ---- power meter (own kWh, day +/- peak hours) ----
        string PowerFile(string day) { return Path.Combine(DataDir, "power", day + ".txt"); }

        void LoadPower() {
            string f = PowerFile(powerDay);
            if (!File.Exists(f)) return;
            // The file holds two numbers: total kWh, then peak-hour kWh.
            string[] p = File.ReadAllText(f).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            double v;
            if (p.Length > 0 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) KwhToday = v;
            // Peak kWh is clamped to the total so the off-peak share in CostToday can't go
            // negative.
            if (p.Length > 1 && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) KwhPeakToday = Math.Min(v, KwhToday);
        }
        public void SavePower() {
            try {
                Directory.CreateDirectory(Path.Combine(DataDir, "power"));
                // Four decimals with the invariant culture, so LoadPower's invariant parse reads
                // the file back on any locale.
                File.WriteAllText(PowerFile(powerDay), KwhToday.ToString("0.0000", CultureInfo.InvariantCulture) + " " + KwhPeakToday.ToString("0.0000", CultureInfo.InvariantCulture));
            } catch { }
        }
        void UpdatePower(double dt) {
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            // At midnight the old day's totals are written to the old day's file before powerDay
            // changes and the counters reset.
            if (day != powerDay) { SavePower(); powerDay = day; KwhToday = KwhPeakToday = 0; }
            // Negative readings count as 0. A fixed PowerOtherW from settings stands in for parts
            // the sensors don't measure.
            PowerW = Math.Max(0, Cpu.PowerW) + Math.Max(0, Gpu.PowerW) + Cfg.PowerOtherW;
            // Watts times seconds divided by 3,600,000 gives kWh. For example, 300 W for 1 s adds
            // about 0.0000833 kWh.
            double kwh = PowerW * dt / 3600000.0;
            KwhToday += kwh;
            // The same increment is also counted as peak when the settings call this moment peak
            // time.
            if (Cfg.IsPeak(DateTime.Now)) KwhPeakToday += kwh;
            if ((DateTime.Now - powerSavedAt).TotalMinutes >= 10) { powerSavedAt = DateTime.Now; SavePower(); }
        }

        public void SaveWriters() {
            try {
                File.WriteAllText(Path.Combine(DiagDir, "writers.txt"),
                    Ledger.Report(Disks) + Environment.NewLine + "Tracker: " + Writers.Stats() + Environment.NewLine);
            } catch { }
        }

        // ---- init ----
        void InitCpu() {
            // The CPU brand string comes from the registry, with "CPU" used when the value is
            // missing.
            string raw = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "CPU") as string ?? "CPU").Trim();
            Cpu.Name = raw;
            // Removes a trailing "<n>-Core Processor" suffix and the trademark marks to get a
            // short display name.
            string s = Regex.Replace(raw, @"\s+\d+-Core Processor.*$", "", RegexOptions.IgnoreCase);
            s = s.Replace("(R)", "").Replace("(TM)", "").Replace("  ", " ").Trim();
            Cpu.ShortName = s;
            Cpu.Threads = Environment.ProcessorCount;
            object mhz = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz", 0);
            // The registry MHz value is used only when it is an int. Otherwise WMI's MaxClockSpeed
            // fills it in below.
            Cpu.BaseMhz = mhz is int ? (int)mhz : 0;
            Safe(() => {
                using (var s2 = new ManagementObjectSearcher("SELECT NumberOfCores, MaxClockSpeed FROM Win32_Processor"))
                    foreach (var o in s2.Get()) { Cpu.Cores += Convert.ToInt32(o["NumberOfCores"]); if (Cpu.BaseMhz <= 0) Cpu.BaseMhz = Convert.ToSingle(o["MaxClockSpeed"]); }
            });
            cpuTotal = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
            cpuPerf = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total");
            var cat = new PerformanceCounterCategory("Processor Information");
            // Instance names look like "group,core". Sorting on the two numbers puts "0,10" after
            // "0,9" instead of after "0,1".
            string[] inst = cat.GetInstanceNames().Where(i => !i.Contains("_Total"))
                .Select(i => { var p = i.Split(','); int a, b; int.TryParse(p[0], out a); int.TryParse(p.Length > 1 ? p[1] : "0", out b); return new { i, a, b }; })
                .OrderBy(x => x.a).ThenBy(x => x.b).Select(x => x.i).ToArray();
            cpuCores = inst.Select(i => new PerformanceCounter("Processor Information", "% Processor Time", i)).ToArray();
            // Rate counters need a first sample as a baseline. Priming them here makes the first
            // UpdateCpu return real values.
            cpuTotal.NextValue(); cpuPerf.NextValue();
            foreach (var c in cpuCores) c.NextValue();
            Cpu.CoreLoads = new float[cpuCores.Length];
            Cpu.Ok = true;
        }
        void UpdateCpu() {
            if (!Cpu.Ok) return;
            Cpu.Load = Math.Min(100, cpuTotal.NextValue());
            // Processor performance is a percent of base clock, so 3600 MHz at 120% reports 4320
            // MHz.
            Cpu.ClockMhz = Cpu.BaseMhz * cpuPerf.NextValue() / 100f;
            float pk = 0;
            // Each core load and the total load are capped at 100. PeakCore is the busiest core
            // this tick.
            for (int i = 0; i < cpuCores.Length; i++) { float v = Math.Min(100, cpuCores[i].NextValue()); Cpu.CoreLoads[i] = v; if (v > pk) pk = v; }
            Cpu.PeakCore = pk;
            Cpu.LoadH.Add(Cpu.Load);
        }

        void InitGpu() {
            try {
                // Every NVML call returns 0 on success. Any other init code is kept as the error
                // text and the GPU stays disabled.
                int r = Nvml.nvmlInit_v2();
                if (r != 0) { Gpu.Error = "NVML init " + r; return; }
                uint c; Nvml.nvmlDeviceGetCount_v2(out c);
                if (c == 0) { Gpu.Error = "no NVIDIA GPU"; return; }
                // Only the first NVIDIA device is monitored.
                Nvml.nvmlDeviceGetHandleByIndex_v2(0, out gpuDev);
                var sb = new StringBuilder(96);
                Nvml.nvmlDeviceGetName(gpuDev, sb, (uint)sb.Capacity);
                Gpu.Name = sb.ToString();
                Gpu.ShortName = Gpu.Name.Replace("NVIDIA ", "").Replace("GeForce ", "").Trim();
                // NVML reports the power limit in milliwatts.
                uint lim; if (Nvml.nvmlDeviceGetEnforcedPowerLimit(gpuDev, out lim) == 0) Gpu.PowerLimitW = lim / 1000f;
                // Driver version, best-effort only.
                var dsb = new StringBuilder(96);
                try { if (Nvml.nvmlSystemGetDriverVersion(dsb, (uint)dsb.Capacity) == 0) GameData.DriverVersion = dsb.ToString().Trim(); } catch { }
                // Ok is set only after all the calls above, so UpdateGpu never runs with an unset
                // device handle.
                Gpu.Ok = true;
            } catch (DllNotFoundException) { Gpu.Error = "nvml.dll not found"; }
            catch (EntryPointNotFoundException) { Gpu.Error = "old NVIDIA driver"; }
        }
        void UpdateGpu() {
            if (!Gpu.Ok) return;
            IntPtr d = gpuDev;
            Nvml.Util u;
            // Each reading is applied only when its call succeeds, so a failing query keeps its
            // previous value.
            if (Nvml.nvmlDeviceGetUtilizationRates(d, out u) == 0) { Gpu.Load = u.gpu; Gpu.MemLoad = u.memory; }
            uint v;
            if (Nvml.nvmlDeviceGetTemperature(d, 0, out v) == 0) Gpu.TempC = v;
            if (Nvml.nvmlDeviceGetClockInfo(d, 0, out v) == 0) Gpu.CoreMhz = v;
            if (Nvml.nvmlDeviceGetClockInfo(d, 2, out v) == 0) Gpu.MemMhz = v;
            if (Nvml.nvmlDeviceGetPowerUsage(d, out v) == 0) Gpu.PowerW = v / 1000f;
            Nvml.Mem m;
            // Byte counts divided by 2^30 give GiB.
            if (Nvml.nvmlDeviceGetMemoryInfo(d, out m) == 0) { Gpu.VramUsedGB = m.used / 1073741824f; Gpu.VramTotalGB = m.total / 1073741824f; }
            uint e, dc;
            if (Nvml.nvmlDeviceGetEncoderUtilization(d, out e, out dc) == 0) Gpu.Enc = e;
            if (Nvml.nvmlDeviceGetDecoderUtilization(d, out e, out dc) == 0) Gpu.Dec = e;
            int ps; if (Nvml.nvmlDeviceGetPerformanceState(d, out ps) == 0) Gpu.PState = ps;
            if (Nvml.nvmlDeviceGetCurrPcieLinkGeneration(d, out v) == 0) Gpu.PcieGen = (int)v;
            if (Nvml.nvmlDeviceGetCurrPcieLinkWidth(d, out v) == 0) Gpu.PcieWidth = (int)v;
            try {
                // Per-fan speeds are read on drivers that export the newer call. A fan whose read
                // fails stays at 0.
                uint n; if (Nvml.nvmlDeviceGetNumFans(d, out n) == 0 && n > 0) {
                    var fs = new float[n];
                    for (uint i = 0; i < n; i++) { uint fv; if (Nvml.nvmlDeviceGetFanSpeed_v2(d, i, out fv) == 0) fs[i] = fv; }
                    Gpu.Fans = fs;
                }
            } catch (EntryPointNotFoundException) { uint fv; if (Nvml.nvmlDeviceGetFanSpeed(d, out fv) == 0) Gpu.Fans = new[] { (float)fv }; }
            ulong reasons;
            if (Nvml.nvmlDeviceGetCurrentClocksThrottleReasons(d, out reasons) == 0) {
                // The checks go in a fixed order, so when several bits are set the first matching
                // label wins.
                if ((reasons & 0x60) != 0) Gpu.Limit = "THERMAL";
                else if ((reasons & 0x84) != 0) Gpu.Limit = "POWER";
                else if ((reasons & 0x08) != 0) Gpu.Limit = "HW SLOW";
                else if ((reasons & 0x01) != 0) Gpu.Limit = "IDLE";
                else Gpu.Limit = "NONE";
            }
            Gpu.LoadH.Add(Gpu.Load);
            // Negative temperatures are stored as 0 in the history.
            Gpu.TempH.Add(Gpu.TempC < 0 ? 0 : Gpu.TempC);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();
        /// <summary>
        /// The field order and types follow the native struct. dwLength must be set before the
        /// call.
        /// </summary>
        struct MEMORYSTATUSEX { public uint dwLength, dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; }

        void InitMem() {
            int modules = 0; ulong total = 0; int speed = 0; string maker = "";
            using (var s = new ManagementObjectSearcher("SELECT Capacity, ConfiguredClockSpeed, Speed, Manufacturer FROM Win32_PhysicalMemory"))
                foreach (var o in s.Get()) {
                    // Each module adds its capacity. A null property counts as 0.
                    modules++; total += Convert.ToUInt64(o["Capacity"] ?? 0UL);
                    int sp = Convert.ToInt32(o["ConfiguredClockSpeed"] ?? 0);
                    // Configured speed is preferred, with rated speed as the fallback. The fastest
                    // module sets the speed shown.
                    if (sp == 0) sp = Convert.ToInt32(o["Speed"] ?? 0);
                    if (sp > speed) speed = sp;
                    string mk = (o["Manufacturer"] as string ?? "").Trim();
                    // The first real manufacturer name is kept. Names starting with "0" or equal
                    // to "Unknown" are skipped.
                    if (maker == "" && mk != "" && !mk.StartsWith("0") && !mk.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) maker = mk;
                }
            if (modules > 0) {
                // The per-module size is the average, so two modules totalling 32 GiB show as "2 x
                // 16 GB".
                ulong gb = total / (ulong)modules / (1024UL * 1024 * 1024);
                Mem.Modules = modules + " x " + gb + " GB" + (speed > 0 ? "  ·  " + speed + " MT/s" : "") + (maker != "" ? "  ·  " + maker : "");
            }
        }
        void UpdateMem() {
            var m = new MEMORYSTATUSEX(); m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            if (!GlobalMemoryStatusEx(ref m)) return;
            Mem.TotalGB = m.ullTotalPhys / 1073741824f;
            // Used memory is total minus available physical memory, converted to GiB.
            Mem.UsedGB = (m.ullTotalPhys - m.ullAvailPhys) / 1073741824f;
            Mem.Load = Mem.TotalGB > 0 ? Mem.UsedGB / Mem.TotalGB * 100 : 0;
            // The page-file fields give the commit limit and commit in use.
            Mem.CommitLimitGB = m.ullTotalPageFile / 1073741824f;
            Mem.CommitUsedGB = (m.ullTotalPageFile - m.ullAvailPageFile) / 1073741824f;
            Mem.CommitPct = Mem.CommitLimitGB > 0 ? Mem.CommitUsedGB / Mem.CommitLimitGB * 100 : 0;
            Mem.LoadH.Add(Mem.Load);
        }

        void UpdateDisks(double dt) {
            // Rediscover drives only occasionally
            if ((DateTime.Now - drivesRefreshed).TotalSeconds > 15) {
                drivesRefreshed = DateTime.Now;
                // Mark and sweep: every drive is unmarked, drives still present are marked again,
                // and the rest are removed below.
                foreach (var d in Disks) d.Seen = false;
                foreach (var di in DriveInfo.GetDrives()) {
                    if (di.DriveType != DriveType.Fixed || !di.IsReady) continue;
                    // Keeps "C:" from "C:\\", which is also the instance name the LogicalDisk
                    // counters expect.
                    string letter = di.Name.Substring(0, 2).ToUpperInvariant();
                    var ex = Disks.FirstOrDefault(x => x.Letter == letter);
                    if (ex == null) {
                        ex = new DiskData { Letter = letter };
                        try {
                            ex.Rc = new PerformanceCounter("LogicalDisk", "Disk Read Bytes/sec", letter);
                            ex.Wc = new PerformanceCounter("LogicalDisk", "Disk Write Bytes/sec", letter);
                            // The first NextValue primes each counter. If the counters can't be
                            // created the drive is kept but its throughput is skipped.
                            ex.Rc.NextValue(); ex.Wc.NextValue();
                        } catch { ex.Rc = null; ex.Wc = null; }
                        Disks.Add(ex);
                    }
                    ex.Seen = true;
                    ex.Label = di.VolumeLabel;
                    ex.Total = di.TotalSize;
                    ex.Free = di.TotalFreeSpace;
                }
                Disks.RemoveAll(x => !x.Seen);
                // Ordinal sort on the letter keeps the drive order stable between refreshes.
                Disks.Sort((a, b) => string.CompareOrdinal(a.Letter, b.Letter));
            }
            foreach (var d in Disks) {
                if (d.Rc == null) continue;
                try {
                    d.Read = d.Rc.NextValue();
                    d.Write = d.Wc.NextValue();
                    // Bytes per second times dt gives the bytes written this tick. They are added
                    // to the session total and to today's ledger.
                    d.WrittenSession += d.Write * dt;
                    Ledger.AddDrive(d.Letter, d.Write * dt);
                    d.TodayWritten = Ledger.DriveToday(d.Letter);
                } catch { }
            }
        }

        // ---- health / temp / wear / hours from read-only WMI storage queries ----
        // Builds drive letter -> (model, health, tempC, wear%, hours), plus the disk
        // numbers used to separate internal disks from USB/card/virtual disks.
        void SmartLoop() {
            // Waits up to 60 * 500 ms = 30 s for the main loop to find drives, so the first WMI
            // pass has letters to match.
            for (int i = 0; i < 60 && running; i++) {
                lock (Sync) if (Disks.Count > 0) break;
                Thread.Sleep(500);
            }
            while (running) {
                var map = new Dictionary<string, Tuple<string, string, int, int, int>>();
                try {
                    var query = "SELECT * FROM MSFT_PhysicalDisk";
                    var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                    scope.Connect();
                    var byDisk = new Dictionary<string, Tuple<string, string, int, int, int>>();
                    var newInternal = new HashSet<int>();
                    var newDrives = new Dictionary<char, int>();
                    using (var se = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
                        foreach (ManagementObject o in se.Get()) {
                            // DeviceId is the disk number as text. It links these rows to
                            // MSFT_Partition's DiskNumber below.
                            string num = Convert.ToString(o["DeviceId"]);
                            int busType = o["BusType"] == null ? 0 : Convert.ToInt32(o["BusType"]);
                            // Skip 1394, USB, SD/MMC card and virtual disks; keep the rest
                            // as candidate internal physical disks.
                            if (busType != 4 /*1394*/ && busType != 7 /*USB*/
                                && busType != 12 /*SD*/ && busType != 13 /*MMC*/
                                && busType != 14 /*Virtual*/ && busType != 15 /*File backed virtual*/
                                ) { int n; if (int.TryParse(num, out n)) newInternal.Add(n); }
                            string model = (Convert.ToString(o["FriendlyName"]) ?? "").Trim();

                            // A missing health status gives an empty label, as do values other
                            // than 0, 1 and 2.
                            int hs = o["HealthStatus"] == null ? 5 : Convert.ToInt32(o["HealthStatus"]);
                            string health = hs == 0 ? "HEALTHY" : hs == 1 ? "WARNING" : hs == 2 ? "UNHEALTHY" : "";
                            int temp = -1, wear = -1, hours = -1;
                            try {
                                foreach (ManagementObject c in o.GetRelated("MSFT_StorageReliabilityCounter")) {
                                    if (c["Temperature"] != null) temp = Convert.ToInt32(c["Temperature"]);
                                    if (c["Wear"] != null) wear = Convert.ToInt32(c["Wear"]);
                                    if (c["PowerOnHours"] != null) hours = Convert.ToInt32(c["PowerOnHours"]);
                                }
                            } catch { }
                            // A temperature of 0 is treated as no reading.
                            if (temp == 0) temp = -1;
                            byDisk[num] = Tuple.Create(model, health, temp, wear, hours);
                        }

                    using (var pe = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition")))
                        foreach (ManagementObject part in pe.Get()) {
                            if (part["DriveLetter"] == null) continue;
                            // Partitions without a drive letter are skipped.
                            char L = Convert.ToChar(part["DriveLetter"]); if (L == 0 || L == ' ') continue;
                            string num = Convert.ToString(part["DiskNumber"]);
                            int dn; if (int.TryParse(num, out dn)) newDrives[char.ToUpperInvariant(L)] = dn;
                            Tuple<string, string, int, int, int> info;
                            // The result is keyed as "C:" to match DiskData.Letter.
                            if (byDisk.TryGetValue(num, out info)) map[char.ToUpperInvariant(L) + ":"] = info;
                        }
                    // New sets are built fully and then swapped in, so a failed query leaves the
                    // previous sets in place.
                    lock (internalDisks) { internalDisks.Clear(); internalDisks.UnionWith(newInternal); }
                    driveDisks = newDrives;
                } catch { }
                lock (Sync) foreach (var d in Disks) {
                    Tuple<string, string, int, int, int> h;
                    if (map.TryGetValue(d.Letter, out h)) {
                        d.Model = h.Item1; d.Health = h.Item2; d.Hours = h.Item5;
                        // WMI temperature overrides only when positive. Wear is taken only when
                        // the sensor library hasn't supplied it.
                        if (h.Item3 > 0) d.Temp = h.Item3;
                        if (h.Item4 >= 0 && !d.WearFromLhm) d.Wear = h.Item4;
                    }
                }
                Safe(Win.Poll);
                if (Hw.Soon || (DateTime.Now - Hw.CheckedAt).TotalMinutes >= 5) {
                    // A copy of the internal disk set is passed so Hw.Check can't see a mid-update
                    // set.
                    HashSet<int> inside; lock (internalDisks) inside = new HashSet<int>(internalDisks);
                    Safe(() => Hw.Check(Cfg.HwAck, inside, driveDisks, Path.Combine(DiagDir, "hwerrors.txt")));
                }
                // Once the drives are named, re-ask WMI only once a minute; while some
                // are still unmapped, try again sooner.
                bool unmapped; lock (Sync) unmapped = Disks.Any(x => x.Model == "");
                // Retries after 10 s while some drive has no model and WMI returned at least one
                // mapping. Otherwise it waits 60 s.
                int wait = unmapped && map.Count > 0 ? 10 : 60;
                // Sleeping in 1 s steps lets Stop end this thread within about a second.
                for (int i = 0; i < wait && running; i++) Thread.Sleep(1000);
            }
        }

        void UpdateNet(double dt) {
            // The adapter is chosen again every 30 s, so a switch between networks is picked up.
            if (netIf == null || (DateTime.Now - netRefreshed).TotalSeconds > 30) {
                netRefreshed = DateTime.Now;
                // Only adapters that are up, not loopback or tunnel, with an IPv4
                // gateway - the fastest of those, not the first one returned.
                var best = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                             && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => { IPInterfaceProperties p = null; try { p = n.GetIPProperties(); } catch { } return new { n, p }; })
                    .Where(x => x.p != null && x.p.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                && !g.Address.ToString().StartsWith("0.")))
                    .OrderByDescending(x => x.n.Speed)
                    .FirstOrDefault();
                if (best != null) {
                    // A different adapter has unrelated byte counters, so the baseline resets and
                    // the next tick computes no rate.
                    if (netIf == null || netIf.Id != best.n.Id) { lastRx = lastTx = -1; }
                    netIf = best.n;
                    Net.Adapter = best.n.Name;
                    Net.LinkBps = best.n.Speed;
                    var ip = best.p.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    Net.Ip = ip != null ? ip.Address.ToString() : "";
                }
                // Only established TCP connections are counted, and only during the 30 s refresh.
                try { Net.TcpConns = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.State == TcpState.Established); } catch { }
            }
            if (netIf == null) { Net.Ok = false; return; }

            var st = netIf.GetIPStatistics();
            long rx = st.BytesReceived, tx = st.BytesSent;
            // A tick is skipped when a counter went backwards, for example after an adapter reset,
            // so no negative rate is recorded.
            if (lastRx >= 0 && rx >= lastRx && tx >= lastTx) {
                // Rate is the byte delta over dt. 3 MB received in a 1 s tick gives 3 MB/s.
                Net.Rx = (float)((rx - lastRx) / dt);
                Net.Tx = (float)((tx - lastTx) / dt);
                Net.RxSession += rx - lastRx; Net.TxSession += tx - lastTx;
                Net.RxH.Add(Net.Rx); Net.TxH.Add(Net.Tx);
                if (Net.Rx > Net.PeakRx) Net.PeakRx = Net.Rx;
                if (Net.Tx > Net.PeakTx) Net.PeakTx = Net.Tx;
            }
            lastRx = rx; lastTx = tx;
            Net.Ok = true;
        }

        List<ProcLoad> TopProcesses(out int count) {
            DateTime now = DateTime.UtcNow;
            // Wall time since the previous scan, which is about 3 s because the scan runs every
            // third tick.
            double wall = (now - procAt).TotalMilliseconds;
            procAt = now;
            var cur = new Dictionary<int, TimeSpan>();
            var agg = new Dictionary<string, double>();
            var procs = Process.GetProcesses();
            count = procs.Length;
            var names = new Dictionary<int, string>();
            foreach (var p in procs) {
                try {
                    // Pid 0 is skipped. Processes whose times can't be read throw and are passed
                    // over by the catch.
                    if (p.Id == 0) continue;
                    names[p.Id] = p.ProcessName;
                    TimeSpan t = p.TotalProcessorTime;
                    cur[p.Id] = t;
                    TimeSpan prev;
                    // CPU percentages are computed only for processes seen in the last scan and
                    // when the gap is under 30 s, so a stale baseline gives no result.
                    if (procPrev.TryGetValue(p.Id, out prev) && wall < 30000) {
                        // CPU time is divided by wall time and logical processor count. For
                        // example, 500 ms of CPU in a 1000 ms wall on 8 threads gives 6.25%.
                        double pct = (t - prev).TotalMilliseconds / wall / Environment.ProcessorCount * 100;
                        double v; agg.TryGetValue(p.ProcessName, out v);
                        // Processes with the same name are summed, so multi-process apps show as
                        // one entry.
                        agg[p.ProcessName] = v + pct;
                    }
                } catch { }
                finally { p.Dispose(); }
            }
            procPrev = cur;
            pidNames = names;
            // Returns the four busiest names, each capped at 100%.
            return agg.OrderByDescending(kv => kv.Value).Take(4)
                      .Select(kv => new ProcLoad { Name = kv.Key, Pct = (float)Math.Min(100, kv.Value) }).ToList();
        }

        static bool IsAdmin() {
            try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); } catch { return false; }
        }

        /// <summary>
        /// The diag and data folders sit under the application's base directory.
        /// </summary>
        public static string DiagDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diag"); } }
        public static string DataDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"); } }
    }
    // NVIDIA's management library: only the calls UpdateGpu and InitGpu make. 0 = NVML_SUCCESS.
    static class Nvml {
        const string Dll = "nvml.dll";
        /// <summary>
        /// Field order follows NVML's native structs, since the calls fill them by position.
        /// </summary>
        public struct Util { public uint gpu, memory; }
        public struct Mem { public ulong total, free, used; }
        [DllImport(Dll)] public static extern int nvmlInit_v2();
        [DllImport(Dll)] public static extern int nvmlDeviceGetCount_v2(out uint count);
        [DllImport(Dll)] public static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
        /// <summary>
        /// The name is written into the caller's StringBuilder, up to the capacity passed as the
        /// length.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Ansi)] public static extern int nvmlDeviceGetName(IntPtr device, StringBuilder name, uint length);
        [DllImport(Dll, CharSet = CharSet.Ansi)] public static extern int nvmlSystemGetDriverVersion(StringBuilder version, uint length);
        [DllImport(Dll)] public static extern int nvmlDeviceGetEnforcedPowerLimit(IntPtr device, out uint milliwatts);
        [DllImport(Dll)] public static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Util util);
        [DllImport(Dll)] public static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temp);
        [DllImport(Dll)] public static extern int nvmlDeviceGetClockInfo(IntPtr device, int type, out uint mhz);
        [DllImport(Dll)] public static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);
        [DllImport(Dll)] public static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out Mem mem);
        [DllImport(Dll)] public static extern int nvmlDeviceGetEncoderUtilization(IntPtr device, out uint util, out uint samplingUs);
        [DllImport(Dll)] public static extern int nvmlDeviceGetDecoderUtilization(IntPtr device, out uint util, out uint samplingUs);
        [DllImport(Dll)] public static extern int nvmlDeviceGetPerformanceState(IntPtr device, out int pstate);
        [DllImport(Dll)] public static extern int nvmlDeviceGetCurrPcieLinkGeneration(IntPtr device, out uint gen);
        [DllImport(Dll)] public static extern int nvmlDeviceGetCurrPcieLinkWidth(IntPtr device, out uint width);
        [DllImport(Dll)] public static extern int nvmlDeviceGetNumFans(IntPtr device, out uint fans);
        /// <summary>
        /// When this entry point is missing, the call throws EntryPointNotFoundException, which
        /// UpdateGpu catches to fall back to the single-fan call.
        /// </summary>
        [DllImport(Dll)] public static extern int nvmlDeviceGetFanSpeed_v2(IntPtr device, uint fan, out uint pct);
        [DllImport(Dll)] public static extern int nvmlDeviceGetFanSpeed(IntPtr device, out uint pct);
        [DllImport(Dll)] public static extern int nvmlDeviceGetCurrentClocksThrottleReasons(IntPtr device, out ulong reasons);
    }
}
