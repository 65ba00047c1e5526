/*
 * Holds the readings for each monitored part, the fixed-size sample history behind them, and a
 * background check of the PawnIO driver service. The data classes are plain field bags, and in
 * several of them -1 in a number or "" in a string marks a reading that is not available. Each
 * History keeps the last N samples in a ring: Add overwrites the oldest once it is full, and
 * ToArray returns the samples oldest first. PawnCheck polls on its own low-priority thread between
 * Start and Stop and publishes Installed and Running after each scan, setting CheckedOnce after
 * the first one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace TelsaVia {
    // ---------- history ----------
    class History {
        /// <summary>
        /// head is the slot the next Add writes; count grows to buf.Length and then stays there.
        /// </summary>
        readonly float[] buf; int count, head;
        public History(int n) { buf = new float[n]; }
        public int Capacity { get { return buf.Length; } }
        /// <summary>
        /// Example with capacity 3: after adding 1, 2, 3 and 4 the buffer is [4, 2, 3], head is 1
        /// and count stays 3.
        /// </summary>
        public void Add(float v) { buf[head] = v; head = (head + 1) % buf.Length; if (count < buf.Length) count++; }
        /// <summary>
        /// start steps back count slots from head, wrapping around. In the example above (head 1,
        /// count 3) start is 1, which gives 2, 3, 4, oldest first; before the buffer fills, start
        /// is 0.
        /// </summary>
        public float[] ToArray() { var r = new float[count]; int start = (head - count + buf.Length) % buf.Length; for (int i = 0; i < count; i++) r[i] = buf[(start + i) % buf.Length]; return r; }
        /// <summary>
        /// Order does not matter here, so it scans the first count slots directly, and those are
        /// exactly the filled ones because writes begin at slot 0. Starting from 0 means the result
        /// is never below 0, and an empty history gives 0.
        /// </summary>
        public float Max() { float m = 0; for (int i = 0; i < count; i++) if (buf[i] > m) m = buf[i]; return m; }
    }

    // ---------- data types ----------
    class CpuData {
        public int Cores, Threads; public float BaseMhz, ClockMhz; public float Load; public float PeakCore;
        public bool Ok;
        public string Name = "CPU", ShortName = "CPU";
        public float TempC = -1, PowerW = -1, Vcore = -1;   // -1 = not available
        public float[] CoreLoads = new float[0];
        /// <summary>
        /// Each series keeps only its latest 90 samples; older ones are overwritten.
        /// </summary>
        public History LoadH = new History(90), TempH = new History(90);
    }
    class GpuData {
        public bool Ok; public float Load, MemLoad, CoreMhz, MemMhz; public float VramUsedGB, VramTotalGB; public float Enc, Dec;
        public string Name = "GPU", ShortName = "GPU", Error = "";
        public float HotC = -1, TempC = -1, PowerW = -1, PowerLimitW = -1;
        public float[] Fans = new float[0];
        public int PState = -1; public int PcieGen = -1, PcieWidth = -1;
        public string Limit = "";
        public History LoadH = new History(90), TempH = new History(90);
    }
    class MemData {
        public float UsedGB, TotalGB, Load, CommitPct, CommitUsedGB, CommitLimitGB;
        public string Modules = "";
        public History LoadH = new History(90);
    }
    // Per-drive readings.
    class DiskData {
        public long Total, Free; public float Read, Write;
        public double WrittenSession;
        public bool Seen;
        public bool WearFromLhm;
        // Who is writing right now, the biggest writer, and what was written today.
        public float NowWriterBps;
        public double TopWriterBytes;
        public double TodayWritten;
        /// <summary>
        /// Keys ignore case, so names that differ only in letter case share one entry.
        /// </summary>
        internal Dictionary<string, float> RateByProc = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        // Per-drive read and write counters.
        internal PerformanceCounter Rc, Wc;
        public string Letter = "", Label = "", Model = "", Health = "";
        public int Temp = -1, Wear = -1, Hours = -1;
        public float LifeWrittenGB = -1;
        public string NowWriter = "", TopWriter = "";
    }
    class NetData {
        public bool Ok;
        public string Adapter = "", Ip = "";
        public long LinkBps; public float Rx, Tx, PeakRx, PeakTx;
        public double RxSession, TxSession;
        public int TcpConns;
        public History RxH = new History(90), TxH = new History(90);
    }
    class ProcLoad { public string Name; public float Pct; }
    class CoolData {
        public List<Reading> Fans = new List<Reading>();
        public Dictionary<string, float> FanMax = new Dictionary<string, float>();   // peak RPM seen per fan this session
        public List<Reading> Temps = new List<Reading>();  // motherboard sensors
    }
    class SysData {
        public string Host = Environment.MachineName;
        public TimeSpan Uptime; public int Processes;
        public bool IsAdmin;
        public List<ProcLoad> Top = new List<ProcLoad>();
    }

    // ---------- PawnIO driver ----------
    // The sensor library needs the PawnIO driver for CPU and board sensors; the report says why
    // they are blank when it is missing or stopped.
    class PawnCheck {
        public volatile string Installed = "";   // version text, "" = not installed
        public volatile bool Running, CheckedOnce;
        /// <summary>
        /// Private stop flag for the polling thread, separate from the public Running, which
        /// reports the driver service's state.
        /// </summary>
        volatile bool running;

        /// <summary>
        /// Each call starts a new background thread, which loops only while the flag is true and
        /// does not keep the process alive.
        /// </summary>
        public void Start() {
            running = true;
            new Thread(() => {
                while (running) {
                    Check();
                    // Again every 5 minutes, in 1 s steps so Stop takes effect quickly.
                    for (int i = 0; i < 300 && running; i++) Thread.Sleep(1000);
                }
            }) { IsBackground = true, Name = "pawnio", Priority = ThreadPriority.Lowest }.Start();
        }
        /// <summary>
        /// The thread notices within about a second, at the end of its current sleep step or check.
        /// </summary>
        public void Stop() { running = false; }

        /// <summary>
        /// Results go into locals and are copied to the public fields only at the end, so those
        /// fields change once per scan rather than during it. If the scan throws, whatever was
        /// found up to that point is still published.
        /// </summary>
        void Check() {
            string inst = ""; bool run = false;
            try {
                // GetDevices lists driver services, not ordinary services; each controller is
                // disposed after it is looked at.
                foreach (var sc in ServiceController.GetDevices())
                    using (sc) {
                        if (!sc.ServiceName.Equals("PawnIO", StringComparison.OrdinalIgnoreCase)) continue;
                        run = sc.Status == ServiceControllerStatus.Running;
                        // The service was found, so until a file version is read the report says
                        // the version is unknown.
                        inst = "version unknown";
                        // The version comes from the driver file the service points at.
                        string img = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + sc.ServiceName, "ImagePath", "") as string ?? "";
                        // Removes the \??\ prefix an NT path can carry, then expands variables
                        // such as %SystemRoot%.
                        img = Environment.ExpandEnvironmentVariables(img.Replace(@"\??\", ""));
                        // Substring(11) keeps the backslash after SystemRoot, so
                        // \SystemRoot\System32\drivers\x.sys becomes the Windows folder followed
                        // by \System32\drivers\x.sys. A relative path is taken as relative to the
                        // Windows folder.
                        if (img.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) img = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + img.Substring(11);
                        else if (img != "" && !System.IO.Path.IsPathRooted(img)) img = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), img);
                        // A missing file or an empty version leaves the text "version unknown".
                        if (System.IO.File.Exists(img)) { string v = FileVersionInfo.GetVersionInfo(img).FileVersion; if (!string.IsNullOrEmpty(v)) inst = v.Trim(); }
                    }
            } catch { }
            // CheckedOnce is written last; until it is true, the report says "not checked yet"
            // rather than "NOT installed".
            Installed = inst; Running = run; CheckedOnce = true;
        }
    }
}
