/*
 * Shows a borderless, click-through popup centred near the bottom of the primary screen's working
 * area, with an icon, a title, a subtitle and, when a level is given, a four-segment bar. One
 * shared instance is reused, and Prefs.Osd can turn the popup off. Each call resets the fade
 * timer: after a hold of about 55 ticks the window fades out and hides itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SesGuclendirici {
    /// <summary>Köşede beliren cam pencere — işletim sisteminin kendi balonunun yerini alıyor.</summary>
    internal class Osd : Form {
        static Osd inst;

        public static void Show(Theme.G glyph, string title, string sub, int level) {
            if (!Prefs.Osd) return;
            // The instance is rebuilt if it was never made or has been disposed; otherwise the
            // same window is updated in place.
            if (inst == null || inst.IsDisposed) inst = new Osd();
            inst.glyph = glyph; inst.title = title; inst.sub = sub; inst.level = level;
            inst.Popup();
        }

        /// <summary>
        /// -1 means no level, which hides the bar and widens the subtitle.
        /// </summary>
        int level = -1;
        Theme.G glyph;
        string title, sub;
        readonly Timer timer = new Timer { Interval = 30 };
        int ticks;

        Osd() {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Card; Size = new Size(Theme.S(340), Theme.S(76));
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            // The rounded region is built once, from the size set just above, so changing Size
            // later would not reshape the clipping.
            using (var path = Theme.Round(new RectangleF(0, 0, Width, Height), 16 * Theme.F)) Region = new Region(path);
            timer.Tick += (s, e) => {
                ticks++;
                // At 30 ms per tick, fading starts near 1.7 s; from .97 it loses .10 per tick and
                // reaches 0 after about ten more ticks, then stops and hides.
                if (ticks > 55) { Opacity = Math.Max(0, Opacity - .10); if (Opacity <= .01) { timer.Stop(); Hide(); } }
            };
        }

        protected override bool ShowWithoutActivation => true;       // odağı çalmadan beliriyor
        protected override CreateParams CreateParams {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020 | 0x00000008; return cp; } // no activate + tool window + transparent + topmost
        }

        void Popup() {
            var wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Bottom - Height - Theme.S(48));
            // Resetting ticks restarts the hold, so repeated calls keep the popup visible.
            ticks = 0; Opacity = .97;
            // With no arguments this resolves to Form.Show, not the static four-argument Show.
            if (!Visible) Show();
            Invalidate();
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.Card);
            Theme.Scale(g);
            // Drawing uses the unscaled 340×76 base that the constructor passes through Theme.S.
            int W = 340, H = 76;
            Theme.Stroke(g, new RectangleF(.5f, .5f, W - 2, H - 2), 16f, Theme.Line, 1f);
            // A speaker glyph with no level shows the app logo instead of a glyph tile.
            if (glyph == Theme.G.Speaker && level < 0) Theme.Logo(g, new RectangleF(16, 16, 44, 44), true);
            else {
                Theme.Fill(g, new RectangleF(16, 16, 44, 44), 12, Theme.Mix(Theme.Card, Theme.Accent, .22f));
                Theme.Glyph(g, glyph, new RectangleF(26, 26, 24, 24), Theme.Cyan, 2.2f);
            }
            Theme.DrawText(g, title, Theme.H2, new Rectangle(74, 14, W - 90, 26), Theme.Text, TextFormatFlags.EndEllipsis);
            if (level >= 0) {
                // Segments up to level are lit, so level 2 lights three of the four. Their colours
                // blend from Cyan to Accent2 at i/3, which gives 0, .33, .67 and 1.
                for (int i = 0; i < 4; i++) Theme.Fill(g, new RectangleF(76 + i * 30, 48, 26, 7), 3.5f, i <= level ? Theme.Mix(Theme.Cyan, Theme.Accent2, i / 3f) : Theme.Line);
                Theme.DrawText(g, sub, Theme.Small, new Rectangle(202, 40, W - 210, 22), Theme.Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            } else {
                Theme.DrawText(g, sub, Theme.Small, new Rectangle(74, 42, W - 90, 20), Theme.Sub, TextFormatFlags.EndEllipsis);
            }
        }
    }
}
