/*
 * Scans the Windows System log for hardware-error, unexpected-shutdown and disk-error events and
 * turns them into alert counts and a readable log file. Check reads matching events newest first
 * and sorts each into WHEA, Kernel-Power or disk handling. Only events later than both the
 * caller's start time and the last Acknowledge for that alert class count. Disk events count only
 * when DiskNumber maps them to a disk in the caller's internal set. The counters are published
 * together at the end of each check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TelsaVia
{
    // Hardware error watch over the Windows System log, last 30 days:
    //   WHEA          corrected errors and fatal ones (level error or worse) counted apart
    //   Kernel-Power 41  unexpected shutdown / power loss
    //   disk 7/11/51/153, Ntfs 55, stornvme 11/129  counted on internal disks only
    class HwErrors
    {
        public int Whea, WheaFatal, DiskErr;
        public DateTime LastUnexpected = DateTime.MinValue;
        public DateTime LastDiskErr = DateTime.MinValue;
        public DateTime LastWhea = DateTime.MinValue;
        public string DiskErrDisks = "";        // disks behind DiskErr (numbers, or NVMe), for the balloon
        /// <summary>
        /// Keyed by alert class ("hw.whea", "hw.wheafatal", "hw.disk", "hw.shutdown"), holding when
        /// that alert was last acknowledged.
        /// </summary>
        public readonly ConcurrentDictionary<string, DateTime> Acks = new ConcurrentDictionary<string, DateTime>();
        public DateTime CheckedAt = DateTime.MinValue;
        public volatile bool Soon;              // set by a clear or Acknowledge; survives a check in progress

        /// <summary>
        /// timediff is in milliseconds: 2,592,000,000 ms is 30 days.
        /// </summary>
        const string Query =
            "*[System[(Provider[@Name='Microsoft-Windows-WHEA-Logger'] or " +
            "(Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or " +
            "(Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)) or " +
            "((Provider[@Name='Ntfs'] or Provider[@Name='Microsoft-Windows-Ntfs']) and EventID=55) or " +
            "(Provider[@Name='stornvme'] and (EventID=11 or EventID=129)))" +
            " and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";

        // Later of the given start time and the last Acknowledge click for that alert class.
        DateTime Since(DateTime global, string key)
        {
            DateTime a;
            return Acks.TryGetValue(key, out a) && a > global ? a : global;
        }

        public void Check(DateTime since, HashSet<int> internalDisks, Dictionary<char, int> driveDisks, string logPath)
        {
            // Cleared at the start, so a request made during this check sets it again and is still
            // seen afterwards.
            Soon = false;
            int w = 0, fatal = 0, dk = 0;
            DateTime lu = DateTime.MinValue, ld = DateTime.MinValue, lw = DateTime.MinValue;
            var bad = new SortedSet<string>();
            // Each alert class has its own cut-off, so acknowledging disk errors does not hide
            // WHEA events.
            DateTime dw = Since(since, "hw.whea"), dwf = Since(since, "hw.wheafatal"), dd = Since(since, "hw.disk"), ds = Since(since, "hw.shutdown");
            var sb = new StringBuilder();
            sb.AppendLine("Sanity H.U.D. - hardware error watch (Windows System log, last 30 days)");
            sb.AppendLine("Checked " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ". Alerts count only events after " + since.ToString("yyyy-MM-dd HH:mm") + ".");
            sb.AppendLine("Internal disk numbers: " + (internalDisks.Count > 0 ? string.Join(", ", internalDisks.OrderBy(x => x)) : "(not known yet)") + ". Other disks (USB sticks, card readers) never alert.");
            sb.AppendLine();
            int shown = 0;
            try
            {
                var q = new EventLogQuery("System", PathType.LogName, Query) { ReverseDirection = true };
                using (var r = new EventLogReader(q))
                {
                    EventRecord ev;
                    // Events come newest first; at most 2000 are read, and only the first 300 are
                    // written to the log file.
                    while (shown < 2000 && (ev = r.ReadEvent()) != null)   // a genuinely failing disk fills 30 days
                    {
                        using (ev)
                        {
                            shown++;
                            DateTime t = ev.TimeCreated ?? DateTime.MinValue;
                            string msg = "";
                            try { msg = (ev.FormatDescription() ?? "").Split('\n')[0].Trim(); } catch { }
                            string src = ev.ProviderName ?? "";
                            string kind;
                            if (src.Contains("WHEA"))
                            {
                                // Event levels 1 and 2 are critical and error; a missing level
                                // counts as corrected.
                                bool fat = ev.Level.HasValue && ev.Level.Value <= 2;
                                kind = fat ? "HARDWARE ERROR" : "hardware error (corrected)";
                                if (fat ? t > dwf : t > dw)
                                {
                                    if (fat) fatal++; else w++;
                                    if (t > lw) lw = t;
                                }
                            }
                            else if (src.Contains("Kernel-Power"))
                            {
                                kind = "unexpected shutdown / power loss";
                                // Shutdowns are not filtered here; the acknowledge cut-off is
                                // applied once, to the latest one, after the loop.
                                if (t > lu) lu = t;
                            }
                            else
                            {
                                int dn = DiskNumber(msg, driveDisks);
                                // stornvme names its port, not a disk, but it drives only NVMe disks,
                                // which count as internal.
                                bool nvme = dn < 0 && src == "stornvme";
                                // A stornvme event with a disk number found in its text goes
                                // through the normal internal-disk check instead of the NVMe
                                // shortcut.
                                bool internalD = nvme || dn >= 0 && internalDisks.Contains(dn);
                                string disk = nvme ? "NVMe" : dn.ToString();
                                kind = internalD ? "DISK ERROR (internal disk " + disk + ")" : "disk error, " + (dn >= 0 ? "disk " + dn : "unknown disk") + " (not internal - ignored)";
                                // Only internal disks raise an alert; the others are only listed.
                                if (t > dd && internalD) { dk++; bad.Add(disk); if (t > ld) ld = t; }
                            }
                            if (shown <= 300)
                                sb.AppendLine(t.ToString("yyyy-MM-dd HH:mm:ss") + "  " + kind + "  [" + src + " " + ev.Id + "]  " + msg);
                        }
                    }
                }
                if (shown == 0) sb.AppendLine("No hardware errors, disk errors or unexpected shutdowns in the last 30 days.");
                else if (shown > 300) sb.AppendLine("... " + (shown - 300) + " more not listed.");
            }
            catch (Exception ex) { sb.AppendLine("Could not read the System log: " + ex.Message); }
            // Results are set even after a read failure, so counts reflect whatever was read
            // before the error.
            Whea = w; WheaFatal = fatal; DiskErr = dk; LastDiskErr = ld; LastWhea = lw; DiskErrDisks = string.Join(", ", bad);
            // A latest shutdown not after the cut-off leaves MinValue, meaning none to report.
            LastUnexpected = lu > ds ? lu : DateTime.MinValue;
            CheckedAt = DateTime.Now;
            // The log file is replaced on every check, not appended to.
            try { File.WriteAllText(logPath, sb.ToString()); } catch { }
        }

        // "Harddisk6" anywhere in the text, else "Disk 6" (id 153 messages), else the disk that
        // holds "volume C:" (Ntfs 55). -1 = unknown.
        static int DiskNumber(string msg, Dictionary<char, int> driveDisks)
        {
            // "\Device\Harddisk2\DR2" gives 2. The volume letter is used only when neither number
            // pattern matches, and an unmapped letter gives -1.
            Match m = Regex.Match(msg, @"Harddisk(\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) m = Regex.Match(msg, @"\bDisk (\d+)\b", RegexOptions.IgnoreCase);
            int n;
            Match v = Regex.Match(msg, @"\bvolume ([A-Z]):", RegexOptions.IgnoreCase);
            if (!m.Success && v.Success) return driveDisks.TryGetValue(char.ToUpperInvariant(v.Groups[1].Value[0]), out n) ? n : -1;
            return m.Success && int.TryParse(m.Groups[1].Value, out n) ? n : -1;
        }
    }
}
