/*
 * Small factories create a control, set its bounds and add it to the parent. The app logo is
 * rendered as a bitmap, which becomes cached icons or a multi-size .ico file with PNG images.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SesGuclendirici {
    /// <summary>Kart / düğme / yazı / ikon — bütün ekranların kurulduğu yer.</summary>
    internal static class Ui {
        /// <summary>
        /// These are created lazily, kept for the life of the process and handed out shared.
        /// </summary>
        static Icon on, off, big;

        public static Card Card(Control parent, string title, int x, int y, int w, int h) {
            var c = new Card { Title = title, Bounds = new Rectangle(x, y, w, h) };
            parent.Controls.Add(c);
            return c;
        }

        public static Label2 Label(Control parent, string text, Font f, Color c, int x, int y, int w, int h) {
            var l = new Label2(text, f, c) { Bounds = new Rectangle(x, y, w, h) };
            parent.Controls.Add(l);
            return l;
        }

        public static FlatButton Button(Control parent, string text, bool primary, int x, int y, int w, int h) {
            var b = new FlatButton(text, primary) { Bounds = new Rectangle(x, y, w, h) };
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>Tepsi ikonu: açık/kapalı iki halka. Sistem tepsisi küçük ikon istiyor, o yüzden 16 (yüksek DPI'da 32).</summary>
        public static Icon TrayIcon(bool enabled) {
            // Both tray icons are made together on first use. At F = 1.5, 16 × 1.5 = 24 ≥ 20 gives
            // 32 px. The size is fixed from then on.
            if (on == null) { on = Make(true, 16 * Theme.F >= 20 ? 32 : 16); off = Make(false, 16 * Theme.F >= 20 ? 32 : 16); }
            return enabled ? on : off;
        }

        public static Icon WindowIcon => big ?? (big = Make(true, 32));

        static Icon Make(bool enabled, int size) {
            using (var bmp = Render(size, enabled)) {
                // Icon.FromHandle does not own the handle, so the clone is kept and the GetHicon
                // handle is destroyed.
                var h = bmp.GetHicon();
                var ic = (Icon)Icon.FromHandle(h).Clone();
                Native.DestroyIcon(h);
                return ic;
            }
        }

        /// <summary>Logo bitmap olarak — tepsi, pencere ikonu ve .ico dosyası aynı çizimden geliyor.</summary>
        public static Bitmap Render(int size, bool color) {
            var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.Clear(Color.Transparent);
                // 16 px and smaller use no padding; 256 px gets 7.68 px on each side.
                float pad = size <= 16 ? 0f : size * .03f;
                Theme.Logo(g, new RectangleF(pad, pad, size - 2 * pad, size - 2 * pad), color);
            }
            return bmp;
        }

        /// <summary>.ico dosyası — birden çok boyutta PNG görüntüyle.</summary>
        public static void WriteIco(string path) {
            int[] sizes = { 16, 20, 24, 32, 40, 48, 64, 128, 256 };
            // Every size is PNG-encoded first, because the header needs each byte length.
            var imgs = sizes.Select(s => { using (var bmp = Render(s, true)) using (var ms = new MemoryStream()) { bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return ms.ToArray(); } }).ToList();
            using (var bw = new BinaryWriter(File.Create(path))) {
                // The ICO header holds reserved 0, type 1 (icon) and the image count.
                bw.Write((short)0); bw.Write((short)1); bw.Write((short)sizes.Length);
                // Image data starts after the header and one 16-byte entry per size: 6 + 16 × 9 =
                // 150.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++) {
                    // A width or height byte of 0 stands for 256.
                    bw.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                    bw.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                    // Then come zero palette colours, a reserved byte, one plane and 32 bits per
                    // pixel.
                    bw.Write((byte)0); bw.Write((byte)0); bw.Write((short)1); bw.Write((short)32);
                    bw.Write(imgs[i].Length); bw.Write(offset);
                    offset += imgs[i].Length;
                }
                // Image data follows in the same order as the entries, matching the offsets
                // written above.
                foreach (var b in imgs) bw.Write(b);
            }
        }
    }
}
