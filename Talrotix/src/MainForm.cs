/*
 * Builds the main window: five sidebar items switch among five page panels (home presets with a
 * live spectrum, manual tuning sliders, room measurement, hotkeys and settings) under a shared
 * header that shows power and engine status. Each page reads Store, Prefs, EngineStatus and Health
 * through its Load method when it is shown, and writes edits back through Store or Prefs before
 * calling app.Notify or another app method. The field editProfile picks which profile the home and
 * tune pages edit. Three timers drive it: one repaints the spectrum, one debounces slider edits
 * into a save, and one refreshes the header every second. App change events are marshalled onto
 * the UI thread and end in RefreshAll.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using K = SesGuclendirici.AppConstants;
using L = SesGuclendirici.Localizer;

namespace SesGuclendirici
{
    internal class MainForm : Form
    {
        readonly TrayApp app;
        /// <summary>
        /// Both arrays share one index order: 0 home, 1 tune, 2 measure, 3 keys, 4 settings, the
        /// same numbers ShowPage and the page checks use.
        /// </summary>
        readonly NavItem[] nav = new NavItem[5];
        readonly Panel[] pages = new Panel[5];
        readonly Panel side, content;
        /// <summary>
        /// Index of the visible page; UpdateSpectrumRun, RefreshAll and ReloadSettings branch on
        /// it.
        /// </summary>
        int page;
        /// <summary>
        /// Index into K.ProfileNames that the header, preset tiles, level selector and tune sliders
        /// act on.
        /// </summary>
        int editProfile;

        PowerButton power;
        Label2 hTitle, hSub;
        Segmented profileSeg, levelSeg;
        Label2 presetDesc;
        /// <summary>
        /// One tile per preset; index 6 is the one marked selected after SaveTune stores custom
        /// slider values.
        /// </summary>
        Tile[] tiles = new Tile[7];
        SpectrumView spec;
        SpectrumAnalyzer analyzer;

        Slider sGain, sThresh, sRatio, sLev, sWidth, sShelf, sBass, sBassHz, sHpf, sDialog, sAir;
        Label2 tuneHint;
        /// <summary>
        /// loading mutes slider ValueChanged while LoadTune assigns values, so loading never counts
        /// as an edit; tuneDirty marks slider edits not yet passed to SaveTune.
        /// </summary>
        bool loading, tuneDirty;

        FlatButton mStart, mClear;
        Label2 mProg;
        EqChart chart;
        Switch mSwitch;
        /// <summary>
        /// True while the background measurement thread runs; it blocks a second start and keeps
        /// the spectrum analyser stopped.
        /// </summary>
        bool measuring;

        HotkeyBox[] hk = new HotkeyBox[5];
        Label2[] hkState = new Label2[5];

        Switch swAuto, swOsd;
        Label2 health;
        FlatButton bLang;

        /// <summary>
        /// 33 ms gives roughly thirty spectrum repaints a second.
        /// </summary>
        readonly Timer specTimer = new Timer { Interval = 33 };
        /// <summary>
        /// Restarted on every slider change, so it fires 120 ms after the last one.
        /// </summary>
        readonly Timer tuneTimer = new Timer { Interval = 120 };
        readonly Timer statusTimer = new Timer { Interval = 1000 };

        public MainForm(TrayApp app, int startPage)
        {
            this.app = app;
            Text = "Talrotix";
            Icon = Ui.WindowIcon;
            // Automatic scaling is off; all coordinates are in base units and scaled once by
            // Theme.F further down.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(940, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            Font = Theme.Body;
            DoubleBuffered = true;
            if (L.Rtl) RightToLeft = RightToLeft.Yes;

            side = new Panel { Bounds = new Rectangle(0, 0, 200, 640), BackColor = Theme.Side };
            side.Paint += PaintSide;
            Controls.Add(side);

            var names = new[] { L.T("nav.home"), L.T("nav.tune"), L.T("nav.measure"), L.T("nav.keys"), L.T("nav.settings") };
            var glyphs = new[] { Theme.G.Home, Theme.G.Tune, Theme.G.Mic, Theme.G.Keys, Theme.G.Gear };
            for (int i = 0; i < 5; i++)
            {
                // The for loop variable is shared across iterations, so without this copy every
                // handler would see 5 and index past the pages array.
                int idx = i;
                // Items stack 46 units apart: tops at 104, 150, 196, 242 and 288.
                nav[i] = new NavItem { Text = names[i], Glyph = glyphs[i], Bounds = new Rectangle(12, 104 + i * 46, 176, 40), BackColor = Theme.Side };
                nav[i].Click += (s, e) => ShowPage(idx);
                side.Controls.Add(nav[i]);
            }
            Ui.Label(side, L.F("side.version", K.Version), Theme.Small, Theme.Sub, 20, 596, 170, 18);
            Ui.Label(side, "© 2026 Talrotix", Theme.Small, Theme.Sub, 20, 614, 176, 18).Flags = TextFormatFlags.EndEllipsis;

            content = new Panel { Bounds = new Rectangle(200, 0, 740, 640), BackColor = Theme.Bg };
            Controls.Add(content);

            var st = EngineStatus.Read();
            // When the engine is running, the window opens on the profile it is actually using;
            // otherwise on the app's active profile.
            editProfile = st.Active ? st.Profile : app.ActiveProfile;

            // Must follow the editProfile assignment, since the profile selector is initialised
            // from it.
            BuildHeader();
            // Pages start at y 104, just below the header.
            for (int i = 0; i < 5; i++) pages[i] = new Panel { Bounds = new Rectangle(0, 104, 740, 536), BackColor = Theme.Bg, Visible = false };
            foreach (var p in pages) content.Controls.Add(p);
            BuildHome(pages[0]);
            BuildTune(pages[1]);
            BuildMeasure(pages[2]);
            BuildKeys(pages[3]);
            BuildSettings(pages[4]);

            // Runs after every control exists, because Scale only resizes controls already
            // present; anything added later stays at base size.
            if (Theme.F != 1f) Scale(new SizeF(Theme.F, Theme.F));

            specTimer.Tick += (s, e) => { if (analyzer != null) { analyzer.Update(); spec.PowerOn = Store.Enabled; spec.Invalidate(); } };
            // Stopping first makes the tick fire once per burst of edits; the flag check skips the
            // save if ShowPage, a profile switch or reset already handled it.
            tuneTimer.Tick += (s, e) => { tuneTimer.Stop(); if (tuneDirty) { tuneDirty = false; SaveTune(); } };
            statusTimer.Tick += (s, e) => UpdateStatus();
            statusTimer.Start();

            app.Changed += OnAppChanged;

            // ShowPage loads the start page's data; RefreshAll then fills header, tiles, level
            // selector and description, which the build methods leave empty.
            ShowPage(startPage);
            RefreshAll();
        }

        public int Page { get { return page; } }

        /// <summary>
        /// Any failure of the dark title bar call is ignored so the window still opens.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); try { Native.DarkTitle(Handle); } catch { } }

        /// <summary>
        /// Visibility and minimising both feed the condition in UpdateSpectrumRun, so the analyser
        /// is released while the window cannot be seen.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateSpectrumRun(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateSpectrumRun(); }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribed first so the app no longer queues RefreshAll onto a closing form.
            app.Changed -= OnAppChanged;
            // Flushes a pending debounced edit, which would be lost once tuneTimer stops.
            if (tuneDirty) SaveTune();
            specTimer.Stop();
            statusTimer.Stop();
            tuneTimer.Stop();
            if (analyzer != null) { analyzer.Dispose(); analyzer = null; }
            base.OnFormClosed(e);
        }

        void OnAppChanged(object s, EventArgs e)
        {
            // BeginInvoke needs a created window handle and queues the refresh onto the UI thread,
            // so this is usable from any thread.
            if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(RefreshAll));
        }

        void PaintSide(object s, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            Theme.Scale(g);
            Theme.Logo(g, new RectangleF(18, 26, 42, 42), true);
            Theme.BrandText(g, "Talrotix".ToUpperInvariant(), 70, 25, 22);
            Theme.Tagline(g, L.T("app.tagline"), Theme.Tiny, 71, 52, 124, Theme.Sub);
        }

        // ---------- pages ----------
        void ShowPage(int i)
        {
            // Saving on every page switch means leaving the tune page never waits for the
            // debounce.
            if (tuneDirty) SaveTune();
            page = i;
            for (int k = 0; k < 5; k++) { pages[k].Visible = k == i; nav[k].Selected = k == i; }
            if (i == 1) LoadTune();
            if (i == 2) LoadMeasure();
            if (i == 3) LoadKeys();
            if (i == 4) LoadSettings();
            UpdateSpectrumRun();
        }

        // The analyser runs only while the spectrum panel is actually visible.
        void UpdateSpectrumRun()
        {
            // The analyser is wanted only on the home page, with the window shown and not
            // minimised, and no measurement running.
            bool want = page == 0 && Visible && WindowState != FormWindowState.Minimized && !measuring;
            // A new analyser is created each time the condition turns true and disposed as soon as
            // it turns false.
            if (want && analyzer == null)
            {
                analyzer = new SpectrumAnalyzer();
                spec.Analyzer = analyzer;
                specTimer.Start();
            }
            else if (!want && analyzer != null)
            {
                specTimer.Stop();
                analyzer.Dispose();
                analyzer = null;
                spec.Analyzer = null;
                // Repainted once more so the view shows its state with no analyser attached.
                spec.Invalidate();
            }
        }

        // ---------- header ----------
        void BuildHeader()
        {
            power = new PowerButton { Bounds = new Rectangle(24, 18, 70, 70), BackColor = Theme.Bg };
            power.Click += (s, e) => app.Toggle(false);
            content.Controls.Add(power);

            hTitle = Ui.Label(content, "", Theme.Title, Theme.Text, 106, 20, 366, 38);
            hTitle.Flags = TextFormatFlags.EndEllipsis;
            hSub = Ui.Label(content, "", Theme.Body, Theme.Sub, 108, 58, 366, 42);

            Ui.Label(content, L.T("hdr.profile"), Theme.Small, Theme.Sub, 482, 18, 230, 18);
            profileSeg = new Segmented { Items = K.ProfileNames, Glyphs = new[] { Theme.G.Speaker, Theme.G.Headphones }, Bounds = new Rectangle(480, 40, 236, 40), BackColor = Theme.Bg };
            // Set before Changed is subscribed, so this first assignment cannot run the handler.
            profileSeg.Selected = editProfile;
            // Runs when the user picks another profile in the header selector.
            profileSeg.Changed += (s, e) =>
            {
                // Pending edits must be saved before editProfile changes, because SaveTune writes
                // to whatever editProfile holds at that moment.
                if (tuneDirty) SaveTune();
                editProfile = profileSeg.Selected;
                RefreshAll();
                if (page == 1) LoadTune();
            };
            content.Controls.Add(profileSeg);
        }

        void UpdateStatus()
        {
            // Called every second and from RefreshAll.
            bool on = Store.Enabled;
            var st = EngineStatus.Read();
            power.On = on;
            hTitle.Text = on ? L.T("hdr.on") : L.T("hdr.off");
            hTitle.Color = on ? Theme.Text : Theme.Sub;
            string sub;
            // Three cases: not installed, engine active with profile, sample rate, channels and
            // preset/level on a second line, or idle.
            if (!Health.Installed) sub = L.T("hdr.notinstalled");
            else if (st.Active) sub = L.F("hdr.active", K.ProfileNames[st.Profile], (st.Rate / 1000.0).ToString("0.#"), st.Channels) + "\n" + Presets.Names[Store.GetPreset(st.Profile)] + " / " + Presets.Levels[Store.GetLevel(st.Profile)];
            else sub = L.T("hdr.idle");
            hSub.Text = sub;
            // Cyan only when the engine is active and power is on.
            hSub.Color = st.Active && on ? Theme.Cyan : Theme.Sub;
        }

        void RefreshAll()
        {
            UpdateStatus();
            // Reads the stored preset and level of the edited profile to sync the tiles, level
            // selector and description.
            int p = Store.GetPreset(editProfile), l = Store.GetLevel(editProfile);
            for (int i = 0; i < tiles.Length; i++) tiles[i].Selected = i == p;
            levelSeg.Selected = l;
            presetDesc.Text = Presets.Descriptions[p];
            // Sliders reload only when no edit is pending, so an external change never overwrites
            // values the user is still moving.
            if (page == 1 && !tuneDirty) LoadTune();
        }

        // ---------- home ----------
        void BuildHome(Panel p)
        {
            var presets = Ui.Card(p, L.T("home.presets"), 24, 0, 692, 250);
            presetDesc = Ui.Label(presets, "", Theme.Small, Theme.Sub, 200, 16, 474, 20);
            presetDesc.Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.Right;

            var names = Presets.Names;
            var shorts = Presets.Shorts;
            for (int i = 0; i < 7; i++)
            {
                int idx = i;
                // Four tiles per row, 166 apart horizontally and 100 vertically: tile 5 lands in
                // column 1, row 1, at x 184, y 146.
                tiles[i] = new Tile { Title = names[i], Sub = shorts[i], Glyph = Theme.PresetGlyph(i), BackColor = Theme.Card, Bounds = new Rectangle(18 + (i % 4) * 166, 46 + (i / 4) * 100, 156, 90) };
                // Choosing a preset keeps the profile's current level.
                tiles[i].Click += (s, e) => { Store.Apply(editProfile, idx, Store.GetLevel(editProfile)); app.Notify(); RefreshAll(); };
                presets.Controls.Add(tiles[i]);
            }

            var level = Ui.Card(p, L.T("home.level"), 24, 262, 692, 98);
            Ui.Label(level, L.T("home.level.hint"), Theme.Small, Theme.Sub, 200, 16, 474, 20).Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.Right;
            levelSeg = new Segmented { Items = Presets.Levels, Bounds = new Rectangle(18, 46, 656, 38), BackColor = Theme.Card };
            levelSeg.Changed += (s, e) => { app.SetLevel(editProfile, levelSeg.Selected, false); RefreshAll(); };
            level.Controls.Add(levelSeg);

            var live = Ui.Card(p, L.T("home.live"), 24, 372, 692, 160);
            Ui.Label(live, L.T("home.live.hint"), Theme.Small, Theme.Sub, 200, 16, 474, 20).Flags = TextFormatFlags.EndEllipsis | TextFormatFlags.Right;
            spec = new SpectrumView { Bounds = new Rectangle(18, 46, 656, 104), BackColor = Theme.Card };
            live.Controls.Add(spec);
        }

        // ---------- tune ----------
        Slider MkSlider(Control parent, int col, int row, string key, double min, double max, double step, Func<double, string> fmt)
        {
            // Two columns 336 apart (x 10 and 346), rows 64 apart from y 84; row 5 sits at y 404.
            // Label and hint come from "tune.<key>" and "tune.<key>.h".
            var s = new Slider
            {
                Label = L.T("tune." + key),
                Hint = L.T("tune." + key + ".h"),
                Min = min, Max = max, Step = step, Format = fmt,
                BackColor = Theme.Card,
                Bounds = new Rectangle(10 + col * 336, 84 + row * 64, 326, 60)
            };
            // Ignored while loading; otherwise marks the edit and restarts the debounce timer.
            s.ValueChanged += (o, e) => { if (loading) return; tuneDirty = true; tuneTimer.Stop(); tuneTimer.Start(); };
            parent.Controls.Add(s);
            return s;
        }

        /// <summary>
        /// Positive values get a plus sign: 3 gives "+3.0 dB", 0 gives "0.0 dB", -2.5 gives "-2.5
        /// dB".
        /// </summary>
        static string Db(double v) { return (v > 0 ? "+" : "") + v.ToString("0.0") + " dB"; }
        /// <summary>
        /// Fractions become whole percents: 0.55 gives "55%", a width of 2 gives "200%".
        /// </summary>
        static string Pct(double v) { return (v * 100).ToString("0") + "%"; }

        void BuildTune(Panel p)
        {
            var card = Ui.Card(p, L.T("tune.title"), 24, 0, 692, 532);
            tuneHint = Ui.Label(card, "", Theme.Small, Theme.Sub, 18, 42, 656, 36);
            sGain = MkSlider(card, 0, 0, "gain", 0, 15, 0.5, v => "+" + v.ToString("0.0") + " dB");
            sThresh = MkSlider(card, 0, 1, "thresh", -40, -6, 1, v => v.ToString("0") + " dB");
            sRatio = MkSlider(card, 0, 2, "ratio", 1, 8, 0.5, v => v.ToString("0.0") + " : 1");
            sLev = MkSlider(card, 0, 3, "leveler", 0, 1, 0.05, Pct);
            sWidth = MkSlider(card, 0, 4, "width", 0.5, 2, 0.05, Pct);
            sShelf = MkSlider(card, 0, 5, "shelf", -6, 8, 0.5, Db);
            sBass = MkSlider(card, 1, 0, "bass", 0, 1, 0.05, Pct);
            sBassHz = MkSlider(card, 1, 1, "basshz", 80, 250, 10, v => v.ToString("0") + " Hz");
            // Values below 1 display as off, so 0 is the off position.
            sHpf = MkSlider(card, 1, 2, "hpf", 0, 250, 10, v => v < 1 ? L.T("tune.off") : v.ToString("0") + " Hz");
            sDialog = MkSlider(card, 1, 3, "dialog", -6, 8, 0.5, Db);
            sAir = MkSlider(card, 1, 4, "air", -6, 6, 0.5, Db);

            var reset = Ui.Button(card, L.F("tune.reset", Presets.Names[0]), false, 356, 416, 200, 36);
            // Clearing tuneDirty first stops a still-running debounce timer from saving the old
            // slider values as custom after preset 0 is applied with the current level.
            reset.Click += (s, e) => { tuneDirty = false; Store.Apply(editProfile, 0, Store.GetLevel(editProfile)); LoadTune(); app.Notify(); RefreshAll(); };
            Ui.Label(card, L.T("tune.foot"), Theme.Small, Theme.Sub, 18, 488, 656, 32);
        }

        void LoadTune()
        {
            // LoadTune reads Store.Current for the edited profile; the flag keeps the slider
            // assignments from marking edits.
            loading = true;
            var p = Store.Current(editProfile);
            sGain.Value = p.Gain; sThresh.Value = p.Thresh; sRatio.Value = p.Ratio; sLev.Value = p.Leveler;
            sWidth.Value = p.Width; sShelf.Value = p.LowShelf; sBass.Value = p.BassAmt; sBassHz.Value = p.BassFreq;
            sHpf.Value = p.Hpf; sDialog.Value = p.Dialog; sAir.Value = p.Air;
            // The hint names the edited profile and the preset at index 6, the one SaveTune
            // selects.
            tuneHint.Text = L.F("tune.hint", K.ProfileNames[editProfile], Presets.Names[6]);
            loading = false;
        }

        void SaveTune()
        {
            // Cleared first so the debounce tick and the callers' dirty checks do not save the
            // same values again.
            tuneDirty = false;
            var p = new Params
            {
                Gain = sGain.Value, Thresh = sThresh.Value, Ratio = sRatio.Value, Leveler = sLev.Value,
                Width = sWidth.Value, LowShelf = sShelf.Value, BassAmt = sBass.Value, BassFreq = sBassHz.Value,
                Hpf = sHpf.Value, Dialog = sDialog.Value, Air = sAir.Value
            };
            // All eleven slider values go to the edited profile as its custom settings.
            Store.SetCustom(editProfile, p);
            app.Notify();
            // Only the tiles and description are updated here rather than calling RefreshAll,
            // which would reload the sliders.
            for (int i = 0; i < tiles.Length; i++) tiles[i].Selected = i == 6;
            presetDesc.Text = Presets.Descriptions[6];
        }

        // ---------- measure ----------
        void BuildMeasure(Panel p)
        {
            var card = Ui.Card(p, L.T("meas.title"), 24, 0, 692, 532);
            Ui.Label(card, L.T("meas.desc"), Theme.Body, Theme.Sub, 18, 42, 656, 66);
            mStart = Ui.Button(card, L.T("meas.start"), true, 18, 116, 190, 38);
            mStart.Click += (s, e) => StartMeasure();
            mProg = Ui.Label(card, "", Theme.Body, Theme.Text, 222, 116, 452, 38);
            mProg.Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak;
            chart = new EqChart { Bounds = new Rectangle(18, 168, 656, 262), BackColor = Theme.Card };
            card.Controls.Add(chart);
            mSwitch = new Switch { Label = L.T("meas.switch"), Hint = L.T("meas.switch.h"), Bounds = new Rectangle(18, 442, 440, 46), BackColor = Theme.Card };
            // Room correction is read and written under profile 0 whatever profile the header
            // shows.
            mSwitch.Changed += (s, e) => { Store.SetRoom(0, null, mSwitch.Checked); chart.CorrectionOn = mSwitch.Checked; chart.Invalidate(); app.Notify(); };
            card.Controls.Add(mSwitch);
            mClear = Ui.Button(card, L.T("meas.clear"), false, 474, 448, 200, 36);
            mClear.Click += (s, e) =>
            {
                // Clearing stores ten zero values with correction off; LoadMeasure then finds no
                // non-zero value and disables the switch and clear button.
                Store.SetRoom(0, new double[10], false);
                chart.Result = null;
                mProg.Color = Theme.Text;
                mProg.Text = L.T("meas.cleared");
                LoadMeasure();
            };
        }

        void LoadMeasure()
        {
            bool on;
            double[] c = Store.GetRoom(0, out on);
            chart.Correction = c;
            chart.CorrectionOn = on;
            chart.Invalidate();
            // A curve counts as present when any value exceeds 0.01 in magnitude; an all-zero
            // curve after clearing does not.
            bool has = c.Any(v => Math.Abs(v) > 0.01);
            mSwitch.Checked = on;
            mSwitch.Enabled = has;
            mClear.Enabled = has;
            // Only fills an empty progress label, so error and completion messages stay visible.
            if (!measuring && string.IsNullOrEmpty(mProg.Text)) mProg.Text = has ? L.T("meas.has") : L.T("meas.none");
        }

        void StartMeasure()
        {
            if (measuring) return;
            // Stops before any state changes when Store reports it cannot write, leaving the
            // buttons enabled.
            if (!Store.Writable) { mProg.Text = L.T("meas.cantwrite"); return; }
            measuring = true;
            mStart.Enabled = false;
            mClear.Enabled = false;
            mSwitch.Enabled = false;
            // measuring is set first so this call stops the analyser for the length of the
            // measurement.
            UpdateSpectrumRun();
            mProg.Color = Theme.Text;
            mProg.Text = L.T("meas.prep");

            // The measurement runs off the UI thread; progress text and the final result are
            // queued back with BeginInvoke, and calls that fail once the form is gone are
            // swallowed.
            var th = new System.Threading.Thread(() =>
            {
                MeasureResult res = null;
                string err = null;
                try { res = SpeakerMeasure.Run(msg => { try { BeginInvoke(new Action(() => mProg.Text = msg)); } catch { } }); }
                catch (Exception ex) { err = ex.Message; }
                try { BeginInvoke(new Action(() => MeasureDone(res, err))); } catch { }
            });
            // A background thread does not keep the process alive if the window or app closes
            // mid-measurement.
            th.IsBackground = true;
            // The worker runs in a multithreaded apartment.
            th.SetApartmentState(System.Threading.ApartmentState.MTA);
            th.Start();
        }

        /// <summary>
        /// Runs on the UI thread; the switch and clear button are re-enabled through LoadMeasure
        /// only if a curve exists.
        /// </summary>
        void MeasureDone(MeasureResult r, string err)
        {
            measuring = false;
            mStart.Enabled = true;
            app.Notify();
            // On failure the message is shown in the error colour and the stored correction stays
            // untouched.
            if (err != null)
            {
                mProg.Color = Theme.Bad;
                mProg.Text = err;
                LoadMeasure();
                UpdateSpectrumRun();
                return;
            }
            // A successful run stores its correction with correction switched on.
            Store.SetRoom(0, r.Correction, true);
            chart.Result = r;
            mProg.Color = Theme.Cyan;
            // Results not based on a raw microphone signal get an extra approximate note.
            mProg.Text = L.T("meas.done") + (r.RawMic ? "" : " " + L.T("meas.approx"));
            LoadMeasure();
            UpdateSpectrumRun();
        }

        // ---------- hotkeys ----------
        void BuildKeys(Panel p)
        {
            var card = Ui.Card(p, L.T("keys.title"), 24, 0, 692, 444);
            Ui.Label(card, L.T("keys.hint"), Theme.Small, Theme.Sub, 18, 42, 656, 40);
            var names = Prefs.ActionNames;
            for (int i = 0; i < 5; i++)
            {
                int idx = i;
                // Rows are 58 apart: action 4 sits at y 326.
                int y = 94 + i * 58;
                Ui.Label(card, names[i], Theme.Body, Theme.Text, 18, y + 10, 266, 24).Flags = TextFormatFlags.EndEllipsis;
                hk[i] = new HotkeyBox { Bounds = new Rectangle(290, y, 236, 42), BackColor = Theme.Card };
                hk[i].ComboChanged += (s, e) => KeyChanged(idx);
                card.Controls.Add(hk[i]);
                hkState[i] = Ui.Label(card, "", Theme.Small, Theme.Sub, 540, y, 140, 42);
                hkState[i].Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak;
            }
            var def = Ui.Button(card, L.T("keys.defaults"), false, 18, 390, 220, 36);
            // Defaults are restored, re-registered, then shown with their registration state.
            def.Click += (s, e) => { Prefs.ResetHotkeys(); app.RegisterHotkeys(); LoadKeys(); };
        }

        /// <summary>
        /// A non-zero combination may belong to one action only: any other action holding it is set
        /// to 0 and named in a warning. Setting 0 clears without checking others.
        /// </summary>
        void KeyChanged(int idx)
        {
            int want = hk[idx].Combo;
            string moved = null;
            if (want != 0)
                for (int i = 0; i < 5; i++)
                    if (i != idx && Prefs.GetHotkey((HotkeyAction)i) == want)
                    {
                        Prefs.SetHotkey((HotkeyAction)i, 0);
                        moved = L.F("keys.moved", Prefs.ActionNames[i]);
                    }
            Prefs.SetHotkey((HotkeyAction)idx, want);
            // Re-registration after every change refreshes app.HotkeyFailed, which LoadKeys reads.
            app.RegisterHotkeys();
            LoadKeys();
            // The moved warning replaces the status only when registration succeeded; a failure
            // keeps the taken message.
            if (moved != null && !hk[idx].Conflict) { hkState[idx].Text = moved; hkState[idx].Color = Theme.Warn; }
        }

        void LoadKeys()
        {
            for (int i = 0; i < 5; i++)
            {
                hk[i].Combo = Prefs.GetHotkey((HotkeyAction)i);
                bool failed = app.HotkeyFailed[i];
                hk[i].Conflict = failed;
                hk[i].Invalidate();
                // Status per action: unset when the combination is 0, otherwise taken if
                // registration failed, else ready.
                hkState[i].Text = hk[i].Combo == 0 ? L.T("keys.unset") : (failed ? L.T("keys.taken") : L.T("keys.ready"));
                hkState[i].Color = hk[i].Combo == 0 ? Theme.Sub : (failed ? Theme.Bad : Theme.Cyan);
            }
        }

        // ---------- settings ----------
        void BuildSettings(Panel p)
        {
            var gen = Ui.Card(p, L.T("set.general"), 24, 0, 692, 204);
            swAuto = new Switch { Label = L.T("set.autostart"), Hint = L.T("set.autostart.h"), Bounds = new Rectangle(18, 44, 656, 48), BackColor = Theme.Card };
            // Each switch writes its preference directly on change.
            swAuto.Changed += (s, e) => Prefs.AutoStart = swAuto.Checked;
            gen.Controls.Add(swAuto);
            swOsd = new Switch { Label = L.T("set.osd"), Hint = L.T("set.osd.h"), Bounds = new Rectangle(18, 96, 656, 48), BackColor = Theme.Card };
            swOsd.Changed += (s, e) => Prefs.Osd = swOsd.Checked;
            gen.Controls.Add(swOsd);
            Ui.Label(gen, L.T("set.lang"), Theme.Body, Theme.Text, 22, 160, 300, 24);
            bLang = Ui.Button(gen, "", false, 474, 154, 200, 36);
            bLang.Click += (s, e) => LanguageMenu();

            var hc = Ui.Card(p, L.T("set.health"), 24, 216, 692, 140);
            health = Ui.Label(hc, "", Theme.Body, Theme.Text, 18, 42, 656, 44);
            var fix = Ui.Button(hc, L.T("set.repair"), true, 18, 92, 220, 36);
            fix.Click += (s, e) => app.Repair(this);
            var rm = Ui.Button(hc, L.T("set.remove"), false, 252, 92, 200, 36);
            rm.Danger = true;
            rm.Click += (s, e) => app.Uninstall();

            var ab = Ui.Card(p, L.T("set.about"), 24, 368, 692, 164);
            Ui.Label(ab, "Talrotix " + K.Version + "  ·  © 2026 Talrotix. " + L.T("rights") + "\n" + L.T("set.about.text") + "\n" + L.F("set.log", System.IO.Path.Combine(K.LogDir, "apo.log")), Theme.Small, Theme.Sub, 18, 42, 656, 116);
        }

        void LanguageMenu()
        {
            var m = new ContextMenuStrip { Renderer = new DarkRenderer(), ShowImageMargin = false, ShowCheckMargin = true, Font = Theme.Body };
            foreach (var l in L.All)
            {
                string code = l.Code;
                // The handler passes this item's language code to the app.
                var it = new ToolStripMenuItem(l.Name, null, (s, e) => app.SetLanguage(code));
                // The current language is checked in the list.
                it.Checked = code == L.Code;
                it.ForeColor = Theme.Text;
                m.Items.Add(it);
            }
            // Once closed, the menu is released after the click has been handled.
            m.Closed += (s, e) => m.BeginInvoke(new Action(m.Dispose));
            m.Show(bLang, new Point(0, bLang.Height));
        }

        void LoadSettings()
        {
            swAuto.Checked = Prefs.AutoStart;
            swOsd.Checked = Prefs.Osd;
            var l = L.All.FirstOrDefault(x => x.Code == L.Code);
            // Falls back to the raw code when the current language is not in the list.
            bLang.Text = l == null ? L.Code : l.Name;

            bool inst = Health.Installed;
            // ChainOk is only queried when the install check passes.
            bool ok = inst && Health.ChainOk();
            var st = EngineStatus.Read();
            // Checked in order: not installed, broken chain, active, idle.
            if (!inst) { health.Text = L.T("set.notinst"); health.Color = Theme.Bad; }
            else if (!ok) { health.Text = L.T("set.broken"); health.Color = Theme.Warn; }
            else if (st.Active) { health.Text = L.T("set.ok.active"); health.Color = Theme.Cyan; }
            else { health.Text = L.T("set.ok.idle"); health.Color = Theme.Cyan; }
        }

        /// <summary>
        /// Reloads the settings page only while it is visible; the header is refreshed in every
        /// case.
        /// </summary>
        public void ReloadSettings()
        {
            if (page == 4) LoadSettings();
            UpdateStatus();
        }
    }
}
