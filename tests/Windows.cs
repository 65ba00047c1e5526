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
        static readonly Rectangle[] Bounds = { new Rectangle(0, 0, 2560, 1440), new Rectangle(2560, 0, 1920, 480), new Rectangle(-1920, 0, 1920, 1080) };

        [Fact]
        public void PanelScreenIsTheWideOneANumberOrADeviceName()
        {
            Assert.Equal(1, Deck.PickScreen("auto", Names, Bounds));
            Assert.Equal(2, Deck.PickScreen("3", Names, Bounds));
            Assert.Equal(2, Deck.PickScreen(@"\\.\display4", Names, Bounds));
            Assert.Equal(1, Deck.PickScreen("9", Names, Bounds));             // no such screen: auto
            Assert.Equal(0, Deck.PickScreen("auto", Names.Take(1).ToArray(), Bounds.Take(1).ToArray()));
        }

        [Fact]
        public void DimmingAcrossMidnightAndWhenIdle()
        {
            var c = new Settings { DimStart = "22:00", DimEnd = "07:00", DimNight = 40, DimIdle = 15, DimIdleMin = 10 };
            var day = new DateTime(2026, 12, 14);
            Assert.Equal(40, Deck.Brightness(c, day.AddHours(23.5), 0));
            Assert.Equal(40, Deck.Brightness(c, day.AddHours(3), 0));
            Assert.Equal(100, Deck.Brightness(c, day.AddHours(7), 0));
            Assert.Equal(100, Deck.Brightness(c, day.AddHours(12), 9.9));
            Assert.Equal(15, Deck.Brightness(c, day.AddHours(23), 10));
            c.DimIdle = 0;   // never
            Assert.Equal(100, Deck.Brightness(c, day.AddHours(12), 600));
        }

        [Fact]
        public void CheckMyPcShowsBothPartsAndSavesToTheDesktop()
        {
            var hub = new SensorHub(new Settings());
            string text = null, saved = null;
            bool emailShown = false;
            var t = new Thread(() =>
            {
                var form = new ReportForm(hub, new Rectangle(0, 0, 1920, 480), SystemIcons.Application);
                var report = form.Controls.OfType<TextBox>().First(x => x.ReadOnly);
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                var until = DateTime.Now.AddSeconds(120);
                timer.Tick += (a, b) =>
                {
                    var buttons = form.Controls.OfType<Button>().ToList();
                    var save = buttons.First(x => x.Text == "Save to Desktop");
                    if (!save.Enabled && DateTime.Now < until) return;
                    timer.Stop();
                    text = report.Text;
                    emailShown = buttons.First(x => x.Text == "Email it to us").Visible;
                    form.Controls.OfType<TextBox>().First(x => !x.ReadOnly).Text = "fans read zero";
                    save.PerformClick();
                    saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "SanityHUD-hardware-report-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                    form.Close();
                };
                form.Shown += (a, b) => timer.Start();
                Application.Run(form);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(TimeSpan.FromSeconds(150)));
            Assert.StartsWith("Sanity H.U.D. hardware report", text);
            Assert.Contains("==== CPU", text);
            Assert.Contains("end of hardware script section", text);
            Assert.Contains("==== WHAT SANITY H.U.D. COULD NOT READ", text);
            Assert.Contains("---- end of Sanity H.U.D. section ----", text);
            Assert.True(emailShown);
            string file = File.ReadAllText(saved);
            Assert.StartsWith(text, file);
            Assert.Contains("NOTE FROM THE USER", file);
            Assert.Contains("fans read zero", file);
        }
    }
}
