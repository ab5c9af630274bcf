/*
 * A clickable language tile that paints its card and an ellipsized label, plus an accent outline
 * and check mark when Selected; setting Selected repaints the tile.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SesGuclendirici
{
    /// <summary>Dil seçim döşemesi.</summary>
    sealed class LangTile : SkinControl
    {
        public string Code;
        private bool sel;
        public bool Selected { get { return sel; } set { sel = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Prep(e);
            var rc = Inner(0.5f);
            // A selected tile blends 22% accent into the card color, and this takes priority over
            // the hover shade.
            Color c = sel ? Theme.Mix(Theme.Card, Theme.Accent, 0.22f) : (Hover ? Theme.CardHi : Theme.Card);
            Theme.Fill(g, rc, 9f, c);
            if (sel) Theme.Stroke(g, rc, 9f, Theme.Accent, 1.5f);
            Theme.DrawText(g, Text, sel ? Theme.Bold : Theme.Body, new Rectangle(14, 0, W - 48, H),
                       sel ? Theme.Text : Theme.Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (sel)
                Theme.Glyph(g, Theme.G.Check, new RectangleF(W - 28, H / 2f - 7, 14, 14), Theme.Accent, 2f);
        }
    }
}
