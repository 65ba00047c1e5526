/*
 * A background watcher reads the past day's critical and error events from the System and
 * Application logs. It drops known noise, translates each event into a plain-English group with
 * advice, and publishes the groups sorted by most recent. Events with the same key are merged into
 * one group with a count and a time range. A caller-shared acks map hides anything at or before an
 * acknowledged time per group key, and the "hw.bsod" entry limits which blue-screen times reach
 * LastBsod. Start launches the polling thread, and CheckSoon forces a rescan on its next poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelsaVia
{
    // ---------- Windows event log → plain English ----------
    class EvGroup
    {
        /// <summary>
        /// Key decides which events merge; Source, Title, Meaning and Care are display text filled
        /// in by Translate.
        /// </summary>
        public string Key, Source, Title, Meaning, Care;
        /// <summary>
        /// Level is 0, 1 or 2 as chosen by Translate, with blue screens at 2; Count is the number
        /// of merged events.
        /// </summary>
        public int Level, Count;
        public bool Noise;
        public DateTime Last, First;
    }

    class EventWatch
    {
        /// <summary>
        /// XPath filter on levels 1 and 2 (critical and error) created within 86,400,000 ms, that
        /// is, 24 hours.
        /// </summary>
        const string Query = "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]";
        /// <summary>
        /// Check replaces this with a new list instead of editing it, so readers on other threads
        /// always see a complete list.
        /// </summary>
        public volatile List<EvGroup> Groups = new List<EvGroup>();
        public DateTime LastBsod = DateTime.MinValue;
        public volatile int NoiseCount;
        /// <summary>
        /// MinValue makes the first loop pass scan at once; CheckSoon resets it to the same value.
        /// </summary>
        public DateTime CheckedAt = DateTime.MinValue;

        readonly ConcurrentDictionary<string, DateTime> acks;  // key → hide anything older than this
        /// <summary>
        /// running is cleared by Stop and read by the loop; soon is set by CheckSoon and cleared
        /// when a scan starts.
        /// </summary>
        volatile bool running, soon;

        public EventWatch(ConcurrentDictionary<string, DateTime> acks) { this.acks = acks; }

        public void Start()
        {
            running = true;
            // The lowest priority and background flag keep the scan from competing with the UI or
            // keeping the process alive.
            new Thread(Loop) { IsBackground = true, Name = "eventwatch", Priority = ThreadPriority.Lowest }.Start();
        }
        public void Stop() { running = false; }
        public void CheckSoon() { CheckedAt = DateTime.MinValue; soon = true; }

        void Loop()
        {
            // Waits about 20 seconds before the first scan, in 1-second steps so Stop takes effect
            // within a second.
            for (int i = 0; i < 20 && running; i++) Thread.Sleep(1000);
            while (running)
            {
                // Scans every 3 minutes; CheckSoon sets soon so the next 2-second poll scans again,
                // even when it came during a scan.
                if (soon || (DateTime.Now - CheckedAt).TotalMinutes >= 3)
                {
                    soon = false;
                    try { Check(); } catch { }
                    // Stamped after the scan even if it threw, so a failing scan retries after 3
                    // minutes instead of on every poll.
                    CheckedAt = DateTime.Now;
                }
                Thread.Sleep(2000);
            }
        }

        void Check()
        {
            var groups = new Dictionary<string, EvGroup>();
            int noise = 0;
            DateTime lastBsod = DateTime.MinValue;
            DateTime acked;
            // Blue screens at or before the "hw.bsod" acknowledgement don't count toward LastBsod.
            if (!acks.TryGetValue("hw.bsod", out acked)) acked = DateTime.MinValue;

            foreach (string log in new[] { "System", "Application" })
            {
                try
                {
                    // ReverseDirection reads newest first, so the first event met for a key sets
                    // its Last time and later ones can only move First back.
                    var q = new EventLogQuery(log, PathType.LogName, Query) { ReverseDirection = true };
                    using (var r = new EventLogReader(q))
                    {
                        EventRecord e;
                        int n = 0;
                        // Caps each log at 1500 events; noise events count toward the cap too,
                        // since n rises before the noise test.
                        while (n < 1500 && (e = r.ReadEvent()) != null)
                        {
                            using (e)
                            {
                                n++;
                                string prov = e.ProviderName ?? "";
                                int id = e.Id;
                                DateTime ts = e.TimeCreated ?? DateTime.Now;
                                // Noise is counted before FormatDescription, so those events are
                                // never formatted.
                                if (IsNoise(prov, id)) { noise++; continue; }

                                string msg = "";
                                // Description formatting can throw; the event is then translated
                                // with an empty message.
                                try { msg = (e.FormatDescription() ?? "").Trim(); } catch { }
                                // A missing level is treated as 2, an error.
                                var g = Translate(prov, id, e.Level ?? 2, msg);

                                // The blue-screen time is taken before the per-group
                                // acknowledgement check below, so only "hw.bsod" can hide it from
                                // LastBsod.
                                if (prov == "Microsoft-Windows-WER-SystemErrorReporting" ||
                                    (prov == "BugCheck" && id == 1001))
                                    if (ts > acked && ts > lastBsod) lastBsod = ts;
                                // An acknowledged group hides its events up to the click.
                                DateTime seen;
                                if (acks.TryGetValue(g.Key, out seen) && ts <= seen) continue;

                                EvGroup ex;
                                // A repeat only raises Count and moves First earlier; Title and
                                // Meaning stay those of the newest event.
                                if (groups.TryGetValue(g.Key, out ex)) { ex.Count++; if (ts < ex.First) ex.First = ts; }
                                else { g.Count = 1; g.Last = g.First = ts; groups[g.Key] = g; }
                            }
                        }
                    }
                }
                catch { }   // log missing or nothing there
            }
            // Groups from both logs share one dictionary, so the same key seen in System and
            // Application becomes one group.
            Groups = groups.Values.OrderByDescending(x => x.Last).ToList();
            NoiseCount = noise;
            LastBsod = lastBsod;
        }

        // Known-harmless background Windows chatter, hidden from the panel without being marked read.
        static bool IsNoise(string prov, int id)
        {
            if (prov == "Microsoft-Windows-DistributedCOM") return true;   // one per DCOM server: far too many
            if (prov == "Microsoft-Windows-Windows Firewall With Advanced Security" && id == 2042) return true;
            if (prov == "Schannel") return true;                           // TLS cert noise the browser already handles
            if (prov == "Microsoft-Windows-DeviceAssociationService") return true;
            if (prov == "Microsoft-Windows-DeviceSetupManager") return true;
            if (prov == ".NET Runtime" && (id == 1022 || id == 1023)) return true;
            if (prov == "Microsoft-Windows-Kernel-Boot" && id == 29) return true;
            if (prov == "Microsoft-Windows-Security-SPP") return true;
            if (prov == "Microsoft-Windows-Perflib") return true;
            if (prov == "Microsoft-Windows-User Profiles Service" && id == 1534) return true;
            if (prov == "ESENT") return true;
            if (prov == "VSS" && (id == 8193 || id == 13)) return true;    // shadow copy CNA/stopped states: no real data loss
            return false;
        }

        /// <summary>
        /// Returns the first capture group, trimmed, or "" when nothing matches; Multiline lets ^
        /// and $ match at each line of the description.
        /// </summary>
        static string M(string msg, string pattern)
        {
            var m = Regex.Match(msg, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }
        /// <summary>
        /// Drops a trailing ".exe" in any case: "Game.EXE" becomes "Game".
        /// </summary>
        static string Exe(string s) { s = s.Trim(); return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - 4) : s; }
        static string FirstLine(string msg)
        {
            // Takes the first non-blank line, trimmed, and shortens anything over 220 characters
            // to 217 plus an ellipsis.
            string s = (msg ?? "").Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x != "") ?? "";
            return s.Length > 220 ? s.Substring(0, 217) + "…" : s;
        }

        // source + event id → title, meaning, what to do
        static EvGroup Translate(string prov, int id, int lvl, string msg)
        {
            string src = prov + " " + id;
            string detail = "";
            // The lambda reads detail at call time, so each branch must set detail before calling
            // ev; the key then includes it, and for example each crashing app becomes its own
            // group.
            Func<int, string, string, string, EvGroup> ev = (level, title, meaning, care) =>
                new EvGroup { Key = prov + "|" + id + "|" + detail, Level = level, Title = title, Meaning = meaning, Care = care, Source = src };

            // ----- APPS CRASHING / FREEZING -----
            if ((prov == "Application Error" && id == 1000) ||
                (prov == ".NET Runtime" && id == 1026) ||
                (prov == "Application Error" && id == 1005))
            {
                // .NET crashes name the app on an "Application:" line, and native crashes name it
                // after "Faulting application name:" up to the next comma.
                detail = Exe(prov == ".NET Runtime" ? M(msg, @"^Application:\s*(\S+)") : M(msg, @"Faulting application name:\s*([^,]+)"));
                if (detail == "") detail = "an app";
                return ev(1, "APP CRASHED: " + detail, detail + " closed suddenly because of an error.",
                    "Once is nothing. If it keeps crashing, update or reinstall it. If it's something you never use, uninstall it.");
            }
            if (prov == "Application Hang" && id == 1002)
            {
                detail = Exe(M(msg, @"The program\s+(\S+)"));
                return ev(0, "APP FROZE: " + (detail == "" ? "an app" : detail), (detail == "" ? "An app" : detail) + " stopped responding and Windows closed it.",
                    "Fine once in a while. If it happens a lot, update the app.");
            }
            if (prov == "Service Control Manager")
            {
                if (id == 7000 || id == 7009 || id == 7011 || id == 7001)
                {
                    // The lazy capture keeps the service name as short as possible, up to the
                    // first " service".
                    detail = M(msg, @"^The (.+?) service");
                    return ev(0, "SERVICE WOULDN'T START: " + detail, "A background service, " + detail + ", failed to start.",
                        "Usually left over from software you removed or don't use. It only matters if something you use isn't working.");
                }
                if (id == 7023 || id == 7024 || id == 7031 || id == 7034)
                {
                    detail = M(msg, @"^The (.+?) service");
                    return ev(1, "SERVICE CRASHED: " + detail, "The background service " + detail + " stopped unexpectedly.",
                        "Once is fine. If it repeats, update or reinstall the program it belongs to.");
                }
            }
            if (prov == "Microsoft-Windows-WindowsUpdateClient")
            {
                // Takes the text after the hex error code, or failing that the text after
                // "update:".
                detail = M(msg, @"error 0x[0-9a-f]+:\s*(.+)$");
                if (detail == "") detail = M(msg, @"update:\s*(.+)$");
                var upd = ev(1, "UPDATE FAILED", "Windows couldn't install an update" + (detail != "" ? ": " + detail : "") + ".",
                    "Windows normally tries again by itself. If it keeps failing, open Settings > Windows Update and check for updates.");
                // The key leaves out detail, so every failure with the same provider and id merges
                // into one group whatever update it names.
                upd.Key = prov + "|" + id + "|";
                return upd;
            }

            // ----- DRIVES + SPACE -----
            if (prov == "Volsnap" && (id == 25 || id == 35 || id == 36))
            {
                detail = M(msg, @"volume (\w:)");
                return ev(0, "RESTORE POINTS DELETED" + (detail != "" ? ": " + detail : ""),
                    "Windows deleted old restore points" + (detail != "" ? " on " + detail : "") + " because the space set aside for them filled up.",
                    "Nothing is broken, you just have fewer restore points to roll back to. You can give them more room in System Protection.");
            }

            // ----- CRASHES + HARDWARE -----
            if ((prov == "BugCheck" && id == 1001) || prov == "Microsoft-Windows-WER-SystemErrorReporting")
                return ev(2, "BLUE SCREEN CRASH", "Windows crashed with a blue screen and restarted.",
                    "Once can be a fluke. Twice or more means a driver or hardware problem: think about what changed (new driver, overclock, new hardware).");
            // Kernel-Power 41 and EventLog 6008 share text and Source, but their keys still differ
            // by provider, so they show as two groups.
            if ((prov == "Microsoft-Windows-Kernel-Power" && id == 41) || (prov == "EventLog" && id == 6008))
            {
                var down = ev(1, "UNEXPECTED SHUTDOWN", "The PC stopped without shutting down properly.",
                    "Fine if the power went out or you held the power button. Otherwise it was a crash. The Alerts page tracks this too.");
                src = "Kernel-Power 41 / EventLog 6008";
                down.Source = src;
                return down;
            }
            if (prov == "nvlddmkm" || prov == "amdkmdag" || prov == "amdwddmg" || (prov == "Display" && id == 4101) || prov == "igfx")
                return ev(1, "GRAPHICS DRIVER ERROR", "The graphics driver hit an error. It usually recovers by itself; the screen may have flashed or gone black for a moment.",
                    "Once is fine. If games crash or the screen goes black often, update the graphics driver and undo any GPU overclock.");
            // Critical WHEA events rank at the top level; errors rank one below.
            if (prov == "Microsoft-Windows-WHEA-Logger")
                return ev(lvl <= 1 ? 2 : 1, "HARDWARE ERROR", "The processor, memory or PCIe reported an error.",
                    "The Alerts page tracks these. Lots of them can mean unstable memory or overclock settings.");
            if (prov == "disk" || prov == "stornvme" || prov == "Ntfs" || prov == "Microsoft-Windows-Ntfs")
            {
                // "Harddisk2" in the message becomes "DISK 2" in the title.
                detail = M(msg, @"(Harddisk\d+)");
                return ev(1, "DISK ERROR" + (detail != "" ? ": " + detail.ToUpperInvariant().Replace("HARDDISK", "DISK ") : ""),
                    "A drive reported a read or write error. USB sticks and SD cards cause most of these.",
                    "If it's an internal drive and it keeps happening, back up your files. The Alerts page watches the internal drives.");
            }
            if (prov == "cdrom")
                return ev(0, "DVD DRIVE ERROR", "The DVD/CD drive reported an error.",
                    "Harmless if there was no disc in it or you don't use it.");
            if (prov == "Microsoft-Windows-BitLocker-Driver" && id == 24620)
            {
                detail = M(msg, @"on (\w:)");
                return ev(0, "COULDN'T CHECK DRIVE " + detail, "Windows couldn't read the encryption info on " + (detail == "" ? "a drive" : detail) + ".",
                    "Usually a card reader or USB drive with nothing in it. Harmless.");
            }

            // ----- GENERIC FALLBACK -----
            string shortName = prov.Replace("Microsoft-Windows-", "");
            // Anything unmatched is titled after its provider and described by its own first line;
            // the search hint quotes "provider id".
            string line = FirstLine(msg);
            // Critical events rank at 1 and errors at 0; detail stays "", so the key is provider
            // and id only.
            return ev(lvl <= 1 ? 1 : 0, (shortName == "" ? "WINDOWS" : shortName.ToUpperInvariant()) + " ERROR",
                line != "" ? line : "Windows logged an error without a description.",
                "Windows logs lots of errors that don't matter. If it repeats a lot or something you use is broken, search the web for \"" + src + "\".");
        }
    }

    // ---------- last gaming session ----------
    class GameSummary
    {
        public string App;
        public TimeSpan Played;
        public DateTime Ended;
        /// <summary>
        /// The three peak fields start at -1 rather than 0; Driver and WinBuild start empty.
        /// </summary>
        public float Avg, Low1, PeakCpu = -1, PeakGpu = -1, PeakHot = -1;
        public string Driver = "", WinBuild = "";
    }
}
