/*
 * Tests global hotkeys in two ways: the test registers a combination itself so the app's
 * registration collides, and it feeds hotkey messages straight into the app's hidden hotkey
 * window. The second test walks the level, preset, power and open actions in order. Each step
 * relies on the state the previous one left in Store and on the panel singleton.
 */
using System;
using System.Windows.Forms;
using Xunit;
using static SesGuclendirici.Tests.Env;

namespace SesGuclendirici.Tests
{
    /// <summary>Global hotkeys: registration through user32 and the WM_HOTKEY actions.</summary>
    public class HotkeyTests : IDisposable
    {
        TrayApp app;

        public HotkeyTests() { Reset(); }
        public void Dispose() { if (app != null) app.ExitThread(); }

        static void Hotkey(TrayApp app, HotkeyAction a)
        {
            var win = F<NativeWindow>(app, "hkWin");
            // 0x0312 is WM_HOTKEY. The app's hotkey id is the action's enum value plus one, and
            // calling WndProc directly runs the handler synchronously.
            var m = Message.Create(win.Handle, 0x0312, (IntPtr)((int)a + 1), IntPtr.Zero);
            Call(win, "WndProc", m);
        }

        [Fact]
        public void TakenCombinationIsReportedOnKeysPage()
        {
            // another program holds Ctrl+Alt+T
            var other = new IntPtr(0x7777);
            Assert.True(Native.RegisterHotKey(other, 1, Prefs.MOD_CTRL | Prefs.MOD_ALT, (int)Keys.T));
            try
            {
                app = new TrayApp(false);
                // Only index 0 fails: that is the Toggle combination the test holds, while the
                // other four register.
                Assert.Equal(new[] { true, false, false, false, false }, app.HotkeyFailed);
                app.ShowWindow(3);
                var f = F<MainForm>(app, "form");
                Assert.True(F<HotkeyBox[]>(f, "hk")[0].Conflict);
                Assert.Equal(Localizer.T("keys.taken"), F<Label2[]>(f, "hkState")[0].Text);
                Assert.Equal(Localizer.T("keys.ready"), F<Label2[]>(f, "hkState")[1].Text);
                // the program's own combinations are held now: a second holder is refused
                Assert.False(Native.RegisterHotKey(other, 2, Prefs.MOD_CTRL | Prefs.MOD_ALT, (int)Keys.P));
            }
            finally { Native.UnregisterHotKey(other, 1); }
            // Once the test's own registration is released, registering again succeeds for Toggle.
            app.RegisterHotkeys();
            Assert.False(app.HotkeyFailed[0]);
        }

        [Fact]
        public void HotkeyMessagesRunTheirActionsWithThePanel()
        {
            app = new TrayApp(false);
            Store.Apply(0, 0, 1);
            Hotkey(app, HotkeyAction.LevelUp);
            Assert.Equal(2, Store.GetLevel(0));
            // The panel is a single static instance, read directly to check what it shows.
            var osd = (Osd)typeof(Osd).GetField("inst", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.True(osd.Visible);
            Assert.Equal(2, F<int>(osd, "level"));
            Assert.Equal(Presets.Levels[2], F<string>(osd, "title"));

            Hotkey(app, HotkeyAction.NextPreset);
            Assert.Equal(1, Store.GetPreset(0));
            Assert.Equal(Presets.Names[1], F<string>(osd, "title"));
            // A preset announcement shows no level, stored as -1.
            Assert.Equal(-1, F<int>(osd, "level"));

            Hotkey(app, HotkeyAction.Toggle);
            Assert.False(Store.Enabled);
            Assert.Equal(Theme.G.Power, F<Theme.G>(osd, "glyph"));

            // with the panel switched off the action still runs, without the panel
            osd.Hide();
            Prefs.Osd = false;
            Hotkey(app, HotkeyAction.LevelDown);
            Assert.Equal(1, Store.GetLevel(0));
            Assert.False(osd.Visible);

            Hotkey(app, HotkeyAction.Open);
            Assert.True(F<MainForm>(app, "form").Visible);
        }
    }
}
