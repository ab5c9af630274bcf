using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SesGuclendirici
{
    /// <summary>Kurulum sihirbazı: dil, lisans, seçenekler, kurulum, sonuç.</summary>
    sealed class Wizard : Form
    {
        const int PLang = 0, PEula = 1, POpt = 2, PRun = 3, PDone = 4;

        readonly Panel[] pages = new Panel[5];
        readonly Label2[] titles = new Label2[5], subs = new Label2[5];
        readonly List<LangTile> tiles = new List<LangTile>();
        readonly TextBox eula, log;
        readonly Card logCard;
        readonly Switch auto;
        readonly FlatButton back, next;
        int page;
        bool running;
        int rc = -1;

        public Wizard()
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            DoubleBuffered = true;

            // Sayfalar başlık (88) ile alt çubuk (408) arasında, aynı yerde; biri görünür.
            for (int i = 0; i < 5; i++)
            {
                pages[i] = new Panel { Bounds = new Rectangle(0, 88, 640, 320), BackColor = Theme.Bg, Visible = false };
                titles[i] = new Label2("", Theme.H2, Theme.Text) { Bounds = new Rectangle(32, 16, 576, 26), Flags = TextFormatFlags.EndEllipsis };
                subs[i] = new Label2("", Theme.Body, Theme.Sub) { Bounds = new Rectangle(32, 46, 576, 40) };
                pages[i].Controls.Add(titles[i]);
                pages[i].Controls.Add(subs[i]);
                Controls.Add(pages[i]);
            }

            // 1) Dil: üç sütunlu döşemeler
            int n = 0;
            foreach (Localizer.Pack p in Localizer.All)
            {
                var t = new LangTile { Code = p.Code, Text = p.Name, Selected = p.Code == Localizer.Code, BackColor = Theme.Bg,
                                       Bounds = new Rectangle(32 + (n % 3) * 196, 100 + (n / 3) * 56, 184, 46) };
                t.Click += (s, e) => PickLanguage(((LangTile)s).Code);
                tiles.Add(t);
                pages[PLang].Controls.Add(t);
                n++;
            }

            // 2) Lisans: koyu, salt okunur metin kutusu bir kartın içinde
            eula = MakeBox();
            AddInCard(pages[PEula], eula, new Rectangle(32, 92, 576, 212));

            // 3) Seçenekler: Windows ile başlat (varsayılan sessiz kipteki gibi)
            var optCard = new Card { Bounds = new Rectangle(32, 96, 576, 80) };
            auto = new Switch { Bounds = new Rectangle(16, 12, 544, 56), BackColor = Theme.Card,
                                Checked = Installer.WasInstalled() ? Prefs.AutoStart : true };
            optCard.Controls.Add(auto);
            pages[POpt].Controls.Add(optCard);

            // 4) Kurulum: akan çubuk
            pages[PRun].Controls.Add(new Busy { Bounds = new Rectangle(32, 116, 576, 8), BackColor = Theme.Bg });

            // 5) Sonuç: başlık simgenin sağında; hata olursa günlük görünür
            titles[PDone].Bounds = new Rectangle(70, 16, 538, 26);
            pages[PDone].Paint += PaintResult;
            log = MakeBox();
            logCard = AddInCard(pages[PDone], log, new Rectangle(32, 92, 576, 212));

            back = new FlatButton("", false) { Bounds = new Rectangle(346, 426, 120, 36), BackColor = Theme.Bg };
            next = new FlatButton("", true) { Bounds = new Rectangle(476, 426, 140, 36), BackColor = Theme.Bg };
            back.Click += (s, e) => OnBack();
            next.Click += (s, e) => OnNext();
            Controls.Add(back);
            Controls.Add(next);

            ShowPage(PLang);

            // Yerleşim ölçeksiz birimde yazıldı; tek Scale çağrısı hepsini büyütür.
            if (Theme.F != 1f) Scale(new SizeF(Theme.F, Theme.F));
        }

        TextBox MakeBox()
        {
            // Metin kutusu kendi çizmez: yazı tipi piksel biriminde, F ile elle büyütülür.
            return new TextBox
            {
                Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text,
                Font = new Font(Theme.Small.FontFamily, Theme.Small.Size * Theme.F, GraphicsUnit.Pixel)
            };
        }

        static Card AddInCard(Panel page, TextBox box, Rectangle r)
        {
            var c = new Card { Bounds = r };
            box.Bounds = new Rectangle(14, 12, r.Width - 20, r.Height - 24);
            c.Controls.Add(box);
            page.Controls.Add(c);
            return c;
        }

        void PickLanguage(string code)
        {
            Localizer.Load(code);
            foreach (LangTile t in tiles) t.Selected = t.Code == Localizer.Code;
            ApplyTexts();
        }

        /// <summary>Bütün metinler o anki dilden; dil değişince bir kerede yeniden yazılır.</summary>
        void ApplyTexts()
        {
            Text = Localizer.T("setup.title");
            titles[PLang].Text = Localizer.T("setup.lang.title");
            subs[PLang].Text = Localizer.T("setup.lang.sub");
            titles[PEula].Text = Localizer.T("setup.eula.title");
            subs[PEula].Text = Localizer.T("setup.eula.sub");
            // Aynı metin yeniden yazılmaz: ileri/geri gezinirken kaydırma yeri korunur.
            string lic = Installer.Eula();
            if (eula.Text != lic) eula.Text = lic;
            titles[POpt].Text = Localizer.T("setup.opt.title");
            subs[POpt].Text = Localizer.T("setup.opt.sub");
            auto.Label = Localizer.T("setup.opt.auto");
            auto.Hint = Localizer.T("setup.opt.autohint");
            auto.Invalidate();
            titles[PRun].Text = Localizer.T("setup.run.title");
            subs[PRun].Text = Localizer.T("setup.run.sub");
            titles[PDone].Text = Localizer.T(rc == 0 ? "setup.ok.title" : "setup.fail.title");
            subs[PDone].Text = rc == 0 ? Localizer.T("setup.ok.sub") : Localizer.F("setup.fail.code", rc);

            // Alt çubuk sayfaya göre: Geri/İleri, lisansta "Kabul ediyorum", seçeneklerde "Kur"
            back.Text = Localizer.T(page == PDone ? "setup.close" : "setup.back");
            next.Text = Localizer.T(page == PEula ? "setup.accept" : page == POpt ? "setup.install"
                                    : page == PDone ? (rc == 0 ? "setup.launch" : "setup.close") : "setup.next");
            back.Visible = page == PEula || page == POpt || (page == PDone && rc == 0);
            next.Visible = page != PRun;
            back.Invalidate();
            next.Invalidate();
            Invalidate();
        }

        void ShowPage(int i)
        {
            page = i;
            for (int k = 0; k < pages.Length; k++) pages[k].Visible = k == i;
            logCard.Visible = rc != 0;
            ApplyTexts();
        }

        void OnBack()
        {
            if (page == PDone) Close();
            else if (page == PEula || page == POpt) ShowPage(page - 1);
        }

        void OnNext()
        {
            if (page == PLang || page == PEula) ShowPage(page + 1);
            else if (page == POpt) StartInstall();
            else if (page == PDone)
            {
                if (rc == 0) Installer.Launch();
                Close();
            }
        }

        void StartInstall()
        {
            running = true;
            ShowPage(PRun);
            string lang = Localizer.Code;
            bool autoStart = auto.Checked;
            // Kurulum arka planda; sonuç UI iş parçacığına BeginInvoke ile döner.
            var th = new Thread(() =>
            {
                string text;
                int code = Installer.Run(lang, autoStart, out text);
                BeginInvoke(new Action(() => Finish(code, text)));
            }) { IsBackground = true };
            th.Start();
        }

        void Finish(int code, string text)
        {
            running = false;
            rc = code;
            log.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            ShowPage(PDone);
        }

        /// <summary>Kurulum sürerken pencere kapanmaz.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            Theme.Scale(g);
            // Başlık: logo, marka, kurulum yazısı; altta ayırıcı çizgiler
            Theme.Logo(g, new RectangleF(32, 24, 40, 40), true);
            Theme.BrandText(g, "Talrotix".ToUpperInvariant(), 84, 22, 22);
            Theme.DrawText(g, Localizer.F("setup.sub", AppConstants.Version), Theme.Small, new Rectangle(85, 48, 500, 18), Theme.Sub, TextFormatFlags.EndEllipsis);
            Theme.Fill(g, new RectangleF(0, 87, 640, 1), 0, Theme.Line);
            Theme.Fill(g, new RectangleF(0, 408, 640, 1), 0, Theme.Line);
        }

        void PaintResult(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Theme.Scale(g);
            // Başarıda vurgu renginde onay, hatada kırmızı halka
            var r = new RectangleF(32, 14, 28, 28);
            if (rc == 0)
            {
                Theme.Fill(g, r, 14, Theme.Accent);
                Theme.Glyph(g, Theme.G.Check, new RectangleF(39, 21, 14, 14), Color.White, 2.4f);
            }
            else
            {
                Theme.Stroke(g, new RectangleF(33, 15, 26, 26), 13, Theme.Bad, 2f);
                using (var p = new Pen(Theme.Bad, 2.4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    g.DrawLine(p, 41, 23, 51, 33);
                    g.DrawLine(p, 51, 23, 41, 33);
                }
            }
        }
    }
}
