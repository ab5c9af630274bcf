/*
 * A navigation row that paints a rounded highlight when selected or hovered, plus an icon and an
 * ellipsized label; setting Selected repaints the row.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SesGuclendirici
{
    /// <summary>Solda gezinti satırı.</summary>
    sealed class NavItem : SkinControl
    {
        public Theme.G Glyph;
        private bool sel;
        public bool Selected { get { return sel; } set { sel = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prep(e);
            var rc = Inner(1f);
            if (sel) Theme.Fill(g, rc, 10f, Theme.CardHi);
            else if (Hover) Theme.Fill(g, rc, 10f, Theme.Mix(Theme.Side, Theme.CardHi, 0.5f));
            if (sel)
            {
                // A 4 px accent bar at the left edge, inset 10 px at top and bottom, marks the
                // selected row together with the accent icon and bold text.
                var bar = new RectangleF(2, 10, 4, H - 20);
                Theme.Fill(g, bar, 2, Theme.Accent);
            }
            Theme.Glyph(g, Glyph, new RectangleF(18, (H - 18) / 2f, 18, 18), sel ? Theme.Accent : Theme.Sub, 1.8f);

            var f = new Rectangle(46, 0, W - 50, H);
            Theme.DrawText(g, Text, sel ? Theme.Bold : Theme.Body, f, sel ? Theme.Text : Theme.Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
