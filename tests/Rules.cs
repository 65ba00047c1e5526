/*
 * Checks the program's rules without a screen: settings parsing and clamping, the peak-hour
 * window, the wrapping history buffer, the cost split, game-name cleanup, game-session logging,
 * the latency result file and the per-day write ledger. Several tests write the shared settings
 * file and data folder, so they depend on running one at a time. Each test writes the files it
 * reads before checking them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The tests share settings.ini, data\ and the STANDIN_* variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelsaVia
{
    public class Rules
    {
        [Fact]
        public void SettingsLoadClampsParsesAndSavesBack()
        {
            // Comment lines, a line with no '=', a list with a blank item, values in unexpected
            // spellings and an unparsable number are mixed with valid keys, so one load covers
            // skipping, clamping and fallbacks.
            File.WriteAllLines(Settings.IniPath, new[] {
                "# a comment", "; another", "no equals sign here",
                "FPS=99", "free_warn_pct=0", "power_peak_rate=0.30", "power_peak_hours=17-25",
                "not_games=Foo.exe, , Bar", "fan.Fan #1=CPU FAN", "temp_unit=c", "topmost=yes", "cpu_hot=nonsense" });
            var s = Settings.Load();
            // 99 is out of range and is expected to clamp to 30, a warning percent of 0 to rise to
            // 1, and an end hour of 25 to be cut to 24.
            Assert.Equal(30, s.Fps);
            Assert.Equal(1, s.FreeWarnPct);
            Assert.Equal(17, s.PeakStart);
            Assert.Equal(24, s.PeakEnd);
            // The blank entry between the commas is dropped; order is not part of the rule, so the
            // names are sorted before comparing.
            Assert.Equal(new[] { "Bar", "Foo" }, s.NotGames.OrderBy(x => x).ToArray());
            Assert.Equal("CPU FAN", s.Label("fan.Fan #1", "Fan #1"));
            // 'c' and 'yes' are not spellings that turn these options on, and the unreadable
            // cpu_hot falls back to 88.
            Assert.False(s.TempF);
            Assert.False(s.TopMost);
            Assert.Equal(88, s.CpuHot);

            // A timestamp with seconds checks that Save writes enough precision for Load to return
            // an equal value.
            s.HwAck = new DateTime(2026, 3, 4, 5, 6, 7);
            s.Save();
            var back = Settings.Load();
            Assert.Equal(s.HwAck, back.HwAck);
            Assert.Equal(0.30, back.PowerPeakRate);
            Assert.Equal("CPU FAN", back.Label("fan.Fan #1", ""));
            Assert.True(back.NotGames.SetEquals(s.NotGames));
        }

        [Fact]
        public void PeakHoursAreWeekdayEveningsOnlyWithAPeakRate()
        {
            // Only the peak rate is set, so the window tested is the one a new Settings starts
            // with, and hour 16 is inside it.
            var s = new Settings { PowerPeakRate = 0.3 };
            var monday = new DateTime(2026, 12, 14);
            Assert.True(s.IsPeak(monday.AddHours(16)));
            Assert.False(s.IsPeak(monday.AddHours(19)));              // the end hour is not peak
            // Monday plus five days is a Saturday, which is not peak even at 17.
            Assert.False(s.IsPeak(monday.AddDays(5).AddHours(17)));   // Saturday
            // A zero peak rate turns peak pricing off for any day and hour.
            s.PowerPeakRate = 0;
            Assert.False(s.IsPeak(monday.AddHours(17)));
        }

        [Fact]
        public void HistoryKeepsTheNewestAfterItWraps()
        {
            var h = new History(3);
            // Capacity 3 with four values: the 9 is overwritten, and ToArray returns the rest
            // oldest first.
            foreach (float v in new[] { 9f, 1f, 5f, 2f }) h.Add(v);
            Assert.Equal(new[] { 1f, 5f, 2f }, h.ToArray());
            Assert.Equal(5f, h.Max());   // the overwritten 9 no longer counts
        }

        [Fact]
        public void CostTodayBillsPeakEnergyAtThePeakRate()
        {
            // Of 3 kWh, 1 was at peak: 2 × 0.20 + 1 × 0.30 = 0.70, compared to six decimal places.
            var hub = new SensorHub(new Settings { PowerRate = 0.20, PowerPeakRate = 0.30 }) { KwhToday = 3, KwhPeakToday = 1 };
            Assert.Equal(0.70, hub.CostToday, 6);
            // With no peak rate every kWh is billed at the normal rate: 3 × 0.20 = 0.60.
            hub.Cfg.PowerPeakRate = 0;
            Assert.Equal(0.60, hub.CostToday, 6);
        }

        [Fact]
        public void GameNameDropsExeAndBuildSuffixes()
        {
            Assert.Equal("Cyberpunk2077", FpsMon.GameName("Cyberpunk2077.exe"));
            // The extension goes whatever its case, and a build tag after '-' or '_' is cut off.
            Assert.Equal("Stalker2", FpsMon.GameName("Stalker2-Win64-Shipping.exe"));
            Assert.Equal("eldenring", FpsMon.GameName("eldenring_EAC.EXE"));
            Assert.Equal("Client", FpsMon.GameName("Client.exe"));   // too short to be a suffix
        }

        [Fact]
        public void EndSessionLogsAverageAndOnePercentLowButNotAShortSession()
        {
            // The log is deleted first so the row count below holds only the header and this
            // test's row.
            string tsv = Path.Combine(SensorHub.DataDir, "games.tsv");
            if (File.Exists(tsv)) File.Delete(tsv);
            var g = new GameData();
            g.StartSession("Quake");
            // Start is moved back two minutes so the session is long enough to be logged and
            // records 2 minutes.
            g.SessStart = DateTime.Now.AddMinutes(-2);
            g.SessFrames = 100; g.SessMs = 1000;   // 100 fps
            // 100 frames over 1000 ms give the 100 fps average; bucket 250 holds the single
            // slowest frame.
            g.Hist[100] = 99; g.Hist[250] = 1;     // the slowest 1% took 25 ms
            g.EndSession();
            Assert.Equal(100f, g.Last.Avg);
            // One frame in a hundred is the 1% low, so its 25 ms gives 1000 / 25 = 40 fps.
            Assert.Equal(40f, g.Last.Low1);
            var rows = File.ReadAllLines(tsv);
            Assert.Equal(2, rows.Length);
            // The first column is skipped; the next four are app, minutes, average and 1% low.
            Assert.Equal(new[] { "Quake", "2", "100", "40" }, rows[1].Split('\t').Skip(1).Take(4).ToArray());

            g.StartSession("Short");
            // A 30-second session is expected to be dropped: Last and the log keep the earlier
            // session, yet the current app is still cleared.
            g.SessStart = DateTime.Now.AddSeconds(-30);
            g.SessFrames = 100; g.SessMs = 1000;
            g.EndSession();
            Assert.Equal("Quake", g.Last.App);
            Assert.Equal(2, File.ReadAllLines(tsv).Length);
            Assert.Equal("", g.SessApp);
        }

        [Fact]
        public void LatencyCheckReadsBackItsLastResult()
        {
            Directory.CreateDirectory(SensorHub.DataDir);
            // The result is read as key=value lines; the empty error value must come back as null.
            File.WriteAllLines(Path.Combine(SensorHub.DataDir, "latency-last.txt"), new[] {
                "ended=2026-12-01 20:15:00", "max_dpc_us=620", "max_dpc_driver=ndis.sys", "max_isr_us=140",
                "max_isr_driver=HDAudBus.sys", "dpcs=5000", "isrs=800", "over500=3", "over1000=0", "error=" });
            var last = new LatencyCheck(SensorHub.DiagDir).Last;
            Assert.Equal(new DateTime(2026, 12, 1, 20, 15, 0), last.Ended);
            Assert.Equal("ndis.sys", last.WorstDriver);
            // The worst driver here comes from the DPC line, whose 620 µs is the larger of the two
            // maxima.
            Assert.Equal("WATCH", last.Verdict);
            Assert.Equal(5000, last.Dpcs);
            Assert.Null(last.Error);
        }

        [Fact]
        public void WriteLedgerTotalsSavesReadsBackAndRollsOver()
        {
            // A fresh temp folder per run keeps older ledgers from adding to the totals.
            string folder = Path.Combine(Path.GetTempPath(), "ledger-" + Guid.NewGuid().ToString("N"));
            var l = new WriteLedger(folder);
            // An empty ledger gives an empty key instead of failing.
            Assert.Equal("", l.TopToday("C:").Key);
            // Drives and process names match without regard to case: 1000 + 500 = 1500 for the
            // drive, and 300 + 700 = 1000 for the two spellings of one process, which beats 900.
            l.AddDrive("C:", 1000); l.AddDrive("c:", 500);
            l.AddProc("C:", "chrome", 300); l.AddProc("C:", "steam", 900); l.AddProc("C:", "Chrome", 700);
            Assert.Equal(1500, l.DriveToday("C:"));
            Assert.Equal(new KeyValuePair<string, double>("chrome", 1000), l.TopToday("C:"));
            l.Save();

            // A second instance on the same folder must load what Save wrote.
            var again = new WriteLedger(folder);
            Assert.Equal(1500, again.DriveToday("C:"));
            Assert.Equal(1000, again.TopToday("C:").Value);
            Assert.Contains("chrome", again.Report(new List<DiskData> { new DiskData { Letter = "C:" } }));

            // A new day: yesterday is saved under its own date and today starts from nothing.
            typeof(WriteLedger).GetField("day", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(again, "2026-01-01");
            // Reflection has set the private day field to an older date, so this call sees a
            // change of day and writes the old totals as tab-separated rows to a file named after
            // it.
            again.CheckRollover();
            Assert.Equal(0, again.DriveToday("C:"));
            Assert.Contains("drive\tC:\t1500", File.ReadAllText(Path.Combine(folder, "2026-01-01.txt")));
        }
    }
}
