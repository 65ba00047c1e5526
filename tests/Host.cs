/*
 * xUnit tests run the program's readers against the stubs. Process-wide environment variables
 * point the stubs at files written into fresh temp folders. Helpers build hwmon folders,
 * hex-encode event payloads and poll with a timeout. Each test checks exact figures derived from
 * the data it writes. Some tests clear their variables in finally, but STANDIN_HWMON and
 * STANDIN_ETW can be left set for the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace TelsaVia
{
    // The program's own code on the stand-ins of stubs/ as its host.
    public class Host
    {
        static string NewDir()
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets a new folder.
            // The folder is never deleted.
            string d = Path.Combine(Path.GetTempPath(), "fentetor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // One hwmon folder: name file and "file=value" entries.
        static void Hwmon(string root, string dir, string name, params string[] files)
        {
            string d = Path.Combine(root, dir);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "name"), name + "\n");
            // Each entry is split at its first '=', so the entry must contain one, while the value
            // may hold more. The trailing newline imitates sysfs, and the stub trims it.
            foreach (string f in files) { int e = f.IndexOf('='); File.WriteAllText(Path.Combine(d, f.Substring(0, e)), f.Substring(e + 1) + "\n"); }
        }

        static string Hex(params object[] parts)
        {
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                // A long becomes 8 bytes, an int 4 bytes, and anything else is cast to string and
                // written as UTF-16 with a NUL. BitConverter uses the machine's byte order, so
                // Hex(0x1111L) gives "1111000000000000" on a little-endian host.
                byte[] b = p is long ? BitConverter.GetBytes((long)p) : p is int ? BitConverter.GetBytes((int)p) : Encoding.Unicode.GetBytes((string)p + "\0");
                foreach (byte x in b) sb.Append(x.ToString("x2"));
            }
            return sb.ToString();
        }

        static bool WaitFor(Func<bool> done, int seconds)
        {
            // The condition is polled every 100 ms, then checked once more. On timeout it returns
            // false, so the assert fails instead of hanging.
            for (int i = 0; i < seconds * 10; i++) { if (done()) return true; Thread.Sleep(100); }
            return done();
        }

        [Fact]
        public void LhmReaderNamesHidesAndFindsVcoreThroughSettingsLabels()
        {
            string root = NewDir();
            // k10temp becomes Cpu. nct6798 falls to the default, SuperIO, and asus_ec_sensors
            // becomes EmbeddedController, so the stub puts both under one Motherboard.
            Hwmon(root, "hwmon0", "k10temp", "temp1_input=54500", "temp1_label=Tctl", "temp3_input=50000", "temp3_label=Tccd1");
            Hwmon(root, "hwmon1", "nct6798", "fan1_input=1180", "fan2_input=0", "in0_input=1248", "temp1_input=38000");
            Hwmon(root, "hwmon2", "asus_ec_sensors", "fan1_input=2400", "fan1_label=CPU_Opt");   // the board's embedded controller
            // The Settings lines rename sensors by their raw names, and "Fan #2=-" hides that fan.
            File.WriteAllLines(Settings.IniPath, new[] { "fan.Fan #1=CPU FAN", "fan.Fan #2=-", "volt.Voltage #0=VCORE", "temp.Temperature #1=CHIPSET" });
            Environment.SetEnvironmentVariable("STANDIN_HWMON", root);
            var lhm = new LhmReader();
            lhm.Open();
            var snap = lhm.Read(Settings.Load());
            Assert.Equal("", lhm.Error);
            // The reading 54500 millidegrees gives 54.5 through the stub's 0.001 scale, and 1248
            // mV gives 1.248 V for VCORE.
            Assert.Equal(54.5f, snap.CpuTemp, 3);
            Assert.Equal(1.248f, snap.CpuVcore, 3);
            // The fans come out in folder order, hwmon1 before hwmon2. The hidden Fan #2 with its
            // 0 RPM is missing.
            Assert.Equal(new[] { 1180f, 2400f }, snap.Fans.Select(f => f.Value));   // Super I/O, then embedded controller
            var fan = snap.Fans[0];
            Assert.Equal("CPU FAN", fan.Label);
            Assert.Equal("Fan #1", fan.Raw);
            Assert.Equal(1180f, fan.Value);
            Assert.Equal("CHIPSET", Assert.Single(snap.Temps).Label);
            // The three folders hold 2 + 4 + 1 = 7 sensors, so All also counts the hidden fan.
            Assert.Equal(7, snap.All.Count);

            string dump = Path.Combine(root, "sensors.txt");
            lhm.Dump(dump);
            // The dump still lists the hidden sensor under its settings key.
            Assert.Contains("fan.Fan #2", File.ReadAllText(dump));
            lhm.Close();
        }

        [Fact]
        public void SensorHubReadsTheCardTheBoardAndMemory()
        {
            string root = NewDir();
            Hwmon(root, "hwmon0", "coretemp", "temp1_input=61000", "temp1_label=Package id 0");
            string nvml = Path.Combine(root, "nvml.txt");
            File.WriteAllLines(nvml, new[] { "name=NVIDIA GeForce RTX 4070", "driver=565.90", "temperature=63", "gpu_util=87", "mem_util=40",
                "core_clock=2610", "mem_clock=10501", "power_mw=182000", "power_limit_mw=200000", "mem_total=12884901888", "mem_used=6442450944",
                "fans=55,57", "pstate=0", "pcie_gen=4", "pcie_width=16", "throttle=4", "encoder=0", "decoder=12" });
            Environment.SetEnvironmentVariable("STANDIN_HWMON", root);
            Environment.SetEnvironmentVariable("STANDIN_NVML", nvml);
            var hub = new SensorHub(new Settings());
            hub.Start();
            try
            {
                // The wait lasts up to 20 seconds, for the hub's first reads of the card, the CPU
                // and memory, all taken under hub.Sync.
                Assert.True(WaitFor(() => { lock (hub.Sync) return hub.Gpu.Load > 0 && hub.Cpu.TempC > 0 && hub.Mem.TotalGB > 0; }, 20));
                lock (hub.Sync)
                {
                    Assert.Equal("RTX 4070", hub.Gpu.ShortName);
                    Assert.Equal(63f, hub.Gpu.TempC);
                    Assert.Equal(87f, hub.Gpu.Load);
                    // 6442450944 and 12884901888 bytes are exactly 6 and 12 times 1024^3, so the
                    // expected values are in GiB.
                    Assert.Equal(6f, hub.Gpu.VramUsedGB, 3);
                    Assert.Equal(12f, hub.Gpu.VramTotalGB, 3);
                    Assert.Equal(new[] { 55f, 57f }, hub.Gpu.Fans);
                    Assert.Equal("POWER", hub.Gpu.Limit);
                    Assert.Equal(61f, hub.Cpu.TempC);
                    Assert.True(hub.Mem.UsedGB > 0 && hub.Mem.UsedGB < hub.Mem.TotalGB);
                }
            }
            finally { hub.Stop(); Environment.SetEnvironmentVariable("STANDIN_NVML", null); }
        }

        [Fact]
        public void FpsMonMeasuresTheForegroundGame()
        {
            string csv = Path.Combine(NewDir(), "frames.csv");
            var rows = new List<string> { "Application,ProcessID,msBetweenPresents" };
            // Process 4242 shows 98 frames of 10 ms and 2 of 20 ms: 100 frames over 1020 ms, which
            // is 10.2 ms on average, or 98.04 fps. The one slowest frame out of 100, at 20 ms,
            // gives the 50 fps 1% low.
            for (int i = 0; i < 98; i++) rows.Add("Doom-Win64-Shipping.exe,4242,10.0");
            rows.Add("Doom-Win64-Shipping.exe,4242,20.0");
            rows.Add("Doom-Win64-Shipping.exe,4242,20.0");
            // Only the foreground pid 4242 is measured, so this row from process 777 must be left
            // out.
            rows.Add("other.exe,777,5.0");
            File.WriteAllLines(csv, rows);
            Environment.SetEnvironmentVariable("STANDIN_PRESENTMON", csv);
            Environment.SetEnvironmentVariable("STANDIN_FOREGROUND_PID", "4242");
            var fps = new FpsMon();
            var game = new GameData();
            fps.Start(Path.Combine(Path.GetTempPath(), "presentmon.log"));
            try
            {
                // Every frame arrives before the one tick that counts them.
                Assert.True(WaitFor(() => fps.Status == "running", 20));
                // The replay sleeps about 1.03 seconds in total, so six seconds leave time for it
                // to start up.
                Thread.Sleep(6000);
                fps.Tick(game, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                Assert.True(game.Active);
                Assert.Equal("Doom", game.App);
                Assert.Equal(1000f / 10.2f, game.Fps, 2);
                Assert.Equal(50f, game.Low1, 2);
                Assert.Equal("Doom", game.SessApp);
                Assert.Equal(100, game.SessFrames);
            }
            finally
            {
                fps.Stop();
                Environment.SetEnvironmentVariable("STANDIN_FOREGROUND_PID", null);
                Environment.SetEnvironmentVariable("STANDIN_PRESENTMON", null);
            }
        }

        [Fact]
        public void LatencyCheckNamesTheSlowestDriversWhenStoppedEarly()
        {
            string etw = NewDir();
            const string perfInfo = "ce1dbfb4-137e-4da6-87b0-3f59aa102cbc";
            File.WriteAllLines(Path.Combine(etw, "drivers.txt"), new[] { "fffff80000000000 ntoskrnl.exe", "fffff80010000000 nvlddmkm.sys", "fffff80020000000 HDAudBus.sys" });
            // Timestamps are in Stopwatch ticks: 10,000,000 a second under Mono, so 0.1 us each.
            File.WriteAllLines(Path.Combine(etw, "FenteTor-Latency.events"), new[] {
                perfInfo + " 66 0 1012000 " + Hex(1000000L, unchecked((long)0xfffff80010001000UL)),   // DPC 1200 us in nvlddmkm
                perfInfo + " 68 0 2001000 " + Hex(2000000L, unchecked((long)0xfffff80000050000UL)),   // DPC 100 us in ntoskrnl
                perfInfo + " 67 0 3006000 " + Hex(3000000L, unchecked((long)0xfffff80020000400UL)),   // ISR 600 us in HDAudBus
                perfInfo + " 66 0 4000100 " + Hex(4000000L, 0x1000L),                               // 10 us in no known driver
                "90cbdc39-4a3e-11d1-84f4-0000f80464e3 66 0 9000000 " + Hex(1L, 2L) });                 // another provider
            Environment.SetEnvironmentVariable("STANDIN_ETW", etw);
            var lat = new LatencyCheck(SensorHub.DiagDir);
            string report = Path.Combine(SensorHub.DiagDir, "latency.txt");
            Directory.CreateDirectory(SensorHub.DiagDir);
            // The old report is deleted, so the Contains check below can only match this run's
            // output.
            if (File.Exists(report)) File.Delete(report);
            lat.Start();
            Assert.True(WaitFor(() => lat.LiveMaxUs > 0, 20));
            lat.Stop();
            Assert.True(WaitFor(() => !lat.Running, 20));
            var r = lat.Last;
            Assert.Null(r.Error);
            Assert.Equal("nvlddmkm.sys", r.MaxDpcDriver);
            Assert.Equal(1200, r.MaxDpcUs, 3);
            Assert.Equal("HDAudBus.sys", r.MaxIsrDriver);
            Assert.Equal(3, r.Dpcs);
            Assert.Equal(1, r.Isrs);
            Assert.Equal(2, r.Over500);
            Assert.Equal("PROBLEM", r.Verdict);
            Assert.Contains("Verdict: PROBLEM", File.ReadAllText(report));
        }

        [Fact]
        public void DiskWritersCountEachWriteForItsProcessAndDrive()
        {
            string etw = NewDir();
            const string fileIo = "90cbdc39-4a3e-11d1-84f4-0000f80464e3";
            File.WriteAllLines(Path.Combine(etw, "dosdevices.txt"), new[] { "C: \\Device\\HarddiskVolume3", "D: \\Device\\HarddiskVolume5" });
            File.WriteAllLines(Path.Combine(etw, "FenteTor-Writers.events"), new[] {
                fileIo + " 0 4 1 " + Hex(0x1111L, @"\Device\HarddiskVolume3\Users\x\game.sav"),
                fileIo + " 36 4 2 " + Hex(0x2222L, @"\Device\HarddiskVolume5\steam\depot.bin"),
                fileIo + " 68 777 3 " + Hex(0L, 0L, 0L, 0L, 0x1111L, 4096, 0),
                fileIo + " 68 777 4 " + Hex(0L, 0L, 0L, 0L, 0x1111L, 100, 0),
                fileIo + " 68 900 5 " + Hex(0L, 0L, 0L, 0L, 0x2222L, 65536, 0),
                fileIo + " 67 900 6 " + Hex(0L, 0L, 0L, 0L, 0x2222L, 99999, 0),   // a read
                fileIo + " 68 900 7 " + Hex(0L, 0L, 0L, 0L, 0x9999L, 10, 0) });   // a file never named
            Environment.SetEnvironmentVariable("STANDIN_ETW", etw);
            var w = new DiskWriters();
            w.Start(Path.Combine(etw, "diskwriters.log"));
            try
            {
                // All seven lines are FileIo events, so reaching "7 events" means every event has
                // been handled.
                Assert.True(WaitFor(() => w.Stats().StartsWith("7 events"), 20));
                var got = w.Take();
                Assert.Equal(2, got.Count);
                // Process 777 wrote 4096 + 100 = 4196 bytes to file 0x1111 on C:, stored under 777
                // << 5 | 2.
                Assert.Equal(4196, got[777L << 5 | 2]);
                Assert.Equal(65536, got[900L << 5 | 3]);
                Assert.Empty(w.Take());
                // The read with opcode 67 is not a write. The write to the never-named 0x9999
                // still counts among the 4 writes, and it is also the one write on no known drive.
                Assert.StartsWith("7 events, 4 writes", w.Stats());
                Assert.Contains("1 writes on no known drive", w.Stats());
            }
            finally { w.Stop(); Environment.SetEnvironmentVariable("STANDIN_ETW", null); }
        }
    }
}
