using System;
using System.Collections.Generic;
namespace TelsaVia
{
    /// <summary>
    /// Value stays 0 when nothing sets it, so 0 can mean either unset or a real reading of 0.
    /// </summary>
    class Reading
    {
        public string Raw;      // original text
        public string Label;    // sensor name
        public float Value = 0f;
    }

    /// <summary>
    /// -1 marks any field that was not read, since 0 is a valid temperature, write total or
    /// percentage.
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
        public LibreHardwareMonitor.Hardware.HardwareType Hw;
        public string HwName;   // e.g. "Super IO", "Controller", "Embedded Controller"
        public LibreHardwareMonitor.Hardware.SensorType Type;
        public string Name;     // e.g. "System Fan #2", "Temperature #8"
        public float Value;
    }

    /// <summary>
    /// The scalar readings use -1 for unavailable. Storage has no initializer and is null until it
    /// is assigned.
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
}
