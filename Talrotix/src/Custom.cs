/*
 * Custom-drawn WinForms controls that share one look by painting entirely through Theme helpers
 * and the base-class Prep, Inner and LR members instead of native control rendering. State that
 * affects appearance lives in fields behind property setters that call Invalidate, so assigning a
 * property from code repaints the control. The Changed, ValueChanged and ComboChanged events are
 * raised only from mouse or keyboard handling, never from those setters. Host code therefore sets
 * values silently and listens to the events for user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using L = SesGuclendirici.Localizer;

namespace SesGuclendirici {
    // ---- Cam panel ----

    internal class Card : Panel {
        public string Title;
        /// <summary>
        /// Width and Height are divided by Theme.F, so all drawing coordinates in this panel are in
        /// those unscaled units rather than device pixels.
        /// </summary>
        int W { get { return (int)Math.Round(Width / Theme.F); } }
        int H { get { return (int)Math.Round(Height / Theme.F); } }

        public Card() {
            // UserPaint with OptimizedDoubleBuffer lets the background painted below show without
            // flicker, and ResizeRedraw repaints the rounded shape whenever the size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            var g = e.Graphics;
            // The parent's colour is cleared in first so the area outside the 14-unit rounded
            // corners blends into whatever the card sits on.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.Scale(g);
            // One unit is taken off each size so the rounded fill stays inside the control and its
            // right and bottom edges are not clipped.
            Theme.Fill(g, new RectangleF(0, 0, W - 1, H - 1), 14, Theme.Card);
            // The title is drawn during background painting, so child controls placed over the top
            // strip cover it rather than the reverse.
            if (!string.IsNullOrEmpty(Title))
                Theme.DrawText(g, Title, Theme.H2, new Rectangle(18, 12, W - 36, 24), Theme.Text, TextFormatFlags.Default);
        }
    }

    // ---- Etiket ----

    internal class Label2 : SkinControl {
        public Color Color = Theme.Text;
        public TextFormatFlags Flags = TextFormatFlags.WordBreak;
        public Label2(string text, Font f, Color c) {
            Text = text; Font = f; Color = c;
            Cursor = Cursors.Default;
        }
        /// <summary>
        /// Text is painted by hand, so a text change would not appear until the next repaint
        /// without this Invalidate.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            Theme.DrawText(g, Text, Font, LR, Color, Flags);
        }
    }

    // ---- Düz buton ----

    internal class FlatButton : SkinControl {
        /// <summary>
        /// When both flags are set, Primary wins for the fill and the text colour, because it is
        /// tested first in each choice below.
        /// </summary>
        public bool Primary, Danger;
        public FlatButton(string text, bool primary) { Text = text; Primary = primary; Font = Theme.Bold; }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            var r = Inner(0.5f);
            // The colour is built in stages: a base choice, a possible override on a CardHi
            // parent, then hover lightening, pressed darkening and disabled fading, each applied
            // to the previous result.
            Color c = Primary ? Theme.Accent : (Danger ? Color.FromArgb(70, 30, 34) : Theme.CardHi);
            // Kart üstündeyse ikincil buton bitişik düzleme kaynaşmasın
            if (Parent != null && Parent.BackColor == Theme.CardHi && !Primary) c = Theme.Line;
            // A primary button is lightened 15% toward white on hover and a secondary one only 8%.
            if (Hover && Enabled) c = Theme.Mix(c, Color.White, Primary ? 0.15f : 0.08f);
            if (Down && Enabled) c = Theme.Mix(c, Color.Black, 0.15f);
            // Disabled is applied last, blending 60% toward the card colour, so hover and press
            // tints are already skipped by their Enabled checks.
            if (!Enabled) c = Theme.Mix(c, Theme.Card, 0.6f);
            Theme.Fill(g, r, 9, c);
            Color fg = Primary ? Color.White : (Danger ? Theme.Bad : Theme.Text);
            if (!Enabled) fg = Theme.Sub;
            Theme.DrawText(g, Text, Font, LR, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    // ---- Güç düğmesi ----

    internal class PowerButton : SkinControl {
        bool on;
        public bool On {
            get { return on; }
            // Setting On repaints immediately; it raises no event, so toggling behaviour is left
            // to the host's own click handling.
            set { on = value; Invalidate(); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            // The circle's diameter is taken from the smaller side minus 2, so on a non-square
            // control it sits at the top-left rather than being centred.
            float d = Math.Min(W, H) - 2;
            RectangleF r = new RectangleF(1, 1, d, d);
            if (on) {
                // Six translucent ellipses are inset 6 down to 1 with alpha 10 up to 30; they
                // overlap, so opacity stacks toward the centre and thins toward the edge, forming
                // a glow around the disc drawn at inset 7.
                for (int i = 6; i >= 1; i--) {
                    using (var b = new SolidBrush(Color.FromArgb(10 + (6 - i) * 4, Theme.Accent)))
                        g.FillEllipse(b, r.X + i, r.Y + i, d - i * 2, d - i * 2);
                }
                using (var b = new LinearGradientBrush(r, Theme.Mix(Theme.Accent, Color.White, 0.15f), Theme.Mix(Theme.Accent, Theme.Accent2, 0.35f), 45))
                    g.FillEllipse(b, r.X + 7, r.Y + 7, d - 14, d - 14);
            } else {
                using (var b = new SolidBrush(Hover ? Theme.Line : Theme.CardHi))
                    g.FillEllipse(b, r.X + 7, r.Y + 7, d - 14, d - 14);
                using (var p = new Pen(Theme.Line, 2))
                    g.DrawEllipse(p, r.X + 7, r.Y + 7, d - 14, d - 14);
            }
            // The power glyph is 36% of the diameter and centred on the circle; for d = 60 it is
            // 21.6 units square, offset 19.2 from the circle's corner.
            float gs = d * 0.36f;
            Theme.Glyph(g, Theme.G.Power, new RectangleF(r.X + (d - gs) / 2, r.Y + (d - gs) / 2, gs, gs),
                on ? Color.White : Theme.Sub, 3);
        }
    }

    // ---- Mod kutucuğu ----

    internal class Tile : SkinControl {
        public string Title, Sub;
        public Theme.G Glyph;
        bool sel;
        /// <summary>
        /// Selection only changes appearance here; there is no click handler, so the host must set
        /// Selected itself.
        /// </summary>
        public bool Selected { get { return sel; } set { sel = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            var r = Inner(1f);
            Color bg = sel ? Theme.Mix(Theme.Card, Theme.Accent, 0.14f) : (Hover ? Theme.CardHi : Theme.Card);
            Theme.Fill(g, r, 12, bg);
            if (sel) Theme.Stroke(g, r, 12, Theme.Accent, 2);
            else Theme.Stroke(g, r, 12, Theme.Line, 1);
            // The layout uses fixed offsets: glyph at 14,14, a check mark near the top-right when
            // selected, title at 46 and the word-wrapped subtitle filling from 66 to 4 units above
            // the bottom.
            Theme.Glyph(g, Glyph, new RectangleF(14, 14, 26, 26), sel ? Theme.Accent : Theme.Sub, 2.2f);
            if (sel) Theme.Glyph(g, Theme.G.Check, new RectangleF(W - 30, 12, 16, 16), Theme.Accent, 2.4f);
            Theme.DrawText(g, Title, Theme.Bold, new Rectangle(14, 46, W - 22, 20), Theme.Text, TextFormatFlags.Default);
            Theme.DrawText(g, Sub, Theme.Small, new Rectangle(14, 66, W - 22, H - 70), Theme.Sub, TextFormatFlags.WordBreak);
        }
    }

    // ---- Bölümlü seçici ----

    internal class Segmented : SkinControl {
        public string[] Items = new string[0];
        public Theme.G[] Glyphs;
        int sel;
        public int Selected { get { return sel; } set { sel = value; Invalidate(); } }
        public event EventHandler Changed;
        int hoverIdx = -1;
        protected override void OnMouseMove(MouseEventArgs e) {
            // The hovered segment comes from proportional division of the mouse x; with Width 300
            // and 3 items, x = 150 gives 450 / 300 = 1. With no items the index is -1, so nothing
            // is highlighted.
            int i = Items.Length == 0 ? -1 : (e.X * Items.Length) / Math.Max(1, Width);
            if (i != hoverIdx) { hoverIdx = i; Invalidate(); }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Clearing the hover index does not invalidate, so the highlight stays until the next
        /// repaint happens for another reason.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hoverIdx = -1; base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e) {
            int i = e.X * Items.Length / Math.Max(1, Width);
            // The index is clamped into 0 to Length - 1 so a click on the last pixel cannot go
            // past the last item; Changed fires only when the index actually differs from the
            // current one.
            i = Math.Max(0, Math.Min(Items.Length - 1, i));
            if (i != sel) { sel = i; Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty); }
            base.OnMouseClick(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            var r = Inner(0.5f);
            // The track colour depends on the parent: on a Card parent it uses Bg, otherwise Card,
            // so it contrasts with what surrounds it.
            Theme.Fill(g, r, r.Height / 2, Parent != null && Parent.BackColor == Theme.Card ? Theme.Bg : Theme.Card);
            // Each segment is inset 3 units on every side; Math.Max avoids dividing by zero when
            // Items is empty, and then the loop draws nothing.
            float segw = r.Width / Math.Max(1, Items.Length);
            for (int i = 0; i < Items.Length; i++) {
                RectangleF sr = new RectangleF(r.X + i * segw + 3, r.Y + 3, segw - 6, r.Height - 6);
                if (i == sel) Theme.Fill(g, sr, sr.Height / 2, Theme.Accent);
                else if (i == hoverIdx) Theme.Fill(g, sr, sr.Height / 2, Theme.CardHi);
                Color fg = i == sel ? Color.White : Theme.Text;
                bool hasG = Glyphs != null && i < Glyphs.Length;
                if (hasG) {
                    // Simge + metin bir bütün olarak ortalanır
                    var sz = Theme.Measure(Items[i], Theme.Bold);
                    float gs = 16, gap = 7;
                    // Glyph, gap and measured text width are centred as one block; with a 94-unit
                    // segment and 40-unit text, total is 63 and the block starts 15.5 units into
                    // the segment.
                    float total = gs + gap + sz.Width;
                    float sx = sr.X + (sr.Width - total) / 2;
                    Theme.Glyph(g, Glyphs[i], new RectangleF(sx, sr.Y + (sr.Height - gs) / 2, gs, gs), fg, 1.8f);
                    Theme.DrawText(g, Items[i], Theme.Bold,
                        new Rectangle((int)(sx + gs + gap), (int)sr.Y, sz.Width + 8, (int)sr.Height), fg,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                } else
                    Theme.DrawText(g, Items[i], Theme.Bold, Rectangle.Round(sr), fg,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // ---- Kaydırıcı ----

    internal class Slider : SkinControl {
        public string Label, Hint;
        public double Min, Max, Step = 1;
        public Func<double, string> Format = v => v.ToString("0");
        double val;
        public event EventHandler ValueChanged;
        public double Value {
            get { return val; }
            // The setter clamps to Min and Max but does not round to Step and does not raise
            // ValueChanged.
            set { val = Math.Max(Min, Math.Min(Max, value)); Invalidate(); }
        }
        bool drag;
        /// <summary>
        /// The track is a 6-unit bar 10 units in from each side and 18 units above the bottom; both
        /// dragging and painting use it, so it defines the value-to-position mapping.
        /// </summary>
        RectangleF Track { get { return new RectangleF(10, H - 18, W - 20, 6); } }

        protected override void OnMouseDown(MouseEventArgs e) { drag = true; SetFrom(e.X); base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e) { if (drag) SetFrom(e.X); base.OnMouseMove(e); }
        protected override void OnMouseUp(MouseEventArgs e) { drag = false; base.OnMouseUp(e); }
        void SetFrom(int x) {
            var t = Track;
            // The mouse x is divided by Theme.F to match Track's units, then clamped to 0 to 1
            // along the track; with Min 0, Max 10, track X 10, Width 200 and x = 110 this gives 5.
            double v = Min + (Max - Min) * Math.Max(0, Math.Min(1, (x / Theme.F - t.X) / t.Width));
            // Snapping to Step: with Step 0.5 a raw 3.3 becomes Round(6.6) * 0.5 = 3.5.
            v = Math.Round(v / Step) * Step;
            // The 1e-9 tolerance keeps repeated mouse moves that land on the same snapped value
            // from firing ValueChanged again.
            if (Math.Abs(v - val) > 1e-9) { val = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            Theme.DrawText(g, Label, Theme.Body, new Rectangle(8, 2, W - 90, 22), Theme.Text, TextFormatFlags.Default);
            Theme.DrawText(g, Format(val), Theme.Bold, new Rectangle(W - 98, 2, 90, 22), Theme.Accent, TextFormatFlags.Right);
            if (!string.IsNullOrEmpty(Hint))
                Theme.DrawText(g, Hint, Theme.Small, new Rectangle(8, 21, W - 16, 18), Theme.Sub, TextFormatFlags.Default);
            var tr = Track;
            Theme.Fill(g, tr, 3, Theme.Line);
            float frac = (float)((val - Min) / (Max - Min));
            // For a range spanning zero the fill grows from the zero point: with Min -10, Max 10
            // and value 5, zero is 0.5 and frac 0.75, so the fill covers the
            // middle-to-three-quarter part; otherwise it starts at the left end.
            float zero = Min < 0 && Max > 0 ? (float)(-Min / (Max - Min)) : 0;
            float x0 = tr.X + tr.Width * Math.Min(zero, frac);
            float x1 = tr.X + tr.Width * Math.Max(zero, frac);
            if (x1 - x0 > 0.5f)
                using (var b = new LinearGradientBrush(tr, Theme.Accent, Theme.Accent2, 0f))
                using (var p = Theme.Round(new RectangleF(x0, tr.Y, x1 - x0, tr.Height), 3))
                    g.FillPath(b, p);
            float x = tr.X + tr.Width * frac;
            using (var b = new SolidBrush(Color.FromArgb(60, Theme.Accent)))
                if (Hover || drag) g.FillEllipse(b, x - 13, tr.Y + 3 - 13, 26, 26);
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, x - 8, tr.Y + 3 - 8, 16, 16);
            using (var b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, x - 4, tr.Y + 3 - 4, 8, 8);
        }
    }

    // ---- Anahtar ----

    internal class Switch : SkinControl {
        public string Label, Hint;
        bool chk;
        public bool Checked { get { return chk; } set { chk = value; Invalidate(); } }
        public event EventHandler Changed;
        /// <summary>
        /// Every click toggles and fires Changed, while setting Checked from code repaints
        /// silently.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) {
            chk = !chk; Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
            base.OnMouseClick(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            // The 46 by 26 toggle track is right-aligned and centred vertically; the 20-unit knob
            // sits 3 units in from whichever end matches the state.
            RectangleF sw = new RectangleF(W - 52, (H - 26) / 2f, 46, 26);
            Theme.Fill(g, sw, 13, chk ? Theme.Accent : Theme.Line);
            float kx = chk ? sw.Right - 23 : sw.X + 3;
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, kx, sw.Y + 3, 20, 20);
            bool hasHint = !string.IsNullOrEmpty(Hint);
            Theme.DrawText(g, Label, Theme.Body, new Rectangle(4, hasHint ? 2 : 0, W - 64, hasHint ? 22 : H), Theme.Text,
                hasHint ? TextFormatFlags.Default : TextFormatFlags.VerticalCenter);
            if (hasHint)
                Theme.DrawText(g, Hint, Theme.Small, new Rectangle(4, 22, W - 64, H - 22), Theme.Sub, TextFormatFlags.WordBreak);
        }
    }

    // ---- Kısayol kutusu ----

    internal class HotkeyBox : SkinControl {
        int combo;
        /// <summary>
        /// Combo packs modifier flags in the upper 16 bits and the key code in the lower bits, and
        /// 0 means no shortcut; Prefs.ComboText turns it into display text.
        /// </summary>
        public int Combo { get { return combo; } set { combo = value; Invalidate(); } }
        bool capturing;
        /// <summary>
        /// liveMods is -1 after a rejected key (shows the needs-modifier prompt), greater than 0
        /// while modifiers alone are held, and 0 for the plain press prompt.
        /// </summary>
        int liveMods;
        public event EventHandler ComboChanged;
        /// <summary>
        /// Conflict is only read for the outline colour when not capturing; setting it does not
        /// invalidate by itself.
        /// </summary>
        public bool Conflict;

        [DllImport("user32.dll")] static extern short GetKeyState(int vk);  // Win tuşunu okumak için

        public HotkeyBox() { SetStyle(ControlStyles.Selectable, true); TabStop = true; }

        protected override void OnMouseClick(MouseEventArgs e) {
            Focus(); capturing = true; liveMods = 0; Invalidate(); base.OnMouseClick(e);
        }
        protected override void OnLostFocus(EventArgs e) { capturing = false; Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// Treating every key as input makes Tab, arrows and similar keys reach OnKeyDown instead
        /// of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys k) { return true; }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // While capturing, command keys such as Alt combinations are rerouted into OnKeyDown
            // and reported as handled so they cannot trigger menus or other shortcuts.
            if (capturing) { OnKeyDown(new KeyEventArgs(keyData)); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        static int Mods(Keys k) {
            int m = 0;
            if ((k & Keys.Control) != 0) m |= Prefs.MOD_CTRL;
            if ((k & Keys.Alt) != 0) m |= Prefs.MOD_ALT;
            if ((k & Keys.Shift) != 0) m |= Prefs.MOD_SHIFT;
            // Keys has no Windows-key modifier flag, so both Win keys are read with GetKeyState,
            // whose high bit 0x8000 is set while a key is held down.
            if ((GetKeyState((int)Keys.LWin) & 0x8000) != 0 || (GetKeyState((int)Keys.RWin) & 0x8000) != 0) m |= Prefs.MOD_WIN;
            return m;
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (!capturing) {
                // Without capturing, Return or Space starts capture so the box can be used from
                // the keyboard after tabbing to it.
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { capturing = true; Invalidate(); }
                return;
            }
            e.Handled = true; e.SuppressKeyPress = true;
            Keys k = e.KeyCode;
            // Escape alone cancels capture and keeps the previous combo.
            if (k == Keys.Escape && e.Modifiers == Keys.None) { capturing = false; Invalidate(); return; }
            // Backspace or Delete alone clears the shortcut to 0 and raises ComboChanged.
            if ((k == Keys.Back || k == Keys.Delete) && e.Modifiers == Keys.None) { Set(0); return; }
            int m = Mods(e.KeyData);
            if (k == Keys.ControlKey || k == Keys.Menu || k == Keys.ShiftKey || k == Keys.LWin || k == Keys.RWin) {
                // Yalnız değiştirici tuş: canlı kombo göster, atama bekle
                liveMods = m; Invalidate(); return;
            }
            // F-tuşu onaydan muaf (Ctrl ile karışmaz); harfler için değiştirici şart
            bool fn = k >= Keys.F1 && k <= Keys.F24;
            // A key needs Ctrl, Alt or Win unless it is F1 to F24; Shift alone does not count, so
            // Shift+A is rejected while plain F5 is accepted.
            if ((m & (Prefs.MOD_CTRL | Prefs.MOD_ALT | Prefs.MOD_WIN)) == 0 && !fn) { liveMods = -1; Invalidate(); return; }
            // For F5 with Ctrl this stores (Prefs.MOD_CTRL << 16) | 116, 116 being the Keys value
            // of F5.
            Set((m << 16) | (int)k);
        }
        protected override void OnKeyUp(KeyEventArgs e) {
            // Releasing modifiers during capture refreshes the live preview so it shows only the
            // keys still held.
            if (capturing) { liveMods = Mods(e.KeyData); Invalidate(); }
            base.OnKeyUp(e);
        }
        void Set(int c) {
            combo = c; capturing = false; Invalidate();
            if (ComboChanged != null) ComboChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            var r = Inner(1f);
            Theme.Fill(g, r, 9, capturing ? Theme.Mix(Theme.Bg, Theme.Accent, 0.08f) : (Hover ? Theme.CardHi : Theme.Bg));
            Theme.Stroke(g, r, 9, capturing ? Theme.Accent : (Conflict ? Theme.Bad : Theme.Line), capturing ? 2 : 1);
            string txt;
            Color fg = Theme.Text;
            if (capturing) {
                fg = Theme.Accent;
                txt = liveMods == -1 ? L.T("hk.needmod")
                    : liveMods > 0 ? PrefixMods(liveMods) + " + ..."
                    : L.T("hk.press");
            } else {
                txt = Prefs.ComboText(combo);
                if (combo == 0) fg = Theme.Sub;
            }
            Theme.DrawText(g, txt, Theme.Bold, LR, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        static string PrefixMods(int m) {
            var l = new List<string>();
            if ((m & Prefs.MOD_CTRL) != 0) l.Add("Ctrl");
            if ((m & Prefs.MOD_ALT) != 0) l.Add("Alt");
            if ((m & Prefs.MOD_SHIFT) != 0) l.Add("Shift");
            if ((m & Prefs.MOD_WIN) != 0) l.Add("Win");
            return string.Join(" + ", l.ToArray());
        }
    }

    // ---- Spektrum görünümü ----

    internal class SpectrumView : SkinControl {
        public SpectrumAnalyzer Analyzer;
        public bool PowerOn = true;

        public SpectrumView() {
            Cursor = Cursors.Default;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = Prep(e);
            if (Analyzer == null) return;
            // The 28 bars and their 4-unit gaps share the width left after the 14-unit meter and
            // an 18-unit margin; with W = 500, barsW is 468 and each bar is (468 - 108) / 28,
            // about 12.9 units wide.
            int n = 28;
            float grW = 14, gap = 4;
            float barsW = W - grW - 18;
            float bw = (barsW - gap * (n - 1)) / n;
            float barsH = H - 22;        // alt eksen etiketleri
            // Barlar
            using (var br = new LinearGradientBrush(new RectangleF(0, 0, 10, barsH + 1), Theme.Cyan, Theme.Accent2, 90)) {
                for (int i = 0; i < n; i++) {
                    // Levels is read at indices 0 to 27, so the analyzer must supply at least 28
                    // values. Each is a fraction of barsH, floored at 0.015 so silent bands still
                    // show a stub.
                    float level = Math.Max(0.015f, Analyzer.Levels[i]);
                    float h = level * barsH;
                    RectangleF r = new RectangleF(i * (bw + gap), barsH - h, bw, h);
                    using (var p = Theme.Round(r, Math.Min(3, bw / 2)))
                        g.FillPath(PowerOn ? br : Brushes.DimGray, p);
                }
            }
            // Çıkış vumetresi
            RectangleF vr = new RectangleF(W - grW, 0, grW, barsH);
            Theme.Fill(g, vr, 4, Theme.Bg);
            // Peak is scaled to the bar area's height, and the meter is drawn only when that is
            // more than one unit tall, so a near-silent signal leaves the well empty.
            float pk = (float)Analyzer.Peak * barsH;
            if (pk > 1)
                using (var b = new LinearGradientBrush(vr, Theme.Bad, Theme.Accent, 90))
                using (var p = Theme.Round(new RectangleF(vr.X, vr.Bottom - pk, vr.Width, pk), 4))
                    g.FillPath(b, p);
            // Frekans etiketleri
            string[] labels = { "40", "100", "250", "1k", "4k", "16k" };
            double[] hz = { 40, 100, 250, 1000, 4000, 16000 };
            for (int i = 0; i < labels.Length; i++) {
                // Labels sit on a logarithmic axis from 40 Hz to 16 kHz, a ratio of 400; 1 kHz
                // lands at log(25) / log(400), about 0.54 of barsW, and each 40-unit label box is
                // centred on that point except the first, which is left-aligned at 0.
                float x = (float)(Math.Log(hz[i] / 40.0) / Math.Log(400.0)) * barsW;
                Theme.DrawText(g, labels[i], Theme.Small,
                    new Rectangle(Math.Max(0, (int)x - 20), (int)barsH + 4, 40, 16), Theme.Sub,
                    i == 0 ? TextFormatFlags.Default : TextFormatFlags.HorizontalCenter);
            }
        }
    }
}
