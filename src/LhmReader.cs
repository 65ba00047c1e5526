/*
 * Reads hardware sensors through LibreHardwareMonitor's Computer object and turns them into
 * snapshots and a text dump. Before a successful Open, and after Close or a failed Open, Walk
 * yields nothing, so Read returns an empty snapshot and Dump lists no hardware. Walk refreshes
 * each hardware node and its sub-hardware just before yielding it, so every Read and every Dump
 * triggers a full sensor update. Read picks out CPU, GPU, storage and board values by sensor type
 * and name, and uses settings labels to rename or hide board fans and temperatures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LibreHardwareMonitor.Hardware;
namespace TelsaVia
{
    class Reading
    {
        public string Raw;      // original text
        public string Label;    // sensor name
        public float Value = 0f;
    }

    /// <summary>
    /// Per-disk values; each stays -1 unless a matching sensor on that disk reports a value.
    /// </summary>
    class StorageReading
    {
        public string Name;
        public float Temp = -1f;       // Celsius, -1 = unknown
        public float WrittenGB = -1f;  // total host writes, GB
        public float UsedPct = -1f;    // percentage used
    }
    class SensorRow
    {
        public HardwareType Hw;
        public string HwName;   // e.g. "Super IO", "Controller", "Embedded Controller"
        public SensorType Type;
        public string Name;     // e.g. "System Fan #2", "Temperature #8"
        public float Value;
    }

    /// <summary>
    /// Fields left at -1 mean no matching sensor reported a value. Read sets Storage, and All also
    /// holds sensors without a value, as NaN.
    /// </summary>
    class LhmSnapshot
    {
        public float CpuTemp = -1f;   // CPU package temp (-1 = unavailable)
        public float CpuPower = -1f;  // CPU package power, watts
        public float CpuVcore = -1f;
        public float GpuHot = -1f;       // GPU hot spot
        public List<StorageReading> Storage;
        public List<SensorRow> All = new List<SensorRow>();   // every sensor
        public List<Reading> Fans = new List<Reading>();
        public List<Reading> Temps = new List<Reading>();
    }
    /// <summary>
    /// Reads LibreHardwareMonitor into an LhmSnapshot. Board fans, temperatures and voltages are
    /// named and hidden through settings.ini labels (fan.NAME, temp.NAME, volt.NAME).
    /// </summary>
    class LhmReader
    {
        Computer pc;
        /// <summary>
        /// Message from a failed Open, otherwise empty; Dump prints it when it is set.
        /// </summary>
        public string Error = "";

        public void Open()
        {
            try
            {
                // Only CPU, GPU, motherboard and storage are enabled, so other hardware classes
                // never appear in Walk.
                pc = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true, IsStorageEnabled = true };
                pc.Open();
            }
            catch (Exception ex) { Error = ex.Message; pc = null; }
        }

        public void Close()
        {
            try { if (pc != null) pc.Close(); } catch { }
            pc = null;
        }

        // Every hardware with its sub-hardware (the board's Super I/O chips and embedded controller), updated.
        IEnumerable<IHardware> Walk()
        {
            // Yields nothing when Open failed or Close has been called.
            if (pc == null) yield break;
            foreach (IHardware h in pc.Hardware)
            {
                // Update runs right before each yield, so the caller reads fresh values. Only one
                // level of sub-hardware is walked.
                h.Update();
                yield return h;
                foreach (IHardware sub in h.SubHardware) { sub.Update(); yield return sub; }
            }
        }

        /// <summary>
        /// Case-insensitive substring match, used on sensor names.
        /// </summary>
        static bool Has(string s, string part) { return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }
        static bool IsGpu(HardwareType t) { return t == HardwareType.GpuNvidia || t == HardwareType.GpuAmd || t == HardwareType.GpuIntel; }
        static bool IsBoard(HardwareType t) { return t == HardwareType.Motherboard || t == HardwareType.SuperIO || t == HardwareType.EmbeddedController; }

        public LhmSnapshot Read(Settings cfg)
        {
            var snap = new LhmSnapshot { Storage = new List<StorageReading>() };
            // The board VCORE is held aside and applied only after the whole walk, so a core
            // voltage reported by the CPU wins regardless of walk order.
            float boardVcore = -1f;
            foreach (IHardware h in Walk())
            {
                // A storage entry is created for each storage device even when none of its sensors
                // has a value, so the disk still appears, with -1 fields.
                StorageReading disk = h.HardwareType == HardwareType.Storage ? new StorageReading { Name = h.Name } : null;
                if (disk != null) snap.Storage.Add(disk);
                foreach (ISensor s in h.Sensors)
                {
                    // Null values become NaN; they are still listed in All but skipped for every
                    // other field.
                    float v = s.Value ?? float.NaN;
                    snap.All.Add(new SensorRow { Hw = h.HardwareType, HwName = h.Name, Type = s.SensorType, Name = s.Name, Value = v });
                    if (float.IsNaN(v)) continue;
                    if (h.HardwareType == HardwareType.Cpu)
                    {
                        // Temperature and voltage keep the first match (the < 0 guards), while
                        // package power takes the last match.
                        if (s.SensorType == SensorType.Temperature && (Has(s.Name, "Package") || Has(s.Name, "Tctl")) && snap.CpuTemp < 0) snap.CpuTemp = v;
                        else if (s.SensorType == SensorType.Power && Has(s.Name, "Package")) snap.CpuPower = v;
                        else if (s.SensorType == SensorType.Voltage && (Has(s.Name, "CPU Core") || Has(s.Name, "Core (SVI")) && snap.CpuVcore < 0) snap.CpuVcore = v;
                    }
                    else if (IsGpu(h.HardwareType))
                    {
                        // Hot spot temperature takes the last matching sensor across all GPUs.
                        if (s.SensorType == SensorType.Temperature && Has(s.Name, "Hot Spot")) snap.GpuHot = v;
                    }
                    else if (disk != null)
                    {
                        // The disk's first temperature sensor wins; written data and percentage
                        // used take the last match.
                        if (s.SensorType == SensorType.Temperature && disk.Temp < 0) disk.Temp = v;
                        else if (s.SensorType == SensorType.Data && Has(s.Name, "Written")) disk.WrittenGB = v;
                        else if (s.SensorType == SensorType.Level && Has(s.Name, "Percentage Used")) disk.UsedPct = v;
                    }
                    else if (IsBoard(h.HardwareType))
                    {
                        // A board voltage labelled VCORE stands in when the CPU reports none.
                        if (s.SensorType == SensorType.Voltage && cfg.Label("volt." + s.Name, s.Name).Equals("VCORE", StringComparison.OrdinalIgnoreCase)) boardVcore = v;
                        // Only fans and temperatures are listed. Other board sensor types stop
                        // here, after the VCORE check.
                        List<Reading> into = s.SensorType == SensorType.Fan ? snap.Fans : s.SensorType == SensorType.Temperature ? snap.Temps : null;
                        if (into == null) continue;
                        // The key is "fan." or "temp." plus the sensor's own name, the same keys
                        // Dump prints.
                        string label = cfg.Label((s.SensorType == SensorType.Fan ? "fan." : "temp.") + s.Name, s.Name);
                        // A dash hides the sensor.
                        if (label != "-") into.Add(new Reading { Raw = s.Name, Label = label, Value = v });
                    }
                }
            }
            // Falls back to the board value; if neither source exists, CpuVcore stays -1.
            if (snap.CpuVcore < 0) snap.CpuVcore = boardVcore;
            return snap;
        }

        // diag\sensors.txt: every sensor with its value, under the key settings.ini takes for it.
        public void Dump(string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Sanity H.U.D. - sensors, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("Rename or hide a board sensor in settings.ini with the key shown, e.g. fan.Fan #1=CPU FAN or fan.Fan #5=-");
            if (Error != "") sb.AppendLine("Sensor library error: " + Error);
            foreach (IHardware h in Walk())
            {
                sb.AppendLine();
                sb.AppendLine("[" + h.HardwareType + "] " + h.Name);
                foreach (ISensor s in h.Sensors)
                {
                    // Sensor types other than fan, temperature and voltage are shown with their
                    // type name and a bar instead of a settings key.
                    string key = s.SensorType == SensorType.Fan ? "fan." : s.SensorType == SensorType.Temperature ? "temp." : s.SensorType == SensorType.Voltage ? "volt." : s.SensorType + " | ";
                    // Values use invariant culture with up to three decimals; a sensor with no
                    // value prints a dash.
                    sb.AppendLine("  " + (key + s.Name).PadRight(36) + " " + (s.Value.HasValue ? s.Value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "-"));
                }
            }
            // Write errors are not caught here and propagate to the caller.
            File.WriteAllText(path, sb.ToString());
        }
    }
}
