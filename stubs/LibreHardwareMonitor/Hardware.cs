// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which no registry here
// serves. Only the members LhmReader calls. It reads Linux hwmon: /sys/class/hwmon, or the folder
// named by STANDIN_HWMON. Each hwmonN folder is one hardware, typed by its name file; board chips
// and the embedded controller are sub-hardware of one Motherboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Both enums hold only a few of the library's values. The real HardwareType also has Memory
    /// and Network, and the real SensorType also has Clock, Load and Control.
    /// </summary>
    public enum HardwareType { Motherboard, SuperIO, EmbeddedController, Cpu, GpuNvidia, GpuAmd, GpuIntel, Storage }
    public enum SensorType { Voltage, Power, Temperature, Fan, Level, Data }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        void Update();
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
    }

    public class Computer
    {
        public bool IsCpuEnabled, IsGpuEnabled, IsMotherboardEnabled, IsStorageEnabled;
        public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

        /// <summary>
        /// Unlike the library, which probes Windows hardware, this stub reads Linux hwmon folders.
        /// It also builds the sensor list once here.
        /// </summary>
        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("STANDIN_HWMON");
            if (string.IsNullOrEmpty(root)) root = "/sys/class/hwmon";
            var list = new List<IHardware>();
            var boardChips = new List<IHardware>();
            foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = HwmonHardware.ReadText(Path.Combine(dir, "name"));
                if (name == null) continue;
                var type = TypeOf(name);
                if (type == HardwareType.SuperIO || type == HardwareType.EmbeddedController) { if (IsMotherboardEnabled) boardChips.Add(new HwmonHardware(dir, name, type)); continue; }
                bool on = type == HardwareType.Cpu ? IsCpuEnabled : type == HardwareType.Storage ? IsStorageEnabled : IsGpuEnabled;
                if (on) list.Add(new HwmonHardware(dir, name, type));
            }
            if (boardChips.Count > 0) list.Add(new HwmonHardware(null, "Motherboard", HardwareType.Motherboard, boardChips.ToArray()));
            Hardware = list;
        }

        public void Close() { Hardware = new List<IHardware>(); }

        static HardwareType TypeOf(string driver)
        {
            switch (driver)
            {
                case "k10temp": case "coretemp": case "zenpower": return HardwareType.Cpu;
                case "nvme": case "drivetemp": return HardwareType.Storage;
                case "amdgpu": case "radeon": return HardwareType.GpuAmd;
                case "nouveau": return HardwareType.GpuNvidia;
                case "i915": case "xe": return HardwareType.GpuIntel;
                case "asus_ec_sensors": return HardwareType.EmbeddedController;
                default: return HardwareType.SuperIO;
            }
        }
    }

    class HwmonSensor : ISensor
    {
        public SensorType SensorType { get; set; }
        public string Name { get; set; }
        public float? Value { get; set; }
        internal string Input;
        internal double Scale;
    }

    class HwmonHardware : IHardware
    {
        readonly string dir;
        public HardwareType HardwareType { get; private set; }
        public string Name { get; private set; }
        public IHardware[] SubHardware { get; private set; }
        public ISensor[] Sensors { get; private set; }

        public HwmonHardware(string dir, string name, HardwareType type, IHardware[] sub = null)
        {
            this.dir = dir; Name = name; HardwareType = type;
            SubHardware = sub ?? new IHardware[0];
            Sensors = dir == null ? new ISensor[0] : Find().ToArray();
        }

        // tempN_input is millidegrees, fanN_input RPM, inN_input millivolts, powerN_input microwatts.
        IEnumerable<HwmonSensor> Find()
        {
            var kinds = new[] {
                new { Prefix = "temp", Type = SensorType.Temperature, Scale = 0.001, Dflt = "Temperature #" },
                new { Prefix = "fan", Type = SensorType.Fan, Scale = 1.0, Dflt = "Fan #" },
                new { Prefix = "in", Type = SensorType.Voltage, Scale = 0.001, Dflt = "Voltage #" },
                new { Prefix = "power", Type = SensorType.Power, Scale = 0.000001, Dflt = "Power #" } };
            foreach (var k in kinds)
                for (int n = 0; n < 32; n++)
                {
                    string input = Path.Combine(dir, k.Prefix + n + "_input");
                    if (!File.Exists(input)) continue;
                    string label = ReadText(Path.Combine(dir, k.Prefix + n + "_label"));
                    yield return new HwmonSensor { SensorType = k.Type, Name = string.IsNullOrEmpty(label) ? k.Dflt + n : label, Input = input, Scale = k.Scale };
                }
        }

        public void Update()
        {
            foreach (HwmonSensor s in Sensors)
            {
                double v;
                string t = ReadText(s.Input);
                s.Value = t != null && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (float)(v * s.Scale) : (float?)null;
            }
        }

        internal static string ReadText(string path)
        {
            try { return File.ReadAllText(path).Trim(); } catch { return null; }
        }
    }
}
