/*
 * Static GDI+ drawing helpers for a dark dashboard look. They cover text placed by its left edge,
 * centre or right edge, chamfered panels on a gridded background, ring gauges, segmented bars,
 * scrolling sparklines and small stat cards, plus formatters that turn byte rates and sizes into
 * short strings. Colours come from Theme, and Theme.A derives translucent variants throughout.
 * Solid brushes and fonts are cached and reused for the program's life, while pens and gradient
 * brushes are made per call inside using blocks. Background calls Clear, so it has to be drawn
 * before panels and their contents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TelsaVia
{
    static class Draw
    {
        /// <summary>
        /// Shared formats: L, C and R differ only in horizontal alignment, and Clip trims with an
        /// ellipsis instead; all four are typographic and never wrap.
        /// </summary>
        static readonly StringFormat L = Make(StringAlignment.Near), C = Make(StringAlignment.Center), R = Make(StringAlignment.Far), Clip = MakeClip();
        static StringFormat Make(StringAlignment a)
        {
            // Building from GenericTypographic drops GDI+'s default padding, so a measured width
            // matches what is drawn and right-aligned text ends exactly on its anchor.
            var f = new StringFormat(StringFormat.GenericTypographic) { Alignment = a, LineAlignment = StringAlignment.Near };
            // MeasureTrailingSpaces makes trailing blanks count in Width and alignment; NoWrap
            // keeps each string on one line inside the large layout boxes.
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return f;
        }
        static StringFormat MakeClip()
        {
            var f = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.EllipsisCharacter };
            f.FormatFlags |= StringFormatFlags.NoWrap;
            return f;
        }

        /// <summary>
        /// Keyed by the packed ARGB int, so equal colours share one brush even when they come from
        /// different Color values; entries are never removed or disposed.
        /// </summary>
        static readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();
        /// <summary>
        /// Returns the cached brush for a colour, creating it on first use; callers must not
        /// dispose it, since later calls hand out the same object.
        /// </summary>
        public static SolidBrush B(Color c)
        {
            SolidBrush b;
            int k = c.ToArgb();
            if (!brushes.TryGetValue(k, out b)) { b = new SolidBrush(c); brushes[k] = b; }
            return b;
        }

        /// <summary>
        /// The 2000 by 400 box is only a generous layout area anchored at x, y; with NoWrap and
        /// Near alignment, the text starts at x whatever its length.
        /// </summary>
        public static void Text(Graphics g, string s, Font f, Color c, float x, float y)
        {
            g.DrawString(s, f, B(c), new RectangleF(x, y, 2000, 400), L);
        }
        public static void TextC(Graphics g, string s, Font f, Color c, float cx, float y)
        {
            // The box spans 1000 px either side of cx, so Center alignment puts the text's
            // midpoint on cx.
            g.DrawString(s, f, B(c), new RectangleF(cx - 1000, y, 2000, 400), C);
        }
        public static void TextR(Graphics g, string s, Font f, Color c, float rx, float y)
        {
            // The box ends at rx, so Far alignment makes the text's right edge land on rx.
            g.DrawString(s, f, B(c), new RectangleF(rx - 2000, y, 2000, 400), R);
        }
        public static void TextClip(Graphics g, string s, Font f, Color c, float x, float y, float w)
        {
            // Height is 1.4 times the font size so one line fits; text wider than w ends in an
            // ellipsis instead of spilling over. The clip keeps it in the box where GDI+ doesn't
            // trim (Mono's libgdiplus).
            var box = new RectangleF(x, y, w, f.Size * 1.4f);
            // Saving and restoring around IntersectClip scopes the narrower clip to this one
            // string; without Restore, every later draw would stay clipped to this box.
            var state = g.Save();
            g.IntersectClip(box);
            g.DrawString(s, f, B(c), box, Clip);
            g.Restore(state);
        }
        public static float Width(Graphics g, string s, Font f)
        {
            // Uses the same typographic format as Text, so the width matches what Text and TextR
            // actually draw, trailing spaces included.
            return g.MeasureString(s, f, 2000, L).Width;
        }
        /// <summary>
        /// Draws a value followed by a smaller unit, both ending at rx: the unit is placed first,
        /// and the value ends 3 px left of the unit's measured width.
        /// </summary>
        public static void ValueUnitR(Graphics g, string v, string unit, Font fv, Font fu, Color cv, Color cu, float rx, float y)
        {
            float uw = Width(g, unit, fu);
            // Moves the smaller unit down to roughly share the value's baseline; with fv 30 px and
            // fu 16 px it sits (30 − 16) × 0.78 ≈ 10.9 px lower.
            TextR(g, unit, fu, cu, rx, y + (fv.Size - fu.Size) * 0.78f);
            TextR(g, v, fv, cv, rx - uw - 3, y);
        }

        public static GraphicsPath Chamfer(RectangleF r, float c)
        {
            var p = new GraphicsPath();
            // A hexagon with the top-left and bottom-right corners cut off at 45° by c pixels; the
            // other two corners stay square.
            p.AddPolygon(new PointF[] {
                new PointF(r.Left + c, r.Top), new PointF(r.Right, r.Top),
                new PointF(r.Right, r.Bottom - c), new PointF(r.Right - c, r.Bottom),
                new PointF(r.Left, r.Bottom), new PointF(r.Left, r.Top + c) });
            return p;
        }

        public static void Background(Graphics g, float w, float h)
        {
            g.Clear(Theme.Bg);
            using (var gp = new Pen(Theme.Grid, 1))
            {
                // A 32 px grid of 1 px lines, starting at 0 and including the far edges when w or
                // h is a multiple of 32.
                for (float x = 0; x <= w; x += 32) g.DrawLine(gp, x, 0, x, h);
                for (float y = 0; y <= h; y += 32) g.DrawLine(gp, 0, y, w, y);
            }
            using (var dot = new Pen(Theme.A(Theme.Cyan, 26), 1))
            {
                // Every 128 px, which is every fourth grid line, a faint cyan plus sign with 4 px
                // arms marks the crossing.
                for (float x = 0; x <= w; x += 128)
                    for (float y = 0; y <= h; y += 128)
                    {
                        g.DrawLine(dot, x - 4, y, x + 4, y);
                        g.DrawLine(dot, x, y - 4, x, y + 4);
                    }
            }
        }

        public static void Panel(Graphics g, RectangleF r, Color accent, string idx)
        {
            // Uses the same 16 px chamfer as the accent strokes below, so those strokes lie
            // exactly on the cut corners.
            using (var path = Chamfer(r, 16))
            {
                // A 90° gradient runs from PanelA at the top to PanelB at the bottom.
                using (var fill = new LinearGradientBrush(r, Theme.PanelA, Theme.PanelB, 90f))
                    g.FillPath(fill, path);
                using (var border = new Pen(Theme.A(accent, 60), 1)) g.DrawPath(border, path);
            }
            // Thick accent strokes trace the two cut corners, then run 70 px along the top edge
            // and 40 px along the bottom edge.
            using (var corner = new Pen(accent, 2.5f))
            {
                g.DrawLine(corner, r.Left, r.Top + 16, r.Left + 16, r.Top);
                g.DrawLine(corner, r.Left + 16, r.Top, r.Left + 16 + 70, r.Top);
                g.DrawLine(corner, r.Right, r.Bottom - 16, r.Right - 16, r.Bottom);
                g.DrawLine(corner, r.Right - 16, r.Bottom, r.Right - 16 - 40, r.Bottom);
            }
            // Small L-shaped ticks sit just inside the two square corners, top-right and
            // bottom-left.
            using (var tick = new Pen(Theme.A(accent, 150), 1.5f))
            {
                g.DrawLine(tick, r.Right - 10, r.Top + 6, r.Right - 4, r.Top + 6);
                g.DrawLine(tick, r.Right - 4, r.Top + 6, r.Right - 4, r.Top + 12);
                g.DrawLine(tick, r.Left + 4, r.Bottom - 12, r.Left + 4, r.Bottom - 6);
                g.DrawLine(tick, r.Left + 4, r.Bottom - 6, r.Left + 10, r.Bottom - 6);
            }
            // The index label sits in the top-left corner, and a short vertical divider at x + 44
            // separates it from anything drawn after it.
            Text(g, idx, Fonts.Semi(17), accent, r.Left + 20, r.Top + 19);
            using (var idivider = new Pen(Theme.A(accent, 120), 1.5f))
                g.DrawLine(idivider, r.Left + 44, r.Top + 20, r.Left + 44, r.Top + 38);
        }

        // ---------- ring gauge ----------
        public static void Gauge(Graphics g, float cx, float cy, float r, float pct, Color col, float thick = 14f)
        {
            // The 270° dial is split into 45 segments of 6° each; the gap left open is at the
            // bottom, since GDI+ measures angles clockwise from the x axis and 135° is lower-left.
            const float step = 270f / 45f;
            var rect = new RectangleF(cx - r, cy - r, r * 2, r * 2);
            // Lit segment count: pct is clamped to 0–100 and scaled to 45, then Math.Round rounds
            // halves to even, so 50% gives 22.5 and then 22 segments.
            int n = (int)Math.Round(Math.Max(0, Math.Min(100, pct)) / 100f * 45);
            // A wide, faint arc under only the lit span gives it a glow; nothing is drawn when n
            // is 0.
            if (n > 0)
                using (var glow = new Pen(Theme.A(col, 34), thick + 12))
                    g.DrawArc(glow, rect, 135, n * step);
            using (var on = new Pen(col, thick))
            using (var off = new Pen(Theme.Faint, thick))
                for (int i = 0; i < 45; i++)
                    g.DrawArc(i < n ? on : off, rect, 135 + i * step, step - 1.8f);
            // A thin reference arc runs 7 px inside the ring's inner edge, over the same 270°.
            float orr = r - thick / 2 - 7;
            using (var outer = new Pen(Theme.A(col, 70), 1))
                g.DrawArc(outer, cx - orr, cy - orr, orr * 2, orr * 2, 135, 270);
            using (var tk = new Pen(Theme.A(Theme.Dim, 160), 1.5f))
                for (int i = 0; i <= 10; i++)
                {
                    // Eleven ticks, 27° apart, start 4 px outside the ring; ticks 0, 5 and 10
                    // (start, middle, end) are 8 px long and the others 4 px.
                    double a = (135 + 270f * i / 10) * Math.PI / 180;
                    float r1 = r + thick / 2 + 4, r2 = r1 + (i % 5 == 0 ? 8 : 4);
                    g.DrawLine(tk, cx + (float)Math.Cos(a) * r1, cy + (float)Math.Sin(a) * r1,
                                   cx + (float)Math.Cos(a) * r2, cy + (float)Math.Sin(a) * r2);
                }
        }

        // ---------- segmented bars ----------
        public static void Bar(Graphics g, float x, float y, float w, float h, float pct, Color col)
        {
            // Clamps pct to 0–100, so the fill never leaves the track.
            pct = Math.Max(0, Math.Min(100, pct));
            g.FillRectangle(B(Theme.Faint), x, y, w, h);
            float fill = w * pct / 100f;
            // Fills under 1 px are skipped, which also avoids an empty gradient rectangle at 0%.
            if (fill >= 1f)
            {
                // The brush rectangle reaches 1 px past each end of the fill, so the whole fill
                // sits inside one gradient span that runs from faded to full colour.
                using (var fb = new LinearGradientBrush(new RectangleF(x - 1, y, fill + 2, h), Theme.A(col, 70), col, 0f))
                    g.FillRectangle(fb, x, y, fill, h);
                // A bright 2 px cap marks the leading edge of the fill.
                g.FillRectangle(B(Color.FromArgb(235, 255, 255, 255)), x + fill - 2, y, 2, h);
            }
            // Nine thin lines drawn over the fill in translucent background colour split the bar
            // into ten segments.
            for (int i = 1; i < 10; i++)
                g.FillRectangle(B(Theme.A(Theme.Bg, 150)), x + w * i / 10f, y, 1, h);
        }
        public static void VBar(Graphics g, float x, float y, float w, float h, float pct, Color col)
        {
            pct = Math.Max(0, Math.Min(100, pct));
            g.FillRectangle(B(Theme.Faint), x, y, w, h);
            // Fills upward from the bottom: at 25% of h = 80, the fill spans the lowest 20 px.
            float fill = h * pct / 100f;
            if (fill >= 1f)
            {
                // The gradient is full colour at the top of the fill and fades toward the bottom;
                // the rectangle is again padded by 1 px at each end.
                using (var fb = new LinearGradientBrush(new RectangleF(x, y + h - fill - 1, w, fill + 2), col, Theme.A(col, 70), 90f))
                    g.FillRectangle(fb, x, y + h - fill, w, fill);
                g.FillRectangle(B(Color.FromArgb(230, 255, 255, 255)), x, y + h - fill, w, 2);
            }
            // Seven lines split the vertical bar into eighths.
            for (int i = 1; i < 8; i++)
                g.FillRectangle(B(Theme.A(Theme.Bg, 170)), x, y + h * i / 8f, w, 1);
        }

        // ---------- sparkline (charts scroll in from the right) ----------
        public static void SparkFrame(Graphics g, RectangleF r)
        {
            g.FillRectangle(B(Theme.A(Theme.Bg, 120)), r);
            // Three dotted guide lines sit at quarter heights inside the chart frame.
            using (var dot = new Pen(Theme.A(Theme.Dim, 40), 1)) { dot.DashStyle = DashStyle.Dot; for (int i = 1; i < 4; i++) g.DrawLine(dot, r.Left, r.Top + r.Height * i / 4f, r.Right, r.Top + r.Height * i / 4f); }
            using (var brd = new Pen(Theme.A(Theme.Dim, 70), 1)) g.DrawRectangle(brd, r.X, r.Y, r.Width, r.Height);
        }
        public static void Spark(Graphics g, RectangleF r, float[] v, int capacity, float max, Color col, bool fill = true, float width = 1.6f)
        {
            // At least two points are needed to draw a line; max ≤ 0 leaves nothing to scale
            // against.
            if (v.Length < 2 || max <= 0) return;
            // capacity is how many samples fit across the full width, and the newest sample always
            // sits at r.Right; with width 300, capacity 61 and 10 values, spacing is 5 px and the
            // line starts 45 px left of the right edge.
            float spx = r.Width / (capacity - 1), x0 = r.Right - (v.Length - 1) * spx;
            var pts = new PointF[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Each value is scaled by max and clamped to 0–1, then mapped from r.Bottom − 1 up
                // to 3 px short of the full height.
                float val = Math.Max(0, Math.Min(1, v[i] / max));
                pts[i] = new PointF(x0 + i * spx, r.Bottom - 1 - val * (r.Height - 3));
            }
            if (fill)
            {
                // The fill polygon is the line plus two corners dropped to the bottom edge beneath
                // the last and first points.
                var poly = new PointF[pts.Length + 2];
                Array.Copy(pts, poly, pts.Length);
                poly[pts.Length] = new PointF(pts[pts.Length - 1].X, r.Bottom);
                poly[pts.Length + 1] = new PointF(pts[0].X, r.Bottom);
                using (var fb = new LinearGradientBrush(r, Theme.A(col, 95), Theme.A(col, 5), 90f))
                    g.FillPolygon(fb, poly);
            }
            using (var line = new Pen(col, width) { LineJoin = LineJoin.Round })
                g.DrawLines(line, pts);
            // A 6 px dot marks the newest value.
            var last = pts[pts.Length - 1];
            g.FillEllipse(B(col), last.X - 3, last.Y - 3, 6, 6);
        }

        // ---------- mini stat card ----------
        public static void Chip(Graphics g, float x, float y, float w, string label, string value, Color col)
        {
            // A fixed 48 px tall card with a tinted fill, a 3 px accent stripe on the left, a
            // label and a larger value.
            using (var brd = new Pen(Theme.A(col, 90), 1)) g.DrawRectangle(brd, x, y, w, 48);
            g.FillRectangle(B(Theme.A(col, 18)), x, y, w, 48);
            g.FillRectangle(B(col), x, y, 3, 48);
            Text(g, label, Fonts.Reg(16f), Theme.Dim, x + 9, y + 3);
            // The value is clipped to the card's width less its padding, so a long value ends in
            // an ellipsis.
            TextClip(g, value, Fonts.Semi(21f), Theme.Text, x + 9, y + 21, w - 12);
        }

        /// <summary>
        /// Decimal units with fewer decimals as numbers grow: 2500 gives "2.5|KB/s" and 1.5e8 gives
        /// "150|MB/s"; the pipe separates the number from the unit.
        /// </summary>
        public static string Rate(double bps)
        {
            if (bps >= 1e9) return (bps / 1e9).ToString("0.00") + "|GB/s";
            if (bps >= 1e6) return (bps / 1e6).ToString(bps >= 1e8 ? "0" : "0.0") + "|MB/s";
            if (bps >= 1e3) return (bps / 1e3).ToString(bps >= 1e5 ? "0" : "0.0") + "|KB/s";
            return bps.ToString("0") + "|B/s";
        }
        public static string RateText(double bps)
        {
            // same formatting, but without the unit stacking trick (used inside strings)
            return Rate(bps).Replace("|", " ");
        }
        /// <summary>
        /// Also decimal units, with decimals only for TB and for GB below 100: 4.2e9 gives "4.2 GB"
        /// and 1.5e11 gives "150 GB".
        /// </summary>
        public static string Size(double bytes)
        {
            if (bytes >= 1e12) return (bytes / 1e12).ToString("0.00") + " TB";
            if (bytes >= 1e9) return (bytes / 1e9).ToString(bytes >= 1e11 ? "0" : "0.0") + " GB";
            if (bytes >= 1e6) return (bytes / 1e6).ToString("0") + " MB";
            if (bytes >= 1e3) return (bytes / 1e3).ToString("0") + " KB";
            return bytes.ToString("0") + " B";
        }
    }
    // The palette ReportForm uses, plus the accents and panel shades of the panel window.
    static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(10, 14, 22), Text = Color.FromArgb(218, 238, 250), Dim = Color.FromArgb(142, 168, 188);
        public static readonly Color Cyan = Color.FromArgb(0, 222, 255), Amber = Color.FromArgb(255, 178, 36), Mint = Color.FromArgb(80, 255, 180);
        public static readonly Color Red = Color.FromArgb(255, 72, 88), Violet = Color.FromArgb(170, 120, 255), Pink = Color.FromArgb(255, 110, 200);
        public static readonly Color Grid = Color.FromArgb(16, 24, 36), Faint = Color.FromArgb(30, 42, 58);
        public static readonly Color PanelA = Color.FromArgb(18, 26, 40), PanelB = Color.FromArgb(11, 16, 26);
        /// <summary>
        /// Keeps c's RGB and replaces its alpha, clamped to 0–255, so out-of-range values don't
        /// throw.
        /// </summary>
        public static Color A(Color c, int alpha) { return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c); }
    }

    // One Font per face and size, kept for the life of the program.
    static class Fonts
    {
        /// <summary>
        /// Shared across threads, so Get takes a lock on it.
        /// </summary>
        static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
        public static Font Semi(float size) { return Get("Segoe UI Semibold", size); }
        public static Font Reg(float size) { return Get("Segoe UI", size); }
        static Font Get(string face, float size)
        {
            // The key joins face and size, such as "Segoe UI16", so each distinct size gets its
            // own Font.
            string k = face + size;
            Font f;
            // Fonts are sized in pixels, so Font.Size is a pixel height; TextClip and ValueUnitR
            // use it directly in layout.
            lock (cache) if (!cache.TryGetValue(k, out f)) { f = new Font(face, size, GraphicsUnit.Pixel); cache[k] = f; }
            return f;
        }
    }
}
