using System;
using System.Diagnostics;
using System.Threading;

namespace TelsaVia
{
    // What music is playing, from the window title of a running music player.
    class NowPlaying
    {
        // Process name, and what the player adds to its title after the track.
        static readonly string[][] Players = {
            new[] { "Spotify", "" }, new[] { "foobar2000", " [foobar2000]" }, new[] { "MusicBee", " - MusicBee" },
            new[] { "AIMP", "" }, new[] { "vlc", " - VLC media player" } };

        public volatile string Text = "";   // "Artist – Track", "" when nothing plays
        volatile bool running;

        public void Start()
        {
            running = true;
            new Thread(() =>
            {
                while (running)
                {
                    try { Text = Find(); } catch { }
                    for (int i = 0; i < 3 && running; i++) Thread.Sleep(1000);
                }
            }) { IsBackground = true, Name = "music", Priority = ThreadPriority.Lowest }.Start();
        }
        public void Stop() { running = false; }

        static string Find()
        {
            foreach (var pl in Players)
                foreach (var p in Process.GetProcessesByName(pl[0]))
                    using (p)
                    {
                        string t = Track(p.MainWindowTitle, pl[1]);
                        if (t != "") return t;
                    }
            return "";
        }

        // A paused or idle player shows just its own name, with no " - " between artist and track.
        internal static string Track(string title, string suffix)
        {
            string t = (title ?? "").Trim();
            if (suffix != "" && t.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - suffix.Length).Trim();
            int dash = t.IndexOf(" - ", StringComparison.Ordinal);
            return dash > 0 ? t.Substring(0, dash) + " – " + t.Substring(dash + 3) : "";
        }
    }
}
