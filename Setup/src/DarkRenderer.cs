/*
 * Gives tool strip menus a dark look: DarkColors feeds Theme colors into the professional
 * renderer's color table, and DarkRenderer draws with that table while recoloring text and arrows
 * and replacing the check mark with a dot.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SesGuclendirici
{
    /// <summary>Menü — koyu tema.</summary>
    sealed class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// The drop-down background, image margin and check backgrounds use the card color so the
        /// margin column blends into the menu body; hover and pressed states use the lighter card
        /// shade.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
        public override Color MenuBorder { get { return Theme.Line; } }
        public override Color MenuItemBorder { get { return Theme.CardHi; } }
        public override Color MenuItemSelected { get { return Theme.CardHi; } }
        public override Color MenuItemSelectedGradientBegin { get { return Theme.CardHi; } }
        public override Color MenuItemSelectedGradientEnd { get { return Theme.CardHi; } }
        public override Color SeparatorDark { get { return Theme.Line; } }
        public override Color SeparatorLight { get { return Theme.Card; } }
        public override Color CheckBackground { get { return Theme.Card; } }
        public override Color CheckSelectedBackground { get { return Theme.CardHi; } }
        public override Color CheckPressedBackground { get { return Theme.CardHi; } }
    }

    sealed class DarkRenderer : ToolStripProfessionalRenderer
    {
        public DarkRenderer() : base(new DarkColors()) { RoundedEdges = true; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are drawn in the secondary text color instead of the main one.
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Sub;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.Sub;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // seçim işareti: renk yuvarlağı
            Graphics g = e.Graphics;
            // The check becomes an 8-pixel accent dot centered in the image rectangle, with its
            // left edge at the center minus 4: an image rectangle at X 4 with width 16 gives a dot
            // from 8 to 16. The base check drawing is not called.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var r = e.ImageRectangle;
            using (var b = new SolidBrush(Theme.Accent))
                g.FillEllipse(b, r.X + r.Width / 2 - 4, r.Y + r.Height / 2 - 4, 8, 8);
        }
    }
}
