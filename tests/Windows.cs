/*
 * Exercises the window logic: choosing the panel screen from a setting, working out brightness
 * from the clock and idle time, and driving the report form end to end on its own UI thread.
 * ShowReport is the shared harness. The report test uses it twice, once saving to the desktop and
 * once with a hanging powershell.exe placed first on PATH.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TelsaVia
{
    public class Windows
    {
        static readonly string[] Names = { @"\\.\DISPLAY1", @"\\.\DISPLAY2", @"\\.\DISPLAY4" };
        /// <summary>
        /// Index 1 is the only wide, short screen; index 2 sits left of the primary at negative x.
        /// </summary>
        static readonly Rectangle[] Bounds = { new Rectangle(0, 0, 2560, 1440), new Rectangle(2560, 0, 1920, 480), new Rectangle(-1920, 0, 1920, 1080) };

        [Fact]
        public void PanelScreenIsTheWideOneANumberOrADeviceName()
        {
            // 'auto' picks index 1, the wide panel; a number counts screens from 1, so '3' is
            // index 2; a device name matches without regard to case.
            Assert.Equal(1, Deck.PickScreen("auto", Names, Bounds));
            Assert.Equal(2, Deck.PickScreen("3", Names, Bounds));
            Assert.Equal(2, Deck.PickScreen(@"\\.\display4", Names, Bounds));
            Assert.Equal(1, Deck.PickScreen("9", Names, Bounds));             // no such screen: auto
            // With a single screen, auto has only index 0 to pick.
            Assert.Equal(0, Deck.PickScreen("auto", Names.Take(1).ToArray(), Bounds.Take(1).ToArray()));
        }

        [Fact]
        public void DimmingAcrossMidnightAndWhenIdle()
        {
            // The night window crosses midnight, so both 23:30 and 03:00 fall inside it.
            var c = new Settings { DimStart = "22:00", DimEnd = "07:00", DimNight = 40, DimIdle = 15, DimIdleMin = 10 };
            var day = new DateTime(2026, 12, 14);
            Assert.Equal(40, Deck.Brightness(c, day.AddHours(23.5), 0));
            Assert.Equal(40, Deck.Brightness(c, day.AddHours(3), 0));
            // 07:00 is the end of the window and already counts as day.
            Assert.Equal(100, Deck.Brightness(c, day.AddHours(7), 0));
            // Idle 9.9 is under DimIdleMin of 10, so brightness stays full.
            Assert.Equal(100, Deck.Brightness(c, day.AddHours(12), 9.9));
            // Idle reaching 10 at night gives 15, the idle level, not the night level of 40.
            Assert.Equal(15, Deck.Brightness(c, day.AddHours(23), 10));
            c.DimIdle = 0;   // never
            Assert.Equal(100, Deck.Brightness(c, day.AddHours(12), 600));
        }

        // Opens Check my PC and hands it to done once its report is in (or after two minutes);
        // returns the report text.
        static string ShowReport(Action<Form> done)
        {
            string text = null;
            // The form runs on its own thread with its own message loop, so the test can block on
            // Join while it works.
            var t = new Thread(() =>
            {
                var form = new ReportForm(new SensorHub(new Settings()), new Rectangle(0, 0, 1920, 480), SystemIcons.Application);
                var report = form.Controls.OfType<TextBox>().First(x => x.ReadOnly);
                // The timer ticks on the form's thread, so it may read controls; it polls every
                // 200 ms and starts only once the form is shown.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                var until = DateTime.Now.AddSeconds(120);
                timer.Tick += (a, b) =>
                {
                    // Keep waiting while Save is disabled, taken as the report still being built,
                    // until the two-minute limit.
                    if (!form.Controls.OfType<Button>().First(x => x.Text == "Save to Desktop").Enabled && DateTime.Now < until) return;
                    timer.Stop();
                    text = report.Text;
                    done(form);
                    // Closing the form ends Application.Run and lets the thread finish.
                    form.Close();
                };
                form.Shown += (a, b) => timer.Start();
                Application.Run(form);
            });
            // Windows Forms expects a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // 150 s leaves room past the 120 s limit; text is read only after Join returns.
            Assert.True(t.Join(TimeSpan.FromSeconds(150)));
            return text;
        }

        [Fact]
        public void CheckMyPcShowsBothPartsAndSavesToTheDesktop()
        {
            string saved = null;
            bool emailShown = false;
            string text = ShowReport(form =>
            {
                var buttons = form.Controls.OfType<Button>().ToList();
                emailShown = buttons.First(x => x.Text == "Email it to us").Visible;
                // The editable box is the user's note, which the saved file is expected to carry
                // after the report.
                form.Controls.OfType<TextBox>().First(x => !x.ReadOnly).Text = "fans read zero";
                buttons.First(x => x.Text == "Save to Desktop").PerformClick();
                // The expected file name carries today's date as year-month-day.
                saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "SanityHUD-hardware-report-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            });
            Assert.StartsWith("Sanity H.U.D. hardware report", text);
            Assert.Contains("==== CPU", text);
            Assert.Contains("end of hardware script section", text);
            Assert.Contains("==== WHAT SANITY H.U.D. COULD NOT READ", text);
            Assert.Contains("---- end of Sanity H.U.D. section ----", text);
            Assert.True(emailShown);
            string file = File.ReadAllText(saved);
            // The saved file must begin with exactly the report shown on screen.
            Assert.StartsWith(text, file);
            Assert.Contains("NOTE FROM THE USER", file);
            Assert.Contains("fans read zero", file);

            // A script that hangs with its output open is stopped after 90 s, and the report
            // still comes, with the sensor part.
            string dir = Path.Combine(Path.GetTempPath(), "fentetor-hang");
            Directory.CreateDirectory(dir);
            // The script sleeps far past the 90 s limit; chmod and the ':' separator mean this
            // part needs a Unix-like host.
            File.WriteAllText(Path.Combine(dir, "powershell.exe"), "#!/bin/sh\nexec sleep 600\n");
            System.Diagnostics.Process.Start("chmod", "+x " + dir + "/powershell.exe").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try { text = ShowReport(form => { }); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Contains("the hardware script took too long", text);
            Assert.Contains("---- end of Sanity H.U.D. section ----", text);
        }
    }
}
