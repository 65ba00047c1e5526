/*
 * Tracks the frame rate of the foreground game and keeps per-game session statistics from the CSV
 * stream of a PresentMon child process. A background thread in FpsMon starts PresentMon, parses
 * each CSV row into a frame and puts it on a concurrent queue. Tick, called periodically by the
 * host, drains that queue and keeps only the foreground process's frames. It updates GameData's
 * live fps, 1% low and history, and opens, feeds and closes sessions. EndSession turns a session
 * of at least a minute into a GameSummary and a games.tsv row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TelsaVia
{
    // FPS + last-played tracking. PresentMon writes v1_metrics CSV to stdout; columns are
    // found by name in the header. A game "session" runs from its first measured frame until
    // no frames have come from it for a minute.
    class GameData
    {
        public bool Active;        // a measured game is in the foreground
        public bool NotGame;       // the focused window matched a not-a-game rule
        public string App = "";
        public string Exe = "";        // actual .exe behind the process name, for the rule dialog
        public string Friendly = "";   // name from the version resource, when there is one
        public float Fps;
        public float Low1;         // 1% low fps, last 3000 frames
        public float FrameMs;
        public History FpsH = new History(90);
        public string Status = "";
        public GameSummary Last;   // last completed session

        internal string SessApp = "";
        internal DateTime SessStart, SessLastSeen;
        internal long SessFrames;
        internal double SessMs;
        internal readonly int[] Hist = new int[2001];   // frames by 0.1 ms
        internal float PeakCpu = -1f, PeakGpu = -1f, PeakHot = -1f;   // sensor peaks during the session
        internal static string DriverVersion = "";

        // Grows the session's peak readings.
        public void TrackPeaks(float cpu, float gpu, float hot)
        {
            // Peaks grow only while a counted game session is open, so sensor readings taken
            // outside games never reach a summary; -1 stays as "no reading".
            if (!Active || NotGame || SessApp == "") return;
            if (cpu > PeakCpu) PeakCpu = cpu;
            if (gpu > PeakGpu) PeakGpu = gpu;
            if (hot > PeakHot) PeakHot = hot;
        }

        // Windows build with update revision, read from the registry.
        internal static string WinBuild
        {
            // Result is CurrentBuild and UBR joined by a dot, or just CurrentBuild when UBR is
            // absent; a missing key or any registry error gives an empty string.
            get
            {
                try
                {
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (k == null) return "";
                        string b = k.GetValue("CurrentBuild") as string ?? "";
                        object ubr = k.GetValue("UBR");
                        return ubr != null ? b + "." + ubr : b;
                    }
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Resets every per-session counter, the histogram and the peaks, so nothing carries over
        /// from the previous game.
        /// </summary>
        internal void StartSession(string app)
        {
            SessApp = app;
            SessStart = SessLastSeen = DateTime.Now;
            SessFrames = 0; SessMs = 0;
            Array.Clear(Hist, 0, Hist.Length);
            PeakCpu = PeakGpu = PeakHot = -1f;
        }

        internal void EndSession()
        {
            // Played time runs to the last frame seen, not to now, so the minute of silence that
            // closes a session is not counted.
            var played = SessLastSeen - SessStart;
            if (played.TotalSeconds >= 60 && SessFrames > 0 && SessMs > 0)
            {
                // Walks the histogram from the slowest bucket down until it holds 1% of all
                // frames. For example, with 10,000 frames the target is 100; if the slowest 100
                // frames reach down to bucket 250 (25.0 ms), Low1 is 1000 / 25 = 40 fps. Bucket 0
                // means no frame was found, and Low1 becomes 0.
                long target = Math.Max(1, SessFrames / 100), acc = 0;
                int b = Hist.Length - 1;
                for (; b > 0; b--) { acc += Hist[b]; if (acc >= target) break; }
                var s = new GameSummary
                {
                    App = SessApp, Played = played, Ended = SessLastSeen,
                    Avg = (float)(SessFrames / (SessMs / 1000.0)),
                    Low1 = b > 0 ? 1000f / (b / 10f) : 0,
                    PeakCpu = PeakCpu, PeakGpu = PeakGpu, PeakHot = PeakHot,
                    Driver = DriverVersion, WinBuild = WinBuild
                };
                // Last is set before the file write, so the summary is still shown when writing
                // fails.
                Last = s;
                try
                {
                    Directory.CreateDirectory(SensorHub.DataDir);
                    string path = Path.Combine(SensorHub.DataDir, "games.tsv");
                    // The header row is written only when the file is created; later sessions only
                    // append.
                    if (!File.Exists(path))
                        File.WriteAllText(path, "ended\tgame\tminutes\tavg_fps\tlow1_fps\tpeak_cpu_c\tpeak_gpu_c\tpeak_hotspot_c\tgpu_driver\twindows_build\n");
                    // Invariant culture keeps decimal points and dates stable whatever the user's
                    // locale is, so the TSV parses the same everywhere.
                    var ci = CultureInfo.InvariantCulture;
                    File.AppendAllText(path, string.Join("\t", new[] {
                        s.Ended.ToString("yyyy-MM-dd HH:mm", ci), s.App, played.TotalMinutes.ToString("0", ci),
                        s.Avg.ToString("0", ci), s.Low1.ToString("0", ci), s.PeakCpu.ToString("0", ci),
                        s.PeakGpu.ToString("0", ci), s.PeakHot.ToString("0", ci), s.Driver, s.WinBuild
                    }) + "\n");
                }
                catch { }
            }
            // Cleared in every case, so a session shorter than a minute is dropped without a
            // summary.
            SessApp = "";
        }
    }

    /// <summary>
    /// Owns the PresentMon child process and its reader thread. It hands frames to Tick through the
    /// queue, which is the only state the two threads share.
    /// </summary>
    class FpsMon
    {
        /// <summary>
        /// Filled by the reader thread and drained by Tick on the caller's thread; capped at 20,000
        /// frames.
        /// </summary>
        readonly ConcurrentQueue<Frame> q = new ConcurrentQueue<Frame>();
        /// <summary>
        /// The foreground game's last frame times, at most 3000, used for the live 1% low.
        /// </summary>
        readonly List<float> recent = new List<float>();
        int curPid = -1;
        /// <summary>
        /// Time of the last Tick that found foreground frames; Active drops only after 3 seconds
        /// without any.
        /// </summary>
        DateTime lastFrameAt = DateTime.MinValue;
        volatile bool running;
        Process pm;
        IntPtr job = IntPtr.Zero;
        string diagPath;
        public string Status = "starting";

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);

        // Game name from the process name: drops ".exe" and common build suffixes.
        internal static string GameName(string exe)
        {
            // Each suffix is tried once, in list order, and only when more than two characters
            // would remain. So "ShooterClient" becomes "Shooter", while "XClient" is kept whole.
            string g = exe ?? "";
            if (g.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) g = g.Substring(0, g.Length - 4);
            // strip common build suffixes so one game is one name
            foreach (string suf in new[] { "-Win64-Shipping", "-WinGDK-Shipping", "-Shipping", "-Win64", "_x64", "_DX12", "_DX11", "_BE", "_EAC", "Client" })
                if (g.Length > suf.Length + 2 && g.EndsWith(suf, StringComparison.OrdinalIgnoreCase)) g = g.Substring(0, g.Length - suf.Length);
            return g;
        }

        public void Start(string diag)
        {
            diagPath = diag;
            // Set before the thread starts so Loop's while condition is true on its first check.
            running = true;
            var t = new Thread(Loop) { IsBackground = true, Name = "presentmon" };
            t.Start();
        }

        public void Stop()
        {
            running = false;
            // Killing the child closes its stdout, which ends RunOnce's read loop; running=false
            // then stops Loop from relaunching.
            try { if (pm != null && !pm.HasExited) pm.Kill(); } catch { }
        }

        // Runs PresentMon and relaunches it after a pause whenever it stops.
        void Loop()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PresentMon.exe");
            if (!File.Exists(exe)) { Status = "PresentMon.exe missing"; return; }

            // Created once for all relaunches. When it returns zero, children are still started
            // but are not tied to this process's lifetime.
            job = Job.CreateKillOnClose();

            while (running)
            {
                try { RunOnce(exe); }
                catch (Exception ex) { Status = "error: " + ex.Message; Diag("error " + ex); }
                // The 15-second pause is made of one-second sleeps so that Stop takes effect
                // within about a second.
                for (int i = 0; i < 15 && running; i++) Thread.Sleep(1000);
            }
        }

        void RunOnce(string exe)
        {
            // --stop_existing_session: a session left over from an earlier run would block the start.
            var psi = new ProcessStartInfo(exe,
                "--output_stdout --no_console_stats --v1_metrics --stop_existing_session --session_name FenteTor --no_track_input --no_track_gpu --exclude dwm.exe --exclude FenteTor.exe")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            // The last run's process and its output pipe are let go before the next one starts.
            if (pm != null) { pm.StandardOutput.Dispose(); pm.Dispose(); pm = null; }
            // stderr is read asynchronously into the diag log so a full error pipe cannot stall
            // PresentMon while stdout is read synchronously here.
            pm = Process.Start(psi);
            if (job != IntPtr.Zero) Job.Assign(job, pm.Handle);
            pm.ErrorDataReceived += (o, e) => { if (!string.IsNullOrEmpty(e.Data)) Diag("stderr " + e.Data); };
            pm.BeginErrorReadLine();
            Status = "running";

            var sr = MakeReader(pm.StandardOutput.BaseStream);
            string header = sr.ReadLine();   // always read: leaving it in would read as a frame
            Diag("header " + header);
            if (header == null) { Status = "PresentMon exited"; return; }
            // Columns are located by header name, and "FrameTime" is accepted when
            // "msBetweenPresents" is absent. need is the highest index used, so shorter rows are
            // skipped rather than indexed past their end.
            var cols = header.Split(',');
            Func<string, int> idx = name => Array.FindIndex(cols, c => c.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
            int iApp = idx("Application"), iPid = idx("ProcessID"), iMs = idx("msBetweenPresents");
            if (iMs < 0) iMs = idx("FrameTime");
            if (iApp < 0 || iPid < 0 || iMs < 0) { Status = "unexpected CSV"; pm.Kill(); return; }
            int need = Math.Max(iApp, Math.Max(iPid, iMs));

            string line;
            while (running && (line = sr.ReadLine()) != null)
            {
                var f = line.Split(',');
                if (f.Length <= need) continue;
                // Rows with an unparsable pid or frame time, or a time outside (0, 2000] ms, are
                // dropped silently.
                if (!int.TryParse(f[iPid], out int pid)) continue;
                if (!float.TryParse(f[iMs], NumberStyles.Float, CultureInfo.InvariantCulture, out float ms)) continue;
                if (ms <= 0f || ms > 2000f) continue;
                // When the consumer falls behind, the oldest frames are discarded to keep the
                // queue at 20,000.
                q.Enqueue(new Frame { Pid = pid, App = f[iApp], Ms = ms });
                while (q.Count > 20000) q.TryDequeue(out _);
            }
            // stdout closed = PresentMon died. Loop() relaunches after a pause.
            Status = "PresentMon stopped";
            Diag("stdout closed");
        }

        struct Frame { public int Pid; public string App; public float Ms; }

        // Encoding sniff so a Unicode or UTF-8 CSV both decode cleanly.
        static StreamReader MakeReader(Stream s)
        {
            // Up to two bytes are read to guess the encoding and then replayed through
            // PrefixStream so the reader still sees them. With an ASCII first character, UTF-16 LE
            // has a zero second byte. A byte-order mark, when present, still decides the encoding.
            var bom = new byte[2];
            int n = 0;
            while (n < 2) { int r = s.Read(bom, n, 2 - n); if (r <= 0) break; n += r; }
            bool uni = n == 2 && bom[1] == 0;   // UTF-16 LE: second byte is zero
            return new StreamReader(new PrefixStream(bom, n, s), uni ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8, true);
        }

        // Product name out of the game's own version resource, cached per pid.
        readonly Dictionary<int, string> friendlyByPid = new Dictionary<int, string>();
        string FriendlyName(int pid, string fallback)
        {
            string hit;
            // Both hits and fallbacks are cached, so a process whose module cannot be read is not
            // queried again for that pid.
            if (friendlyByPid.TryGetValue(pid, out hit)) return hit;
            hit = fallback;
            try
            {
                using (var proc = Process.GetProcessById(pid))
                {
                    string path = proc.MainModule.FileName;
                    var vi = FileVersionInfo.GetVersionInfo(path);
                    string d = (vi.FileDescription ?? "").Trim();
                    // A FileDescription that is empty, contains "Shipping" or ends in ".exe" gives
                    // way to ProductName; a name over 48 characters is not used.
                    if (d == "" || d.IndexOf("Shipping", StringComparison.OrdinalIgnoreCase) >= 0 || d.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        d = (vi.ProductName ?? "").Trim();
                    if (d != "" && d.Length <= 48) hit = d;
                }
            }
            catch { }
            // The whole cache is cleared past 200 entries, which bounds its size as pids are
            // reused.
            if (friendlyByPid.Count > 200) friendlyByPid.Clear();
            friendlyByPid[pid] = hit;
            return hit;
        }

        public void Tick(GameData g, HashSet<string> notGames)
        {
            // Every queued frame is drained on each tick; frames from any process other than the
            // foreground one are thrown away.
            int fg = ForegroundPid();
            var byPid = new Dictionary<int, List<Frame>>();
            Frame fr;
            while (q.TryDequeue(out fr))
            {
                List<Frame> lst;
                if (!byPid.TryGetValue(fr.Pid, out lst)) { lst = new List<Frame>(); byPid[fr.Pid] = lst; }
                lst.Add(fr);
            }

            List<Frame> mine;
            // At least two frames in this tick are needed before the foreground process counts as
            // a game.
            if (fg > 0 && byPid.TryGetValue(fg, out mine) && mine.Count >= 2)
            {
                // Switching to another process restarts the live window and the fps history graph.
                if (fg != curPid) { recent.Clear(); curPid = fg; g.FpsH = new History(90); }
                lastFrameAt = DateTime.Now;
                string name = GameName(mine[0].App);
                string proc = mine[0].App ?? "";
                if (proc.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) proc = proc.Substring(0, proc.Length - 4);
                // not-a-game list, by process name or game name
                bool isGame = notGames == null || (!notGames.Contains(proc) && !notGames.Contains(name));
                g.NotGame = !isGame;
                g.Exe = proc + ".exe";
                g.Friendly = FriendlyName(fg, name);
                if (isGame)
                {
                    // A different game name ends the current session, when there is one, and
                    // starts a new one at once.
                    if (!string.Equals(g.SessApp, name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (g.SessApp != "") g.EndSession();
                        g.StartSession(name);
                    }
                    g.SessLastSeen = DateTime.Now;
                }
                float sum = 0;
                foreach (var f2 in mine)
                {
                    sum += f2.Ms;
                    recent.Add(f2.Ms);
                    if (isGame)
                    {
                        g.SessFrames++;
                        g.SessMs += f2.Ms;
                        // Each frame goes to a 0.1 ms bucket, so 16.7 ms lands in bucket 167;
                        // frames of 200 ms and longer all share the last bucket.
                        g.Hist[Math.Min(2000, (int)(f2.Ms * 10f))]++;
                    }
                }
                if (recent.Count > 3000) recent.RemoveRange(0, recent.Count - 3000);
                // Live fps is the mean over this tick's frames: a mean of 8 ms gives 125 fps.
                g.FrameMs = sum / mine.Count;
                g.Fps = g.FrameMs > 0 ? 1000f / g.FrameMs : 0;
                var arr = recent.ToArray(); Array.Sort(arr);
                // Takes the 99th-percentile frame time of the sorted window. With 3000 entries the
                // index is 2970; if that entry is 20 ms, Low1 is 50 fps.
                float p99 = arr[(int)Math.Min(arr.Length - 1, Math.Floor(arr.Length * 0.99))];
                g.Low1 = p99 > 0 ? 1000f / p99 : 0;
                g.App = name;
                g.Active = true;
                g.FpsH.Add(g.Fps);
            }
            else if ((DateTime.Now - lastFrameAt).TotalSeconds > 3)
            {
                // Only live values are reset here; an open session waits for the one-minute check
                // below.
                g.Active = false;
                g.Fps = 0;
                curPid = -1;
                recent.Clear();
            }
            // no frames from the session's game for a minute: close the session
            if (g.SessApp != "" && (DateTime.Now - g.SessLastSeen).TotalSeconds > 60)
                g.EndSession();
            g.Status = Status;
        }

        void Diag(string s)
        {
            // Diagnostics are best effort; a failing write is ignored.
            try { File.AppendAllText(diagPath, DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine); }
            catch { }
        }

        static int ForegroundPid()
        {
            // -1 when no window has focus, so no pid can match.
            IntPtr h = GetForegroundWindow();
            if (h == IntPtr.Zero) return -1;
            GetWindowThreadProcessId(h, out int pid);
            return pid;
        }
    }

    // Bytes sniffed off the stream are put back in front.
    class PrefixStream : Stream
    {
        /// <summary>
        /// Read hands out the held prefix bytes first, never mixing them with inner bytes in one
        /// call, and then reads straight from the wrapped stream.
        /// </summary>
        readonly byte[] pre; int preLen, prePos;
        readonly Stream inner;
        public PrefixStream(byte[] p, int n, Stream s) { pre = p; preLen = n; inner = s; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (prePos < preLen)
            {
                int take = Math.Min(count, preLen - prePos);
                Array.Copy(pre, prePos, buffer, offset, take);
                prePos += take;
                return take;
            }
            return inner.Read(buffer, offset, count);
        }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
    }

    // Kill-on-close job object, so PresentMon ends together with this process.
    static class Job
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr a, string name);
        [DllImport("kernel32.dll")]
        static extern bool SetInformationJobObject(IntPtr job, int cls, ref EXT info, uint len);
        [DllImport("kernel32.dll")]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr proc);

        [StructLayout(LayoutKind.Sequential)]
        struct BASIC { public long PerProcessUserTimeLimit, PerJobUserTimeLimit; public uint LimitFlags; public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)]
        struct IO { public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; }
        [StructLayout(LayoutKind.Sequential)]
        struct EXT { public BASIC Basic; public IO Io; public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed; }

        /// <summary>
        /// The job handle stays open for the life of this process; when the handle closes as the
        /// process ends, the job's processes are killed. On failure the zero handle is returned and
        /// Loop skips assignment.
        /// </summary>
        public static IntPtr CreateKillOnClose()
        {
            IntPtr j = CreateJobObject(IntPtr.Zero, null);
            if (j == IntPtr.Zero) return j;
            var info = new EXT();
            info.Basic.LimitFlags = 0x2000;   // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            SetInformationJobObject(j, 9, ref info, (uint)Marshal.SizeOf(typeof(EXT)));
            return j;
        }

        public static void Assign(IntPtr j, IntPtr proc) { AssignProcessToJobObject(j, proc); }
    }
}
