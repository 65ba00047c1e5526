// Stand-in for PresentMon.exe, for running under Mono on Linux. It prints the v1_metrics CSV
// header, replays the rows of the CSV named by STANDIN_PRESENTMON (a header line naming its
// columns, then one frame a line), each after its msBetweenPresents, then waits until killed.
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;

static class Program
{
    static readonly string[] Columns = { "Application", "ProcessID", "SwapChainAddress", "Runtime", "SyncInterval", "PresentFlags",
        "AllowsTearing", "PresentMode", "TimeInSeconds", "msInPresentAPI", "msBetweenPresents", "msUntilRenderComplete", "msUntilDisplayed" };

    static void Main()
    {
        var stdout = Console.Out;
        stdout.WriteLine(string.Join(",", Columns));
        stdout.Flush();
        string path = Environment.GetEnvironmentVariable("STANDIN_PRESENTMON");
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            var lines = File.ReadAllLines(path);
            var head = lines.Length > 0 ? lines[0].Split(',').Select(c => c.Trim()).ToArray() : new string[0];
            int iMs = Array.FindIndex(head, c => c.Equals("msBetweenPresents", StringComparison.OrdinalIgnoreCase));
            foreach (string line in lines.Skip(1))
            {
                var f = line.Split(',');
                double ms;
                if (iMs >= 0 && iMs < f.Length && double.TryParse(f[iMs], NumberStyles.Float, CultureInfo.InvariantCulture, out ms) && ms > 0)
                    Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(ms, 2000)));
                // Each output column takes the input column of the same name, or stays empty.
                stdout.WriteLine(string.Join(",", Columns.Select(c => { int i = Array.FindIndex(head, h => h.Equals(c, StringComparison.OrdinalIgnoreCase)); return i >= 0 && i < f.Length ? f[i] : ""; })));
                stdout.Flush();
            }
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
