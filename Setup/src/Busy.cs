/*
 * Draws an indeterminate progress bar: a rounded track with a gradient segment that a 16 ms timer
 * slides left to right and wraps, repainting on every tick.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SesGuclendirici
{
    /// <summary>Sürekli akan ince ilerleme çubuğu.</summary>
    sealed class Busy : SkinControl
    {
        private float t = 0;
        private readonly Timer tm = new Timer { Interval = 16 };

        public Busy()
        {
            Cursor = Cursors.Default;
            // t rises by 0.012 per tick and wraps at 1.6, so one sweep takes about 133 ticks,
            // roughly 2.1 seconds.
            tm.Tick += delegate { t = (t + 0.012f) % 1.6f; Invalidate(); };
            tm.Start();
        }

        protected override void Dispose(bool d) { if (d) tm.Dispose(); base.Dispose(d); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prep(e);
            var rc = new RectangleF(0, 0, W - 1, H - 1);
            Theme.Fill(g, rc, H / 2f, Theme.Line);
            float seg = rc.Width * 0.35f;
            // At t = 0 the segment, 0.35 of the width, starts at −0.30, so only its last 0.05
            // shows; at t = 1 it starts at 0.70; near t = 1.6 it starts at 1.30 and is clipped
            // away entirely.
            float x = t * rc.Width - rc.Width * 0.30f;
            var r2 = RectangleF.Intersect(rc, new RectangleF(x, 0, seg, H - 1));
            if (r2.Width > 1)
                using (var br = new LinearGradientBrush(new RectangleF(r2.X - 1, 0, r2.Width + 2, H), Theme.Cyan, Theme.Accent2, 0f))
                using (GraphicsPath gp = Theme.Round(r2, H / 2f))
                    g.FillPath(br, gp);
        }
    }
}
