/*
 * Collects Windows Update, pending-reboot and Defender status into public fields that the caller
 * reads after calling Poll repeatedly. The reboot and Defender checks run at most every 15 minutes
 * and the update search at most every 2 hours; the first call runs all of them, because both
 * timestamps start at MinValue. Failures leave -1 values or DefenderKnown false instead of
 * throwing.
 */
using System;

namespace TelsaVia
{
    /// <summary>Windows Update, pending-reboot and Defender status, each polled on its own schedule.</summary>
    internal class WinStatus
    {
        public int PendingUpdates = -1;       // -1 = couldn't ask
        public bool RebootNeeded;
        public bool RealTime = true;
        public bool DefenderKnown;
        public int SigAgeDays = -1, QuickScanAgeDays = -1, FullScanAgeDays = -1;

        private DateTime updAt = DateTime.MinValue, defAt = DateTime.MinValue;

        public void Poll()
        {
            if ((DateTime.Now - defAt).TotalMinutes >= 15)
            {
                // The timestamp is set before the checks, so a slow or failing check is not
                // retried on every call.
                defAt = DateTime.Now;
                CheckReboot();
                CheckDefender();
            }
            if ((DateTime.Now - updAt).TotalHours >= 2)
            {
                updAt = DateTime.Now;
                CheckUpdates();
            }
        }

        // Windows Update Agent's own COM API. Only searches; nothing is downloaded or installed.
        private void CheckUpdates()
        {
            try
            {
                Type t = Type.GetTypeFromProgID("Microsoft.Update.Session");
                dynamic sess = Activator.CreateInstance(t);
                dynamic searcher = sess.CreateUpdateSearcher();
                searcher.Online = false;   // cached catalogue only
                // Counts updates that are neither installed nor hidden.
                dynamic r = searcher.Search("IsInstalled=0 and IsHidden=0");
                PendingUpdates = (int)r.Updates.Count;
            }
            catch { PendingUpdates = -1; }
        }

        private void CheckReboot()
        {
            // Either registry key being present means a reboot is pending; a registry error leaves
            // this false.
            bool rb = false;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                    rb |= (k != null);
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                    rb |= (k != null);
            }
            catch { }
            RebootNeeded = rb;
        }

        private void CheckDefender()
        {
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Defender",
                    "SELECT RealTimeProtectionEnabled, AntivirusSignatureAge, QuickScanAge, FullScanAge FROM MSFT_MpComputerStatus"))
                {
                    // If the query returns no instances, the previous values stay unchanged.
                    foreach (System.Management.ManagementObject o in s.Get())
                    {
                        // A null value counts as protection off.
                        RealTime = (o["RealTimeProtectionEnabled"] != null) && (bool)o["RealTimeProtectionEnabled"];
                        SigAgeDays = Age(o["AntivirusSignatureAge"]);
                        QuickScanAgeDays = Age(o["QuickScanAge"]);
                        FullScanAgeDays = Age(o["FullScanAge"]);
                        DefenderKnown = true;
                    }
                }
            }
            catch { DefenderKnown = false; }
        }

        /// <summary>
        /// Returns -1 for null or for a day count outside 0..100000. A value that cannot be
        /// converted throws, and CheckDefender's catch then marks Defender as unknown.
        /// </summary>
        private static int Age(object v)
        {
            if (v == null) return -1;
            long x = Convert.ToInt64(v);
            return (x >= 0 && x <= 100000) ? (int)x : -1;
        }
    }
}
