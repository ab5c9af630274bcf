/*
 * Runs the tray-resident application. It owns the notify icon and its menu, at most one main
 * window, the global hotkeys and a named event that ends the message loop. Setting changes go
 * through Store and then Notify, which refreshes the icon, tooltip and menu check and raises
 * Changed for open windows. Hotkeys arrive on a hidden native window and act on the profile the
 * engine reports as playing, or on the one derived from the default output device when the engine
 * is idle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using K = SesGuclendirici.AppConstants;
using L = SesGuclendirici.Localizer;

namespace SesGuclendirici {
    /// <summary>Tepsi uygulaması: ikon ve menüsü, ana pencere, kısayollar.</summary>
    internal class TrayApp : ApplicationContext {
        const int WM_HOTKEY = 0x0312;
        readonly NotifyIcon tray = new NotifyIcon();
        readonly HotkeyWindow hkWin;
        readonly EventWaitHandle quit;
        ToolStripMenuItem onItem;
        MainForm form;

        public event EventHandler Changed;
        /// <summary>
        /// One flag per HotkeyAction index; true when a hotkey is configured but registration
        /// failed.
        /// </summary>
        public readonly bool[] HotkeyFailed = new bool[5];

        public TrayApp(bool showWindow) {
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowWindow(0); };
            BuildMenu();
            // Must follow BuildMenu, because Notify sets onItem.Checked.
            Notify();
            tray.Visible = true;
            // The hidden window's handle must exist before RegisterHotkeys passes it to the native
            // calls.
            hkWin = new HotkeyWindow(this);
            RegisterHotkeys();
            // Kurulum programı çalışan kopyayı bu olayla kapatır.
            var ui = new WindowsFormsSynchronizationContext();
            quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SesGuclendirici_v2_Cik");
            // Waits with no timeout (-1) and fires only once; the callback runs on a pool thread,
            // so ExitThread is marshalled through Post.
            ThreadPool.RegisterWaitForSingleObject(quit, (s, t) => ui.Post(_ => ExitThread(), null), null, -1, true);
            if (showWindow) ShowWindow(0);
        }

        void BuildMenu() {
            var m = new ContextMenuStrip { Renderer = new DarkRenderer(), ShowImageMargin = false, ShowCheckMargin = true, Font = Theme.Body };
            m.Items.Add(L.T("tray.open"), null, (s, e) => ShowWindow(0));
            onItem = new ToolStripMenuItem(L.T("tray.enabled"), null, (s, e) => Toggle(false));
            m.Items.Add(onItem);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(L.T("tray.exit"), null, (s, e) => ExitThread());
            foreach (ToolStripItem it in m.Items) it.ForeColor = Theme.Text;
            // On a language change the previous menu is disposed only after the new one is
            // attached.
            var old = tray.ContextMenuStrip;
            tray.ContextMenuStrip = m;
            if (old != null) old.Dispose();
        }

        public void ShowWindow(int page) {
            // A window is built only when none exists or the last one was disposed; an existing
            // window keeps its page, since page is used only at construction.
            if (form == null || form.IsDisposed) {
                var f = new MainForm(this, page);
                // Comparing against f stops an old window closing after SetLanguage from clearing
                // the newer one.
                f.FormClosed += (s, e) => { if (form == f) form = null; };
                form = f;
            }
            form.Show();
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
        }

        /// <summary>Varsayılan çıkış aygıtı kulaklık ya da kulaklıklı mikrofonsa 1, değilse 0.</summary>
        public int ActiveProfile {
            get {
                try {
                    var d = Devices.Default(EDataFlow.Render);
                    // Form factors 3 and 5 map to profile 1 and all others to 0; a failed device
                    // query also gives 0.
                    try { int formFactor = Devices.FormFactor(d); return formFactor == 3 || formFactor == 5 ? 1 : 0; }
                    finally { Marshal.ReleaseComObject(d); }
                } catch { return 0; }
            }
        }

        /// <summary>Tepsi ikonunu günceller ve pencerelere haber verir.</summary>
        public void Notify() {
            bool on = Store.Enabled;
            tray.Icon = Ui.TrayIcon(on);
            tray.Text = "Talrotix - " + (on ? L.T("hdr.on") : L.T("hdr.off"));
            onItem.Checked = on;
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        public void Toggle(bool osd) {
            // Inverts the stored flag; if the registry write fails, Notify shows the unchanged
            // state.
            Store.Enabled = !Store.Enabled;
            Notify();
            if (osd) Osd.Show(Theme.G.Power, Store.Enabled ? L.T("hdr.on") : L.T("hdr.off"), "Talrotix", -1);
        }

        public void SetLevel(int profile, int level, bool osd) {
            // Clamps to 0..3, so a level-up at 3 stays at 3 but still shows the OSD.
            level = Math.Max(0, Math.Min(3, level));
            // Keeps the profile's preset; Store.Apply rewrites Params for the new level.
            Store.Apply(profile, Store.GetPreset(profile), level);
            Notify();
            if (osd) Osd.Show(Theme.G.Speaker, Presets.Levels[level], K.ProfileNames[profile], level);
        }

        /// <summary>Dili kaydeder, metinleri yeniden yükler, pencereyi aynı sayfada yeniden kurar.</summary>
        public void SetLanguage(string code) {
            Prefs.Language = code;
            L.Load(code);
            BuildMenu();
            Notify();
            if (form != null && !form.IsDisposed) {
                int page = form.Page;
                var old = form;
                // Clearing form makes ShowWindow build a new window on the old page. That window
                // is moved to the old location before the old one closes.
                form = null;
                ShowWindow(page);
                form.Location = old.Location;
                old.Close();
            }
        }

        /// <summary>Tercihlerdeki kısayolları yeniden kaydeder; alınamayanlar HotkeyFailed'da.</summary>
        public void RegisterHotkeys() {
            // All five IDs are released first so changed or removed shortcuts do not stay bound;
            // each ID is the action index plus one.
            for (int i = 0; i < 5; i++) Native.UnregisterHotKey(hkWin.Handle, i + 1);
            for (int i = 0; i < 5; i++) {
                int c = Prefs.GetHotkey((HotkeyAction)i);
                // The high and low 16 bits go as the third and fourth arguments, e.g. 0x00020041
                // gives 2 and 0x41; zero means unset and is not a failure.
                HotkeyFailed[i] = c != 0 && !Native.RegisterHotKey(hkWin.Handle, i + 1, c >> 16, c & 0xFFFF);
            }
        }

        void OnHotkey(HotkeyAction a) {
            var st = EngineStatus.Read();
            // The engine's reported profile wins while its status file is fresh; otherwise the
            // default device decides.
            int p = st.Active ? st.Profile : ActiveProfile;
            switch (a) {
                case HotkeyAction.Toggle: Toggle(true); break;
                case HotkeyAction.LevelUp: SetLevel(p, Store.GetLevel(p) + 1, true); break;
                case HotkeyAction.LevelDown: SetLevel(p, Store.GetLevel(p) - 1, true); break;
                case HotkeyAction.NextPreset:
                    // Cycles through all seven presets, including custom 6, wrapping back to 0.
                    int n = (Store.GetPreset(p) + 1) % 7;
                    Store.Apply(p, n, Store.GetLevel(p));
                    Notify();
                    Osd.Show(Theme.PresetGlyph(n), Presets.Names[n], K.ProfileNames[p], -1);
                    break;
                case HotkeyAction.Open:
                    ShowWindow(0);
                    Osd.Show(Theme.G.Speaker, "Talrotix", Store.Enabled ? L.T("hdr.on") : L.T("hdr.off"), -1);
                    break;
            }
        }

        /// <summary>Kurulumu yeniden çalıştırır, sonra ayarlar sayfasını yeniler.</summary>
        public void Repair(MainForm f) {
            string log;
            f.Cursor = Cursors.WaitCursor;
            // Blocks the UI thread until the installer child exits; the wait cursor is the only
            // feedback.
            int rc = Install.Repair(out log);
            f.Cursor = Cursors.Default;
            if (rc != 0) MessageBox.Show(f, L.F("repair.failed", rc) + "\n\n" + log, "Talrotix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Settings reload even after a failure, since the child may have changed values before
            // it stopped.
            f.ReloadSettings();
        }

        /// <summary>Sorduktan sonra kurulumun yazdıklarını siler ve programı kapatır.</summary>
        public void Uninstall() {
            if (MessageBox.Show(L.T("remove.ask"), "Talrotix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The program quits right after removal, so no window keeps showing removed settings.
            Install.Remove();
            ExitThread();
        }

        protected override void ExitThreadCore() {
            // Hotkeys are released while hkWin's handle still exists; hiding the icon before
            // disposal clears it from the tray at once.
            for (int i = 0; i < 5; i++) Native.UnregisterHotKey(hkWin.Handle, i + 1);
            tray.Visible = false;
            tray.Dispose();
            if (form != null) form.Close();
            base.ExitThreadCore();
        }

        /// <summary>WM_HOTKEY iletilerini alan görünmez pencere.</summary>
        sealed class HotkeyWindow : NativeWindow {
            readonly TrayApp app;
            public HotkeyWindow(TrayApp app) { this.app = app; CreateHandle(new CreateParams { Caption = "Talrotix" }); }
            protected override void WndProc(ref Message m) {
                // Only IDs 1 to 5 are handled, mapped back to HotkeyAction by subtracting one;
                // every message still reaches the default procedure.
                if (m.Msg == WM_HOTKEY && (int)m.WParam >= 1 && (int)m.WParam <= 5) app.OnHotkey((HotkeyAction)((int)m.WParam - 1));
                base.WndProc(ref m);
            }
        }
    }
}
