/*
 * Holds every user-tunable option of the panel, with defaults set in the field initializers, and
 * reads and writes them as a key=value settings.ini in the program's base directory. Load starts
 * from a fresh instance with those defaults and overrides only the keys it recognises, clamping
 * several numbers into safe ranges. If the file is missing, it writes the defaults out. Save
 * regenerates the whole file from the current fields, so recognised keys round-trip through the
 * same formats that Load parses. IsPeak and Label are the lookups other code uses at run time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TelsaVia
{
    // ------------------------------------------------------------------ settings
    internal class Settings
    {
        /// <summary>
        /// Kept as the raw text from the file; Load does not validate it.
        /// </summary>
        public string Screen = "auto";
        public bool TopMost = true;
        /// <summary>
        /// True means Fahrenheit; Load makes it false only when temp_unit starts with C, so any
        /// other value, even an empty one, keeps Fahrenheit.
        /// </summary>
        public bool TempF = true;
        /// <summary>
        /// Load clamps this to 1..30, and a value that is not a number becomes 10.
        /// </summary>
        public int Fps = 10;
        /// <summary>
        /// These thresholds are in Celsius whatever TempF says; Load neither clamps them nor checks
        /// that warn is below hot.
        /// </summary>
        public int CpuWarn = 75, CpuHot = 88;
        public int GpuWarn = 75, GpuHot = 85;
        public int DiskWarn = 55, DiskHot = 65;
        public int GpuHotWarn = 95, GpuHotHot = 105;   // GPU hotspot thresholds (C)
        public DateTime HwAck = DateTime.MinValue;     // hardware errors logged before this aren't alerted about
        /// <summary>
        /// Comma-separated in the same form the ini uses, so ParseList builds the initial NotGames
        /// set from it.
        /// </summary>
        public const string DefaultNotGames = "msedge, chrome, firefox, brave, opera, vivaldi, Code, devenv, Claude, explorer, ApplicationFrameHost, " +
            "blender, Discord, Spotify, obs64, vlc, mpc-hc64, wmplayer, Microsoft.Media.Player, Teams, ms-teams, slack, Zoom, mstsc, " +
            "WINWORD, EXCEL, POWERPNT, OUTLOOK, notepad, Photoshop, Resolve, reaper, FL64, Bitwig Studio, " +
            "steamwebhelper, steam, EpicGamesLauncher, EADesktop, Battle.net, RenderWatch, BraneDex, BridaVan";
        /// <summary>
        /// Load clamps this to 1..50.
        /// </summary>
        public int FreeWarnPct = 10;
        public int PowerOtherW = 45;
        public double PowerRate = 0.16;        // flat / off-peak rate, per kWh
        public string Currency = "$";
        /// <summary>
        /// Load clamps negative input to 0, which turns peak pricing off in IsPeak.
        /// </summary>
        public double PowerPeakRate = 0;       // rate during peak hours. 0 = flat plan, no peak pricing
        /// <summary>
        /// The end hour is exclusive, and Load clamps start to 0..23 and end to 1..24; no hour
        /// counts as peak unless PeakStart is below PeakEnd.
        /// </summary>
        public int PeakStart = 16, PeakEnd = 19;     // 16:00-19:00 = the usual expensive evening window
        public bool PeakWeekdaysOnly = true;         // TOU tariffs rarely apply on weekends

        /// <summary>
        /// With a 16-19 window on a Tuesday, 18:30 gives hour 18 and so counts as peak, while 19:00
        /// does not. With PeakWeekdaysOnly set, Saturday and Sunday never count.
        /// </summary>
        public bool IsPeak(DateTime t)
        {
            if (PowerPeakRate <= 0) return false;
            if (PeakWeekdaysOnly && (t.DayOfWeek == DayOfWeek.Saturday || t.DayOfWeek == DayOfWeek.Sunday)) return false;
            return t.Hour >= PeakStart && t.Hour < PeakEnd;
        }

        /// <summary>
        /// Kept as text; nothing in this class parses these times.
        /// </summary>
        public string DimStart = "22:00", DimEnd = "07:00";   // auto night dimming window (local time)
        /// <summary>
        /// Load clamps DimNight to 5..100, DimIdle to 0..100 and DimIdleMin to 0..600.
        /// </summary>
        public int DimNight = 40, DimIdle = 15, DimIdleMin = 10;   // brightness % at night / after DimIdleMin minutes idle, 0 = never
        /// <summary>
        /// Load clamps this to 0..3600.
        /// </summary>
        public int DetailReturnSec = 60;   // detail-page left-click returns to the panel after this many seconds (0 = stays)

        // program names that look like a game in the title bar but aren't one, and
        // that shouldn't go in the game history. Stored WITHOUT the .exe so edits in
        // the field don't have to get it exactly right; the process name never has it anyway.
        public HashSet<string> NotGames = ParseList(DefaultNotGames);

        /// <summary>
        /// Splits on commas, trims each entry, drops a trailing ".exe" in any case and skips empty
        /// entries. The set ignores case, so " Foo.EXE , foo,," yields the single entry "Foo".
        /// </summary>
        static HashSet<string> ParseList(string v)
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in v.Split(','))
            {
                string t = p.Trim();
                if (t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - 4);
                if (t != "") s.Add(t);
            }
            return s;
        }

        // names/hide overrides for the motherboard sensor names. key is exactly as it
        // appears in diag\sensors.txt, e.g. fan."Fan #2" / temp."Temperature #3".
        public Dictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty override falls back to dflt, so writing "key=" in the ini restores the default
        /// name; any other text, such as "-", is returned as is.
        /// </summary>
        public string Label(string key, string dflt)
        {
            string v;
            return (Labels.TryGetValue(key, out v) && v.Length > 0) ? v : dflt;
        }

        /// <summary>
        /// Resolves next to the executable rather than in a user profile folder.
        /// </summary>
        public static string IniPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini"); } }

        /// <summary>
        /// A missing file is created from the defaults, and any error while writing it is ignored.
        /// An exception while reading stops the parse, keeping the lines read so far on top of the
        /// defaults.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            if (!File.Exists(IniPath)) { try { s.Save(); } catch { } return s; }
            try
            {
                foreach (string raw in File.ReadAllLines(IniPath))
                {
                    string L = raw.Trim();
                    if (L.Length == 0 || L.StartsWith("#") || L.StartsWith(";")) continue;
                    // Splits at the first '=', so a value may itself contain '='; a line without
                    // '=' is skipped.
                    int e = L.IndexOf('=');
                    if (e < 0) continue;
                    // Keys are matched in lowercase, so "FPS=20" works; values keep their case.
                    string k = L.Substring(0, e).Trim().ToLowerInvariant();
                    string v = L.Substring(e + 1).Trim();
                    switch (k)
                    {
                        case "screen": s.Screen = v; break;
                        case "temp_unit": s.TempF = !v.Trim().StartsWith("C", StringComparison.OrdinalIgnoreCase); break;
                        // Only "1" or "true" turns this on; any other text, "yes" included, turns
                        // it off.
                        case "topmost": s.TopMost = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)); break;
                        case "fps": s.Fps = Clamp(Int(v, 10), 1, 30); break;
                        // A bad number keeps the value already held, which is the default unless
                        // the key appeared earlier in the file.
                        case "cpu_warn": s.CpuWarn = Int(v, s.CpuWarn); break;
                        case "cpu_hot": s.CpuHot = Int(v, s.CpuHot); break;
                        case "gpu_warn": s.GpuWarn = Int(v, s.GpuWarn); break;
                        case "gpu_hot": s.GpuHot = Int(v, s.GpuHot); break;
                        case "disk_warn": s.DiskWarn = Int(v, s.DiskWarn); break;
                        case "disk_hot": s.DiskHot = Int(v, s.DiskHot); break;
                        case "free_warn_pct": s.FreeWarnPct = Clamp(Int(v, 10), 1, 50); break;
                        case "power_other_w": s.PowerOtherW = Clamp(Int(v, 45), 0, 500); break;
                        case "power_rate":
                            double pr;
                            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out pr)) s.PowerRate = pr;
                            break;
                        case "currency": s.Currency = v; break;
                        case "power_peak_rate":
                            double ppr;
                            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out ppr)) s.PowerPeakRate = Math.Max(0, ppr);
                            break;
                        case "power_peak_hours":
                            // Expects "start-end", e.g. "17 - 21" gives 17 and 21. Text that does
                            // not split into exactly two parts is ignored, and a part that is not
                            // a number falls back to 16 or 19.
                            string[] hours = v.Split('-');
                            if (hours.Length == 2)
                            {
                                s.PeakStart = Clamp(Int(hours[0].Trim(), 16), 0, 23);
                                s.PeakEnd = Clamp(Int(hours[1].Trim(), 19), 1, 24);
                            }
                            break;
                        // Unlike topmost, this defaults to on: only "0" or "false" turns it off.
                        case "power_peak_weekdays_only": s.PeakWeekdaysOnly = !(v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)); break;
                        case "dim_start": s.DimStart = v; break;
                        case "dim_end": s.DimEnd = v; break;
                        case "dim_night": s.DimNight = Clamp(Int(v, 40), 5, 100); break;
                        case "dim_idle": s.DimIdle = Clamp(Int(v, 15), 0, 100); break;
                        case "dim_idle_min": s.DimIdleMin = Clamp(Int(v, 10), 0, 600); break;
                        // Replaces the whole set, so the ini list must be complete; defaults are
                        // not merged in.
                        case "not_games": s.NotGames = ParseList(v); break;
                        case "detail_return_sec": s.DetailReturnSec = Clamp(Int(v, 60), 0, 3600); break;
                        case "gpu_hotspot_warn": s.GpuHotWarn = Int(v, s.GpuHotWarn); break;
                        case "gpu_hotspot_hot": s.GpuHotHot = Int(v, s.GpuHotHot); break;
                        case "hw_ack":
                            DateTime hw;
                            // Uses the same exact format Save writes. An empty or differently
                            // formatted value keeps the earlier value.
                            if (DateTime.TryParseExact(v, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out hw)) s.HwAck = hw;
                            break;
                        default:
                            // Sensor overrides are stored with the key as typed, not lowercased,
                            // so Save writes them back unchanged. Any other unrecognised key is
                            // dropped.
                            if (k.StartsWith("fan.") || k.StartsWith("temp.") || k.StartsWith("volt."))
                                s.Labels[L.Substring(0, e).Trim()] = v;
                            break;
                    }
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Rewrites the whole file, so comments added by hand and unrecognised keys are lost.
        /// Exceptions reach the caller; only Load's first-run call swallows them.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Sanity H.U.D. settings. Right-click the panel > Reload settings after editing.");
            sb.AppendLine("# screen: auto (the wide 1920x480-style display), a number 1..n, or a device name like \\\\.\\DISPLAY4");
            sb.AppendLine("screen=" + Screen);
            sb.AppendLine("topmost=" + (TopMost ? "true" : "false"));
            sb.AppendLine("# temperatures shown in F or C (right-click > Show temperatures in ... also switches it)");
            sb.AppendLine("temp_unit=" + (TempF ? "F" : "C"));
            sb.AppendLine("# redraw rate (1-30). Data still updates once a second.");
            sb.AppendLine("fps=" + Fps);
            sb.AppendLine("# temperature colours, ALWAYS in C whatever temp_unit says: amber at warn, red at hot");
            sb.AppendLine("cpu_warn=" + CpuWarn); sb.AppendLine("cpu_hot=" + CpuHot);
            sb.AppendLine("gpu_warn=" + GpuWarn); sb.AppendLine("gpu_hot=" + GpuHot);
            sb.AppendLine("disk_warn=" + DiskWarn); sb.AppendLine("disk_hot=" + DiskHot);
            sb.AppendLine("# drive free-space alert: amber below this %, red below half of it");
            sb.AppendLine("free_warn_pct=" + FreeWarnPct);
            // Invariant formatting writes 0.16 rather than 0,16, matching Load's invariant parse.
            var ic = CultureInfo.InvariantCulture;
            sb.AppendLine("# power estimate = CPU package + GPU board + power_other_w (board, RAM, drives, fans). Rate is per kWh.");
            sb.AppendLine("power_other_w=" + PowerOtherW);
            sb.AppendLine("power_rate=" + PowerRate.ToString(ic));
            sb.AppendLine("currency=" + Currency);
            sb.AppendLine("# time-of-use plans: power_peak_rate per kWh during power_peak_hours (24-hour clock, start-end); 0 = flat power_rate all day");
            sb.AppendLine("power_peak_rate=" + PowerPeakRate.ToString(ic));
            // Written as "16-19", the form Load splits on '-'.
            sb.AppendLine("power_peak_hours=" + PeakStart + "-" + PeakEnd);
            sb.AppendLine("power_peak_weekdays_only=" + (PeakWeekdaysOnly ? "true" : "false"));
            sb.AppendLine("# dimming: brightness % at night (dim_start..dim_end) and after dim_idle_min minutes without mouse/keyboard (0 = never)");
            sb.AppendLine("dim_start=" + DimStart);
            sb.AppendLine("dim_end=" + DimEnd);
            sb.AppendLine("dim_night=" + DimNight);
            sb.AppendLine("dim_idle=" + DimIdle);
            sb.AppendLine("dim_idle_min=" + DimIdleMin);
            sb.AppendLine("# detail page (left-click the panel): flips back after this many seconds (0 = stays)");
            sb.AppendLine("detail_return_sec=" + DetailReturnSec);
            sb.AppendLine("# NOT games: program names (no .exe, comma-separated). They still show live FPS but never go in the game history.");
            sb.AppendLine("not_games=" + string.Join(", ", NotGames));
            sb.AppendLine("# GPU hotspot (C): amber at warn, red at hot");
            sb.AppendLine("gpu_hotspot_warn=" + GpuHotWarn);
            sb.AppendLine("gpu_hotspot_hot=" + GpuHotHot);
            sb.AppendLine("# hardware errors logged before this time don't alert (set by right-click > Clear hardware alerts)");
            // MinValue is written as an empty value, which Load's exact parse rejects, so HwAck
            // stays at MinValue after reloading.
            sb.AppendLine("hw_ack=" + (HwAck == DateTime.MinValue ? "" : HwAck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            sb.AppendLine("# Rename or hide motherboard fans/temps. Sensor names are listed in diag\\sensors.txt.");
            sb.AppendLine("#   fan.Fan #1=CPU FAN      fan.Fan #5=-   (a dash hides it)      temp.Temperature #3=CHIPSET      volt.Voltage #1=VCORE");
            foreach (var kv in Labels) sb.AppendLine(kv.Key + "=" + kv.Value);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(IniPath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns d whenever v is not a whole number.
        /// </summary>
        static int Int(string v, int d) { int x; return int.TryParse(v, out x) ? x : d; }
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
