/*
 * Plots a room measurement against a ten-band correction on a log-frequency, ±12 dB grid. Painting
 * runs in layers: grid and axis labels, then one rounded bar per nonzero correction band, then a
 * smoothed curve through the bands marked reliable, and finally a legend. Callers set Result,
 * CorrectionOn and Correction; nothing in this class repaints when they change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SesGuclendirici
{
    /// <summary>Oda ölçüm sonucu × uygulanan düzeltme.</summary>
    sealed class EqChart : SkinControl
    {
        public MeasureResult Result;
        public bool CorrectionOn;
        /// <summary>
        /// Indexed in step with AppConstants.RoomHz; the paint loop reads exactly ten entries.
        /// </summary>
        public double[] Correction = new double[10];

        public EqChart()
        {
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Log frequency axis: 100 Hz sits at the left edge and 16 kHz at the right, since
        /// 16000/100 = 160. For example, 1000 Hz lands at log 10 / log 160 ≈ 0.45 of the width.
        /// </summary>
        float FX(double hz, RectangleF r)
        { return r.X + (float)(Math.Log(hz / 100) / Math.Log(16000.0 / 100)) * r.Width; }

        /// <summary>
        /// Maps +12 dB to the top of r, 0 dB to its middle and −12 dB to its bottom, so +6 dB sits
        /// a quarter of the height down. Values beyond ±12 fall outside r.
        /// </summary>
        float FY(double db, RectangleF r)
        { return r.Y + r.Height / 2 - (float)(db / 12) * (r.Height / 2); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prep(e);
            // Leaves 40 px on the left for the dB labels, 12 px on the right and 26 px below for
            // the frequency labels.
            var r = new RectangleF(40, 8, W - 52, H - 34);
            using (var zero = new Pen(Theme.Line))
            using (var grid = new Pen(Theme.Line, 1) { DashStyle = DashStyle.Dot })
            {
                foreach (int db in new[] { -12, -6, 0, 6, 12 })
                {
                    float y = FY(db, r);
                    g.DrawLine(db == 0 ? zero : grid, r.X, y, r.Right, y);
                    Theme.DrawText(g, (db > 0 ? "+" : "") + db, Theme.Small, new Rectangle(0, (int)y - 8, 34, 16), Theme.Sub, TextFormatFlags.Right);
                }
                foreach (double hz in new[] { 100.0, 250, 500, 1000, 2000, 4000, 8000, 16000 })
                {
                    float x = FX(hz, r);
                    g.DrawLine(grid, x, r.Y, x, r.Bottom);
                    Theme.DrawText(g, hz >= 1000 ? (hz / 1000) + "k" : hz.ToString(), Theme.Small, new Rectangle((int)x - 20, (int)r.Bottom + 6, 40, 16), Theme.Sub, TextFormatFlags.HorizontalCenter);
                }
            }

            // düzeltme çubukları
            for (int i = 0; i < 10; i++)
            {
                double db = Correction[i];
                // Bands under 0.05 dB are skipped so that flat bands draw no sliver of a bar.
                if (Math.Abs(db) < 0.05) continue;
                float cx = FX(AppConstants.RoomHz[i], r);
                float y0 = FY(0, r), y1 = FY(db, r);
                // The bar runs from the zero line to the gain, so boosts grow upward and cuts grow
                // downward, 14 px wide and centered on the band frequency.
                var bar = new RectangleF(cx - 7, Math.Min(y0, y1), 14, Math.Abs(y1 - y0));
                // Alpha is 200 when the correction is on and 70 when it is off, so a disabled
                // correction stays visible but faded.
                using (var b = new SolidBrush(Color.FromArgb(CorrectionOn ? 200 : 70, Theme.Accent2)))
                using (var path = Theme.Round(bar, 3))
                    g.FillPath(b, path);
            }

            // ölçüm eğrisi
            if (Result != null)
            {
                var pts = new System.Collections.Generic.List<PointF>();
                for (int i = 0; i < Result.BandHz.Length; i++)
                    if (Result.Reliable[i])
                        pts.Add(new PointF(FX(Result.BandHz[i], r), FY(Math.Max(-12, Math.Min(12, Result.ResponseDb[i])), r)));
                // DrawCurve needs at least two points; a single reliable point still gets its dot
                // below.
                if (pts.Count > 1)
                    using (var p = new Pen(Theme.Warn, 2.5f) { LineJoin = LineJoin.Round })
                        g.DrawCurve(p, pts.ToArray(), 0.4f);
                foreach (var pt in pts)
                    using (var b = new SolidBrush(Theme.Warn))
                        g.FillEllipse(b, pt.X - 3, pt.Y - 3, 6, 6);
            }
            // gösterge
            int lx = (int)r.X + 6;
            if (Result != null)
            {
                using (var b = new SolidBrush(Theme.Warn)) g.FillEllipse(b, lx, (int)r.Y + 6, 8, 8);
                Theme.DrawText(g, Localizer.T("chart.resp"), Theme.Small, new Rectangle(lx + 12, (int)r.Y + 1, 230, 18), Theme.Sub, TextFormatFlags.Default);
                // The correction legend is moved right past the measured width of the response
                // label plus spacing, and only when that label was drawn.
                lx += 12 + Theme.Measure(Localizer.T("chart.resp"), Theme.Small).Width + 22;
            }
            using (var b = new SolidBrush(Theme.Accent2)) g.FillRectangle(b, lx, (int)r.Y + 6, 8, 8);
            Theme.DrawText(g, Localizer.T("chart.corr"), Theme.Small, new Rectangle(lx + 12, (int)r.Y + 1, 230, 18), Theme.Sub, TextFormatFlags.Default);
        }
    }
}
