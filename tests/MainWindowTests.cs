/*
 * Drives the main window through its controls as a user would, with a wiped registry and a new
 * TrayApp for each test. Open shows a page and pumps messages so the form is built. Controls are
 * found through F by field name or through FindButton by visible text, and input goes through the
 * Env helpers. The assertions then read back Store and Prefs, checking both what the window shows
 * and what was saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static SesGuclendirici.Tests.Env;

namespace SesGuclendirici.Tests
{
    /// <summary>The main window's jobs, driven as a user drives them.</summary>
    public class MainWindowTests : IDisposable
    {
        TrayApp app;

        public MainWindowTests() { Reset(); app = new TrayApp(false); }
        /// <summary>
        /// Reloads English because the settings test switches the language to Turkish.
        /// </summary>
        public void Dispose() { app.ExitThread(); Localizer.Load("en"); }

        MainForm Open(int page) { app.ShowWindow(page); Pump(50); return F<MainForm>(app, "form"); }

        /// <summary>
        /// Collects every text a control could show: its Text, its public string and string[]
        /// fields (a null array counts as empty), and the same for every child, recursively.
        /// </summary>
        static IEnumerable<string> Texts(Control c)
        {
            yield return c.Text;
            foreach (var f in c.GetType().GetFields())
            {
                if (f.FieldType == typeof(string)) yield return (string)f.GetValue(c);
                if (f.FieldType == typeof(string[])) foreach (string s in (string[])f.GetValue(c) ?? new string[0]) yield return s;
            }
            foreach (Control k in c.Controls) foreach (string s in Texts(k)) yield return s;
        }

        [Fact]
        public void WindowDrawsEveryPageWithItsTexts()
        {
            var f = Open(0);
            var nav = F<NavItem[]>(f, "nav");
            for (int i = 0; i < 5; i++)
            {
                Click(nav[i]);
                Assert.Equal(i, f.Page);
                // Drawing to a bitmap makes every control on the page paint, so each page is
                // exercised as it is displayed.
                using (var bmp = new Bitmap(f.Width, f.Height)) f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                // Localizer.T returns the key itself when a text is missing. Any string shaped
                // like a dotted lowercase key, such as nav.home, therefore means an untranslated
                // text.
                var raw = Texts(f).Where(s => s != null && Regex.IsMatch(s, @"^[a-z0-9]+(\.[a-z0-9]+)+$")).ToList();
                Assert.Empty(raw);
            }
            // painted-only texts and the tray menu
            foreach (string k in new[] { "app.tagline", "chart.resp", "chart.corr", "hk.press", "hk.needmod", "hdr.notinstalled" })
                Assert.NotEqual(k, Localizer.T(k));
            // Tray menu items are checked for a leading lowercase word and dot, the start of a raw
            // key.
            Assert.All(F<NotifyIcon>(app, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>(), it => Assert.DoesNotMatch(@"^[a-z]+\.", it.Text ?? ""));
        }

        [Fact]
        public void HomeSelectsPresetLevelAndProfileAndKeepsThem()
        {
            var f = Open(0);
            var tiles = F<Tile[]>(f, "tiles");
            Click(tiles[2]);
            Assert.Equal(2, Store.GetPreset(0));
            Assert.True(tiles[2].Selected && !tiles[0].Selected);
            Assert.Equal(Presets.Descriptions[2], F<Label2>(f, "presetDesc").Text);
            var level = F<Segmented>(f, "levelSeg");
            // At 7/8 of the width, the click lands in the fourth of four segments, which is level
            // 3.
            MouseClick(level, level.Width * 7 / 8);
            Assert.Equal(3, Store.GetLevel(0));

            var prof = F<Segmented>(f, "profileSeg");
            // At 3/4 of the width, the click picks the second of two profiles. That profile still
            // has preset 0, hence tile 0.
            MouseClick(prof, prof.Width * 3 / 4);
            Assert.True(tiles[0].Selected);
            Click(tiles[5]);
            Assert.Equal(5, Store.GetPreset(1));
            Assert.Equal(2, Store.GetPreset(0));

            // restart: the window opens on the active profile (speakers here) with what was stored
            app.ExitThread();
            app = new TrayApp(false);
            f = Open(0);
            Assert.True(F<Tile[]>(f, "tiles")[2].Selected);
            Assert.Equal(3, F<Segmented>(f, "levelSeg").Selected);
        }

        [Fact]
        public void PowerButtonAndTrayMenuSwitchTheEngine()
        {
            var f = Open(0);
            Assert.True(Store.Enabled);
            Click(F<PowerButton>(f, "power"));
            Pump(100);
            Assert.False(Store.Enabled);
            Assert.Equal(Localizer.T("hdr.off"), F<Label2>(f, "hTitle").Text);
            // Same compares references, so the tray must use the very icon instance that
            // Ui.TrayIcon returns for that state.
            Assert.Same(Ui.TrayIcon(false), F<NotifyIcon>(app, "tray").Icon);

            F<ToolStripMenuItem>(app, "onItem").PerformClick();
            Pump(100);
            Assert.True(Store.Enabled);
            Assert.Equal(Localizer.T("hdr.on"), F<Label2>(f, "hTitle").Text);
            Assert.Same(Ui.TrayIcon(true), F<NotifyIcon>(app, "tray").Icon);
        }

        [Fact]
        public void TuneSavesCustomAfterDragAndResets()
        {
            Store.Apply(0, 1, 2);
            var f = Open(1);
            var gain = F<Slider>(f, "sGain");
            Assert.Equal(Presets.Get(1, 2).Gain, gain.Value);
            // Pressing and releasing at x 12 moves the gain; the save does not happen on release.
            Call(gain, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 12, 50, 0));
            Call(gain, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 12, 50, 0));
            Assert.Equal(1, Store.GetPreset(0));   // not before the short delay
            Pump(400);
            // After 400 ms the drag is saved as preset 6: the new gain plus the remaining values
            // of the preset it started from.
            Assert.Equal(6, Store.GetPreset(0));
            Assert.Equal(gain.Value, Store.Current(0).Gain);
            Assert.Equal(Presets.Get(1, 2).Air, Store.Current(0).Air);
            Assert.True(F<Tile[]>(f, "tiles")[6].Selected);

            // The reset button is found by its text, which names preset 0.
            var reset = FindButton(f, Localizer.F("tune.reset", Presets.Names[0]));
            Click(reset);
            Assert.Equal(0, Store.GetPreset(0));
            Assert.Equal(Presets.Get(0, 2).Gain, gain.Value);
        }

        /// <summary>
        /// Depth-first search for the first FlatButton whose text matches exactly. Returns null
        /// when none does.
        /// </summary>
        static FlatButton FindButton(Control c, string text)
        {
            foreach (Control k in c.Controls)
            {
                if (k is FlatButton && k.Text == text) return (FlatButton)k;
                var b = FindButton(k, text);
                if (b != null) return b;
            }
            return null;
        }

        [Fact]
        public void SettingsSwitchesPersistAndLanguageRebuildsWindow()
        {
            var f = Open(4);
            // A click at x 5 toggles a switch: autostart goes from off to on, and the panel goes
            // from on to off.
            MouseClick(F<Switch>(f, "swAuto"), 5);
            Assert.True(Prefs.AutoStart);
            MouseClick(F<Switch>(f, "swOsd"), 5);
            Assert.False(Prefs.Osd);
            Assert.Equal(Localizer.T("set.notinst"), F<Label2>(f, "health").Text);
            string english = F<NavItem[]>(f, "nav")[0].Text;

            Assert.Contains(Localizer.All, p => p.Code == "tr" && p.Name == "Türkçe");
            // Changing the language replaces the form. The old form is disposed, and the new one
            // opens on the same page with its settings read back from Prefs.
            app.SetLanguage("tr");
            var f2 = F<MainForm>(app, "form");
            Assert.NotSame(f, f2);
            Assert.True(f.IsDisposed);
            Assert.Equal(4, f2.Page);
            Assert.Equal("tr", Prefs.Language);
            Assert.NotEqual(english, F<NavItem[]>(f2, "nav")[0].Text);
            Assert.Equal(Localizer.T("set.notinst"), F<Label2>(f2, "health").Text);
            Assert.True(F<Switch>(f2, "swAuto").Checked);
            Assert.False(F<Switch>(f2, "swOsd").Checked);
        }

        [Fact]
        public void KeysStoreMoveClearAndRestore()
        {
            var f = Open(3);
            var hk = F<HotkeyBox[]>(f, "hk");
            var state = F<Label2[]>(f, "hkState");
            // Combos keep the modifier flags in the upper 16 bits and the key code in the lower
            // 16, so Ctrl+Alt+K is ctrlAlt | (int)Keys.K.
            int ctrlAlt = (Prefs.MOD_CTRL | Prefs.MOD_ALT) << 16;
            MouseClick(hk[0], 5);
            Key(hk[0], Keys.K | Keys.Control | Keys.Alt);
            Assert.Equal(ctrlAlt | (int)Keys.K, Prefs.GetHotkey(HotkeyAction.Toggle));
            Assert.Equal(Localizer.T("keys.ready"), state[0].Text);

            // a letter alone is refused
            MouseClick(hk[0], 5);
            Key(hk[0], Keys.J);
            Assert.Equal(ctrlAlt | (int)Keys.K, Prefs.GetHotkey(HotkeyAction.Toggle));

            int next = Prefs.GetHotkey(HotkeyAction.NextPreset);
            // Giving Toggle the combination NextPreset holds moves it: Toggle takes it, NextPreset
            // is cleared to 0, and both rows report the change.
            Key(hk[0], (Keys)(next & 0xFFFF) | Keys.Control | Keys.Alt);
            Assert.Equal(next, Prefs.GetHotkey(HotkeyAction.Toggle));
            Assert.Equal(0, Prefs.GetHotkey(HotkeyAction.NextPreset));
            Assert.Equal(Localizer.F("keys.moved", Prefs.ActionNames[3]), state[0].Text);
            Assert.Equal(Localizer.T("keys.unset"), state[3].Text);

            MouseClick(hk[1], 5);
            // Delete clears the LevelUp combination to 0.
            Key(hk[1], Keys.Delete);
            Assert.Equal(0, Prefs.GetHotkey(HotkeyAction.LevelUp));

            Click(FindButton(f, Localizer.T("keys.defaults")));
            Assert.Equal(ctrlAlt | (int)Keys.Up, Prefs.GetHotkey(HotkeyAction.LevelUp));
            Assert.Equal(ctrlAlt | (int)Keys.P, Prefs.GetHotkey(HotkeyAction.NextPreset));
            Assert.Equal(ctrlAlt | (int)Keys.P, hk[3].Combo);
        }
    }
}
