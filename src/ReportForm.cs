/*
 * A window that builds a plain-text hardware report and lets the user save it to the Desktop or
 * start an e-mail about it. When the window is first shown, a background thread runs a PowerShell
 * script found next to the executable and appends a section built from the SensorHub's current
 * readings. It then hands the text to the UI thread with BeginInvoke, and until that happens the
 * Save and E-mail buttons stay disabled. Both buttons go through DoSave, which adds the user's
 * optional note to the stored report and writes the file. DoEmail then opens a mailto: message and
 * shows the saved file in Explorer, because the file has to be attached by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;

namespace TelsaVia {
    internal class ReportForm : Form {
        /// <summary>
        /// Recipient for the mailto: link, also named in the status text.
        /// </summary>
        const string ReportTo = "reports@hud-support.example";
        static readonly Color Bg = Theme.Bg, Fg = Theme.Text, Dim = Theme.Dim;
        static readonly Color Cyan = Theme.Cyan, Amber = Theme.Amber, Mint = Theme.Mint;
        static readonly Color Field = Color.FromArgb(6, 10, 17);
        readonly SensorHub hub;
        readonly Rectangle deckBounds;
        readonly TextBox report = new TextBox(), notes = new TextBox();
        readonly Button send = new Button(), save = new Button(), close = new Button();
        readonly Label status = new Label();
        /// <summary>
        /// Stays empty until Gather finishes, and RefreshButtons relies on that to decide whether
        /// the buttons can be used.
        /// </summary>
        string reportText = "";  // the sensor part, built once, shared by both buttons

        public ReportForm(SensorHub hub, Rectangle deckBounds, Icon icon) {
            this.hub = hub;
            this.deckBounds = deckBounds;
            Text = "Sanity H.U.D. – Check my PC";
            Icon = icon;
            FormBorderStyle = FormBorderStyle.Sizable;   // it grows: this text has to be legible
            MinimizeBox = false;
            ShowInTaskbar = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Bg; ForeColor = Fg;
            Font = new Font("Segoe UI", 12f);
            ClientSize = new Size(940, 820);
            MinimumSize = new Size(760, 700);
            StartPosition = FormStartPosition.Manual;
            // Position it ourselves, after the size is final, centred in the primary screen's working area.
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Math.Max(0, …) pins the window to the working area's top-left corner when the window
            // is larger than the area, so its title bar never lands off screen. Example: a
            // 1920-wide working area and a 956-wide window put the left edge 482 px in.
            Location = new Point(wa.Left + Math.Max(0, (wa.Width - Width) / 2), wa.Top + Math.Max(0, (wa.Height - Height) / 2));

            var title = new Label { Text = "Check my PC", Font = new Font("Segoe UI Semibold", 22f), ForeColor = Cyan, AutoSize = true, Location = new Point(24, 16) };
            var intro = new Label {
                Text = "Something blank or wrong? E-mail us this report and we'll make Sanity H.U.D. work on your hardware. Below is everything in it: no files, passwords, browsing, IP or MAC addresses, user name, PC name or serial numbers. Sanity H.U.D. sends nothing itself; you e-mail the file from your own e-mail.",
                ForeColor = Dim, Location = new Point(26, 66), Size = new Size(888, 72),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

            report.Multiline = true; report.ReadOnly = true; report.ScrollBars = ScrollBars.Both; report.WordWrap = false;   // sensor names don't wrap
            report.Font = new Font("Consolas", 10f);
            report.BackColor = Field; report.ForeColor = Fg; report.BorderStyle = BorderStyle.FixedSingle;
            report.Location = new Point(26, 142); report.Size = new Size(888, 430);
            report.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Placeholder shown while Gather runs; it is replaced, not appended to.
            report.Text = "Putting the report together (about 10 seconds)…";

            var noteL = Lbl("What looks wrong? (optional, goes into the report)", 588);
            // The 3000-character limit caps what the note adds to the file and to the e-mail body.
            notes.Multiline = true; notes.ScrollBars = ScrollBars.Vertical; notes.MaxLength = 3000;
            Style(notes);
            notes.Location = new Point(26, 618); notes.Size = new Size(888, 110);
            // Anchored to the bottom, so the note area stays above the buttons when the window
            // grows and the report box takes the extra height.
            noteL.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            notes.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            status.ForeColor = Dim; status.Location = new Point(26, 744); status.Size = new Size(400, 64);
            status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Buttons run right to left with 12 px gaps, Close 432–558, Save 570–736, Send
            // 748–914, ending at 914, the right edge of the text boxes.
            Btn(send, "Email it to us", primary: true, x: 748, w: 166);
            Btn(save, "Save to Desktop", primary: false, x: 570, w: 166);
            Btn(close, "Close", primary: false, x: 432, w: 126);
            send.Click += (a, b) => DoEmail();
            // ShowFile runs only when the save succeeded; otherwise DoSave returns null and has
            // already shown the error.
            save.Click += (a, b) => { string saved = DoSave(); if (saved != null) ShowFile(saved); };
            close.Click += (a, b) => Close();
            // RefreshButtons turns these on only once reportText is non-empty. Until then there is
            // nothing to save or send.
            send.Enabled = save.Enabled = false;   // until the report exists

            Controls.AddRange(new Control[] { title, intro, report, noteL, notes, status, send, save, close });
            // Starting on Shown rather than in the constructor means the window is on screen, with
            // its handle created, before Gather's BeginInvoke needs it.
            Shown += (a, b) => new Thread(Gather) { IsBackground = true, Name = "report" }.Start();
        }

        Label Lbl(string t, int y) {
            return new Label { Text = t, ForeColor = Fg, Font = new Font("Segoe UI Semibold", 12f), AutoSize = true, Location = new Point(24, y) };
        }
        void Style(TextBox t) { t.BackColor = Field; t.ForeColor = Fg; t.BorderStyle = BorderStyle.FixedSingle; }
        // Bottom-right: it is an input form, and bottom-right is where every Windows dialog puts its yes-button.
        void Btn(Button b, string t, bool primary, int x, int w) {
            b.Text = t;
            b.Size = new Size(w, 48);
            b.Location = new Point(x, 756);
            b.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Cyan;
            b.BackColor = primary ? Color.FromArgb(0, 90, 110) : Color.FromArgb(20, 30, 44);
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI Semibold", 12f);
        }
        /// <summary>
        /// This is the only place the buttons are turned on; it is called on the UI thread after
        /// reportText is set.
        /// </summary>
        void RefreshButtons() { send.Enabled = save.Enabled = reportText != ""; }

        /// <summary>
        /// Must run on the UI thread. The colour carries the tone: Dim for guidance, Mint for
        /// success and Amber for trouble.
        /// </summary>
        void Say(string s, Color c) { status.Text = s; status.ForeColor = c; }

        // One report, both sections: the hardware script's output, then what Sanity H.U.D. itself reads.
        void Gather() {
            string hw;
            // If the script fails, its error message takes the place of its output, so the report
            // still carries the app's own section.
            try { hw = RunScript() + Environment.NewLine + AppPart(); }
            catch (Exception ex) { hw = "Sanity H.U.D. hardware report\r\n(the hardware script failed: " + ex.Message + ")\r\n" + AppPart(); }
            try {
                BeginInvoke(new Action(() => {   // never touch the textbox from this thread
                    reportText = hw;
                    report.Text = hw;
                    // Scrolls back to the top so the report is read from its start.
                    report.SelectionStart = 0;
                    report.ScrollToCaret();
                    Say("Read it over, add a note if you like, then Save to Desktop and e-mail the file to us.", Dim);
                    RefreshButtons();
                }));
            } catch { /* the form has closed */ }
        }

        // The script writes to a temp file with a GUID in its name and runs hidden. Read the file rather than
        // parsing stdout; stdout is still drained so the script never blocks on a full pipe.
        static string RunScript() {
            // The script is looked for in the executable's folder. A missing file becomes an
            // exception, which Gather turns into a line in the report.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenteTor-Hardware-Report.ps1");
            if (!File.Exists(script)) throw new FileNotFoundException("FenteTor-Hardware-Report.ps1 is missing next to FenteTor.exe");
            // A fresh GUID per run keeps parallel or leftover report files from colliding.
            string outFile = Path.Combine(Path.GetTempPath(), "sysdeck-report-" + Guid.NewGuid().ToString("N") + ".txt");
            // -NoProfile skips the user's PowerShell profile and -ExecutionPolicy Bypass lets the
            // script run whatever the machine's policy is; the arguments after the script path are
            // passed to the script.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -OutFile \"" + outFile + "\" -NoOpen");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;   // drained below: nothing reads it, but it must never stop being read
            // Disposing releases the process handle; it does not stop the script.
            using (Process p = Process.Start(psi)) {
                // Output is drained in the background, so the wait alone caps the run at 90000 ms
                // (90 s), even when the script hangs with its output still open.
                p.BeginOutputReadLine();
                // On timeout the script is killed, and the TimeoutException message reaches the
                // report through Gather.
                if (!p.WaitForExit(90000)) { try { p.Kill(); } catch { } throw new TimeoutException("the hardware script took too long"); }
            }
            // TrimEnd removes trailing whitespace, so the app section follows after one line break
            // and the blank line H adds. The temp file is deleted whether or not the read worked.
            try { return File.ReadAllText(outFile).TrimEnd(); }
            finally { try { File.Delete(outFile); } catch { } }
        }

        static void H(StringBuilder sb, string s) {
            sb.AppendLine();
            sb.AppendLine("==== " + s + " " + new string('=', Math.Max(0, 60 - s.Length)));
        }

        /// <summary>
        /// Holding hub.Sync for the whole section keeps the readings from one moment, as long as
        /// the hub's writer takes the same lock.
        /// </summary>
        string AppPart() {
            var x = new StringBuilder();
            var problems = new List<string>();
            lock (hub.Sync) {   // the hub's owner writes these readings from its own thread
                CpuData cpu = hub.Cpu;
                GpuData gpu = hub.Gpu;
                // Three cases: no check finished yet, no PawnIO service found, or a service found,
                // shown with its running state and version text, e.g. "installed, NOT running
                // (version unknown)".
                string pawnio = !hub.Pawn.CheckedOnce ? "not checked yet"
                                : hub.Pawn.Installed == "" ? "NOT installed"
                                : (hub.Pawn.Running ? "installed, running" : "installed, NOT running") + " (" + hub.Pawn.Installed + ")";

                H(x, "SANITY H.U.D.");
                x.AppendLine("  Version 0.12.0   Running as admin: " + hub.Sys.IsAdmin + "   PawnIO: " + pawnio);
                // Cross-multiplying tests for a 4:1 ratio without division: 1920 x 480 gives
                // 921600 on both sides, and so does 2560 x 640, while 1920 x 1080 gives 921600
                // against 2073600.
                x.AppendLine("  Panel screen: " + deckBounds.Width + " x " + deckBounds.Height + (deckBounds.Width*480==deckBounds.Height*1920 ? "  (4:1, fits)" : "  (made for 1920 x 480: picture is stretched)"));
                if (hub.LhmError != "") x.AppendLine("  Sensor library error: " + hub.LhmError);

                // What is missing, with the reason PawnIO gave: the single most useful CPU/board sensors.
                string why = hub.Pawn.Installed == "" ? " (PawnIO not installed)" : !hub.Pawn.Running ? " (PawnIO not running)" : "";
                // Each -1 sentinel in CpuData becomes one line in the problem list.
                if (cpu.TempC < 0) problems.Add("CPU temperature: blank" + why);
                if (cpu.PowerW < 0) problems.Add("CPU power: blank" + why);
                if (cpu.Vcore < 0) problems.Add("VCORE: blank" + why);
                if (hub.Cool.Fans.Count == 0) problems.Add("Motherboard fans: none found" + why);
                // A fan that says 0 has stalled or has never spun.
                foreach (Reading f in hub.Cool.Fans)
                    if (f.Value < 1) problems.Add("Fan '" + f.Label + "' (" + f.Raw + ") reads 0 RPM");
                if (hub.Cool.Temps.Count == 0) problems.Add("Motherboard temperatures: none found" + why);
                // An unread card is reported with its error text if it has one; a card that was
                // read but has no hotspot value gets its own line.
                if (!gpu.Ok) problems.Add("Graphics panel: no NVIDIA card read" + (gpu.Error != "" ? " (" + gpu.Error + ")" : ""));
                else if (gpu.HotC < 0) problems.Add("GPU hotspot: blank");
                foreach (DiskData d in hub.Disks) {
                    if (d.Temp < 0) problems.Add("Drive " + d.Letter + " temperature: blank");
                    if (d.Wear < 0) problems.Add("Drive " + d.Letter + " wear: blank");
                }
                if (deckBounds.Width * 480 != deckBounds.Height * 1920) problems.Add("Screen is " + deckBounds.Width + " x " + deckBounds.Height + ", not 1920 x 480 (stretched)");
                if (!hub.Sys.IsAdmin) problems.Add("Not running as administrator");

                H(x, "WHAT SANITY H.U.D. COULD NOT READ");
                // An empty list still gets a line, so the section never looks cut off.
                if (problems.Count == 0) x.AppendLine("  Nothing: every panel has its readings.");
                foreach (string p in problems) x.AppendLine("  " + p);

                H(x, "SENSORS SANITY H.U.D. READS (name = value now)");
                // GroupBy keeps the groups in the order each hardware name first appears, and the
                // rows within a group in their original order.
                foreach (IGrouping<string, SensorRow> g in hub.AllSensors.GroupBy(s => s.HwName)) {
                    x.AppendLine("  [" + g.Key + "]");
                    // NaN prints as "-"; other values use up to three decimals, so 45.12345 prints
                    // as 45.123 and 50 prints as 50.
                    foreach (SensorRow s in g)
                        x.AppendLine("    " + s.Type + " | " + s.Name + " = " + (float.IsNaN(s.Value) ? "-" : s.Value.ToString("0.###")));
                }
                x.AppendLine("  [Drives]");
                // Drive values are printed as stored, so a missing temperature or wear shows as
                // -1; only lifetime written uses "-".
                foreach (DiskData d in hub.Disks)
                    x.AppendLine("    " + d.Letter + "  " + d.Model + "   temp " + d.Temp + "   wear " + d.Wear + "%   written " + (d.LifeWrittenGB < 0 ? "-" : d.LifeWrittenGB.ToString("0") + " GB") + "   health " + d.Health);
                x.AppendLine("  [Fans as shown]");
                // Lists each fan's Raw text beside the Label it is shown with, and its value
                // rounded to whole RPM.
                foreach (Reading f in hub.Cool.Fans) x.AppendLine("    " + f.Raw + " = " + f.Label + "   " + f.Value.ToString("0") + " RPM");
            }
            x.AppendLine();
            x.AppendLine("---- end of Sanity H.U.D. section ----");
            return x.ToString();
        }

        /// <summary>
        /// The note is trimmed and added only if something is left, under its own heading.
        /// reportText itself is never changed, so saving twice does not repeat the note.
        /// </summary>
        string FullText() {
            string n = notes.Text.Trim();
            return reportText + (n == "" ? "" : "\r\n\r\n==== NOTE FROM THE USER " + new string('=', 41) + "\r\n" + n + "\r\n");
        }

        string DoSave() {
            try {
                // The name carries only the date, so a second save on the same day overwrites the
                // first.
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                           "SanityHUD-hardware-report-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                File.WriteAllText(file, FullText(), new UTF8Encoding(false));   // no BOM: this file gets read by email clients
                Say("Saved to your Desktop: " + Path.GetFileName(file), Mint);
                return file;
            } catch (Exception ex) {
                Say("Couldn't save: " + ex.Message, Amber);
                return null;
            }
        }

        static void ShowFile(string f) { try { Process.Start("explorer.exe", "/select,\"" + f + "\""); } catch { /* cosmetic */ } }

        void DoEmail() {
            // Emailing always saves first, so the file exists before the user is told to attach
            // it. A failed save stops here, with DoSave's message showing.
            string saved = DoSave();
            if (saved == null) return;
            string subject = "Sanity H.U.D. hardware report (0.12.0)";
            // The note goes into the body as well as the file.
            string body = "Hi,\r\n\r\nMy Sanity H.U.D. hardware report is attached (" + Path.GetFileName(saved) + ", on my Desktop).\r\n\r\n"
                        + (notes.Text.Trim() != "" ? "What looks wrong:\r\n" + notes.Text.Trim() + "\r\n\r\n" : "");
            // Uri.EscapeDataString percent-encodes the subject and body, turning spaces into %20
            // and line breaks into %0D%0A, so both survive as one mailto: link.
            try {
                // mailto: will not take an attachment: it opens the e-mail app and shows us where the file is.
                Process.Start("mailto:" + ReportTo + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
                ShowFile(saved);
                Say("Your e-mail is open, addressed to " + ReportTo + ". Attach " + Path.GetFileName(saved)
                    + " (from your Desktop) and send.", Mint);
            } catch {
                // Any failure to open the link falls back to the same file view, with the address
                // given in the status line instead.
                ShowFile(saved);
                Say("No e-mail app found. E-mail " + Path.GetFileName(saved) + " from your Desktop to " + ReportTo + ".", Amber);
            }
        }
    }
}
