/*
 * Counts the bytes each process writes to each drive letter, and keeps today's per-drive and
 * per-process totals on disk. DiskWriters runs a kernel file-I/O trace on its own thread. Name
 * events tell it which drive each file object is on. Write events then add their size under a key
 * made from the process id and the drive. Take swaps that dictionary out under a lock. WriteLedger
 * keeps running totals keyed by drive letter and process name, given through AddDrive and AddProc.
 * It loads the day's file when it is built, writes it in Save and CheckRollover, and formats it in
 * Report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TelsaVia
{
    // Who writes to which drive, from a real-time kernel trace of file I/O. Each write's bytes go
    // to the writing process and to the drive its file is on; Take() hands them to SensorHub.
    class DiskWriters
    {
        /// <summary>
        /// StopSession and the trace reader find the session by this name alone, so a session of
        /// the same name left by an earlier run is stopped too.
        /// </summary>
        const string SessionName = "FenteTor-Writers";
        /// <summary>
        /// These are OR-ed into EnableFlags in StartSession. Together they produce the file-name
        /// events and the write events that OnEvent reads.
        /// </summary>
        const int EVENT_TRACE_FLAG_DISK_FILE_IO = 0x00000200, EVENT_TRACE_FLAG_FILE_IO = 0x02000000, EVENT_TRACE_FLAG_FILE_IO_INIT = 0x04000000;
        /// <summary>
        /// Run splits this GUID into guidA and guidB, and OnEvent compares them with each record's
        /// ProviderId to drop events from any other provider.
        /// </summary>
        static readonly Guid FileIo = new Guid("90cbdc39-4a3e-11d1-84f4-0000f80464e3"); // FileIo provider

        /// <summary>
        /// The low five bits hold the drive index, 0 to 25, and the pid sits above them. For
        /// example, pid 777 on C: gives 777 &lt;&lt; 5 | 2 = 24866. Only Take replaces the
        /// dictionary, and both Take and OnEvent go through sync.
        /// </summary>
        Dictionary<long, long> gathered = new Dictionary<long, long>();   // (pid<<5 | drive index) -> bytes
        readonly object sync = new object();
        // FileKey -> drive index (A = 0), -1 when the file's volume has no letter.
        readonly Dictionary<ulong, int> fileDrive = new Dictionary<ulong, int>();
        /// <summary>
        /// Each entry maps a device path with a trailing backslash to a drive index. LoadVolumes
        /// fills it once, in letter order, and DriveOf returns the first prefix that matches.
        /// </summary>
        readonly List<KeyValuePair<string, int>> volumes = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Only OnEvent changes these counters, and Take never resets them. events counts FileIo
        /// records only, and unknown counts writes whose file was never named or is on a volume
        /// with no letter.
        /// </summary>
        long events, writes, bytes, unknown;
        string lastError = "";
        string logPath;
        long guidA, guidB;
        /// <summary>
        /// Keeps the delegate handed to OpenAndProcess referenced for as long as native code may
        /// call it.
        /// </summary>
        LatencyCheck.EventRecordCallback cb;

        public void Start(string log)
        {
            logPath = log;
            // Start returns at once. Failures never reach the caller: Run stores them in
            // lastError, which Stats shows, and appends them to the log.
            new Thread(Run) { IsBackground = true, Name = "diskwriters", Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// Stopping the named session is what ends the blocking OpenAndProcess call in Run.
        /// </summary>
        public void Stop() { try { StopSession(); } catch { } }

        public Dictionary<long, long> Take()
        {
            // The caller owns the returned dictionary and gets only the bytes since the last Take.
            // A call with no new writes in between returns an empty dictionary.
            lock (sync) { var r = gathered; gathered = new Dictionary<long, long>(); return r; }
        }

        public string Stats()
        {
            return events + " events, " + writes + " writes, " + Draw.Size(bytes) + " written, " + unknown + " writes on no known drive"
                + (lastError != "" ? "; last error: " + lastError : "");
        }

        void Run()
        {
            var g = FileIo.ToByteArray();
            // ToByteArray follows the GUID's in-memory layout, which is how EVENT_RECORD stores
            // ProviderId. That lets two Int64 reads at offsets 24 and 32 compare against these
            // halves.
            guidA = BitConverter.ToInt64(g, 0); guidB = BitConverter.ToInt64(g, 8);
            try
            {
                // The volumes are loaded before the session starts, so the first name events can
                // already be mapped to drives.
                LoadVolumes();
                // A session left by an earlier run would make StartTrace fail.
                StopSession();
                StartSession();
                LatencyCheck.OpenAndProcess(SessionName, cb = OnEvent);   // blocks until Stop
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                // The log gets a timestamped line. If the log itself cannot be written, that
                // failure is ignored.
                try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + ex.Message + Environment.NewLine); } catch { }
            }
            finally { try { StopSession(); } catch { } }
        }

        // "\Device\HarddiskVolume3" -> 2 (C:), so a file's kernel path tells its drive.
        void LoadVolumes()
        {
            var sb = new StringBuilder(1024);
            for (int i = 0; i < 26; i++)
            {
                sb.Length = 0;
                // A zero result means the letter has no device, and that letter is skipped.
                if (QueryDosDevice((char)('A' + i) + ":", sb, sb.Capacity) == 0) continue;
                // The target can hold several NUL-separated strings, and only the first is kept.
                // The added backslash stops "\Device\HarddiskVolume3" from matching a path on
                // "\Device\HarddiskVolume30".
                volumes.Add(new KeyValuePair<string, int>(sb.ToString().Split('\0')[0] + "\\", i));
            }
        }

        int DriveOf(string path)
        {
            foreach (var v in volumes)
                if (path.StartsWith(v.Key, StringComparison.OrdinalIgnoreCase)) return v.Value;
            // -1 means the path starts with no known device, and OnEvent then counts the write as
            // unknown.
            return -1;
        }

        void StartSession()
        {
            var p = LatencyCheck.NewProps();
            // The properties block is freed in the finally whether StartTrace succeeds or throws.
            try
            {
                // Offset 24 is Wnode.Guid. A system-logger session is identified by this GUID, so
                // each start gets a fresh one.
                Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, p + 24, 16);
                Marshal.WriteInt32(p, 48, 0x100);      // BufferSize, KB
                Marshal.WriteInt32(p, 52, 16);         // MinimumBuffers
                Marshal.WriteInt32(p, 56, 64);         // MaximumBuffers
                Marshal.WriteInt32(p, 64, 0x02000100); // LogFileMode = system logger | real time
                Marshal.WriteInt32(p, 68, 1);          // FlushTimer, seconds
                // Offset 72 is EnableFlags, which selects the kernel file-I/O events.
                Marshal.WriteInt32(p, 72, EVENT_TRACE_FLAG_DISK_FILE_IO | EVENT_TRACE_FLAG_FILE_IO | EVENT_TRACE_FLAG_FILE_IO_INIT);
                ulong session;
                int rc = LatencyCheck.StartTrace(out session, SessionName, p);
                // This exception is caught in Run, which records it in lastError.
                if (rc != 0) throw new Exception("couldn't start the file trace (error " + rc + ")");
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        void StopSession()
        {
            var p = LatencyCheck.NewProps();
            // The stop uses handle 0 with the session name, so it works without a handle from
            // StartTrace. With no such session running it just fails, and callers swallow that.
            try { LatencyCheck.ControlTrace(0, SessionName, p, 1 /*EVENT_TRACE_CONTROL_STOP*/); }
            finally { Marshal.FreeHGlobal(p); }
        }

        // EVENT_RECORD (x64): ProcessId 12, ProviderId 24, Opcode 45, UserDataLength 86, UserData 96.
        void OnEvent(IntPtr rec)
        {
            // Every exception is swallowed, so a malformed record is dropped instead of escaping
            // into the native callback.
            try
            {
                if (Marshal.ReadInt64(rec, 24) != guidA || Marshal.ReadInt64(rec, 32) != guidB) return;
                events++;
                int op = Marshal.ReadByte(rec, 45);
                // UserDataLength is unsigned, so the cast keeps lengths above 32767 positive.
                int len = (ushort)Marshal.ReadInt16(rec, 86);
                var data = Marshal.ReadIntPtr(rec, 96);
                if (op == 0 || op == 32 || op == 36)
                {
                    // FileIo_Name (name, create, rundown): FileObject 0 (the key writes carry), FileName 8.
                    if (len < 10) return;
                    // FileName starts after the 8-byte FileObject and runs for (len - 8) / 2
                    // chars. For a 40-char path plus its NUL, len is 90, giving 41 chars before
                    // the NUL is trimmed.
                    string name = Marshal.PtrToStringUni(data + 8, (len - 8) / 2).TrimEnd('\0');
                    // Keys of closed files are never told apart, so the map is dropped when it grows large.
                    if (fileDrive.Count > 100000) fileDrive.Clear();
                    // A later name event for the same key overwrites the earlier drive.
                    fileDrive[(ulong)Marshal.ReadInt64(data, 0)] = DriveOf(name);
                }
                else if (op == 68)
                {
                    // FileIo_ReadWrite (write): Offset 0, IrpPtr 8, TTID 16, FileObject 24, FileKey 32, IoSize 40.
                    if (len < 44) return;
                    // IoSize is read as unsigned, so sizes above 2 GB stay positive.
                    long size = (uint)Marshal.ReadInt32(data, 40);
                    // writes and bytes count every write before the drive lookup, including the
                    // writes that then count as unknown.
                    writes++; bytes += size;
                    int drive;
                    if (!fileDrive.TryGetValue((ulong)Marshal.ReadInt64(data, 32), out drive) || drive < 0) { unknown++; return; }
                    // ProcessId is at offset 12 of EVENT_RECORD, and the key is built as described
                    // for gathered.
                    long key = (long)Marshal.ReadInt32(rec, 12) << 5 | (long)drive;
                    lock (sync) { long b; gathered.TryGetValue(key, out b); gathered[key] = b + size; }
                }
            }
            catch { }
        }

        [DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", CharSet = CharSet.Unicode)]
        static extern int QueryDosDevice(string device, StringBuilder target, int max);
    }

    // Today's bytes written per drive and per process on each drive, one file per day in
    // data\writes, read back on start so a restart keeps the day.
    class WriteLedger
    {
        readonly string folder;
        /// <summary>
        /// day is set when the object is built, so Load reads the file for that day.
        /// </summary>
        string day = Today;
        readonly Dictionary<string, double> drives = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, double>> procs = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loading the existing file means totals added after a restart continue the day instead of
        /// overwriting it.
        /// </summary>
        public WriteLedger(string folder) { this.folder = folder; Load(); }

        static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd"); } }
        string FileFor(string d) { return Path.Combine(folder, d + ".txt"); }

        public void AddDrive(string letter, double bytes)
        {
            // A missing letter starts from 0, because TryGetValue leaves v at its default.
            double v; drives.TryGetValue(letter, out v); drives[letter] = v + bytes;
        }
        public void AddProc(string letter, string name, double bytes)
        {
            Dictionary<string, double> m;
            // The per-letter map is created on the first process for that letter and uses the same
            // case-insensitive comparer.
            if (!procs.TryGetValue(letter, out m)) { m = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); procs[letter] = m; }
            double v; m.TryGetValue(name, out v); m[name] = v + bytes;
        }
        public double DriveToday(string letter) { double v; drives.TryGetValue(letter, out v); return v; }

        public KeyValuePair<string, double> TopToday(string letter)
        {
            Dictionary<string, double> m;
            // A letter with no processes gives an empty name and 0.
            if (!procs.TryGetValue(letter, out m) || m.Count == 0) return new KeyValuePair<string, double>("", 0);
            return m.OrderByDescending(kv => kv.Value).First();
        }

        // At midnight the finished day is saved under its own date and the totals start afresh.
        public void CheckRollover()
        {
            if (Today == day) return;
            // Save runs while day still names the finished day, so the totals go to that day's
            // file. They are cleared only afterwards.
            Save();
            day = Today; drives.Clear(); procs.Clear();
        }

        // Lines: "drive<TAB>C:<TAB>bytes" and "proc<TAB>C:<TAB>name<TAB>bytes".
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(folder);
                var ic = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                // The "0" format rounds to whole bytes. The invariant culture keeps the text
                // parseable by Load whatever the locale.
                foreach (var kv in drives) sb.AppendLine("drive\t" + kv.Key + "\t" + kv.Value.ToString("0", ic));
                foreach (var d in procs) foreach (var kv in d.Value) sb.AppendLine("proc\t" + d.Key + "\t" + kv.Key + "\t" + kv.Value.ToString("0", ic));
                // The whole file is rewritten from the in-memory totals each time.
                File.WriteAllText(FileFor(day), sb.ToString());
            }
            catch { }
        }

        void Load()
        {
            try
            {
                if (!File.Exists(FileFor(day))) return;
                foreach (string line in File.ReadAllLines(FileFor(day)))
                {
                    string[] f = line.Split('\t');
                    double v;
                    // A line with the wrong number of fields or an unparsable number is skipped.
                    // The values are added through AddDrive and AddProc.
                    if (f[0] == "drive" && f.Length == 3 && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) AddDrive(f[1], v);
                    else if (f[0] == "proc" && f.Length == 4 && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) AddProc(f[1], f[2], v);
                }
            }
            catch { }
        }

        // The text of diag\writers.txt: per drive, today's total and its top writers.
        public string Report(List<DiskData> disks)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Sanity H.U.D. - who wrote to each drive today (" + day + ")");
            foreach (var d in disks)
            {
                sb.AppendLine();
                sb.AppendLine(d.Letter + (d.Label != "" ? " (" + d.Label + ")" : "") + "  " + Draw.Size(DriveToday(d.Letter)) + " written today");
                Dictionary<string, double> m;
                // A drive with no per-process totals gets only its heading line.
                if (!procs.TryGetValue(d.Letter, out m)) continue;
                // Only the ten largest writers are listed, from most bytes to least.
                foreach (var kv in m.OrderByDescending(x => x.Value).Take(10))
                    sb.AppendLine("    " + kv.Key.PadRight(32) + Draw.Size(kv.Value).PadLeft(10));
            }
            return sb.ToString();
        }
    }
}
