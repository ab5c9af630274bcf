using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SesGuclendirici
{
    enum HotkeyAction { Toggle, LevelUp, LevelDown, NextPreset, Open }

    /// <summary>Kullanıcı tercihleri: HKCU\Software\SesGuclendirici.</summary>
    static class Prefs
    {
        public const int MOD_ALT = 1, MOD_CTRL = 2, MOD_SHIFT = 4, MOD_WIN = 8;
        const string Key = @"Software\SesGuclendirici", RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // Varsayılan kısayollar: Ctrl+Alt + T, yukarı, aşağı, P, O
        static readonly int[] defaults = {
            (MOD_CTRL | MOD_ALT) << 16 | (int)Keys.T, (MOD_CTRL | MOD_ALT) << 16 | (int)Keys.Up, (MOD_CTRL | MOD_ALT) << 16 | (int)Keys.Down,
            (MOD_CTRL | MOD_ALT) << 16 | (int)Keys.P, (MOD_CTRL | MOD_ALT) << 16 | (int)Keys.O };

        static object Get(string name)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue(name); }
            catch { return null; }
        }

        static void Set(string name, object v, RegistryValueKind kind)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, v, kind);
        }

        /// <summary>Localizer.Init'in okuduğu kullanıcı dili.</summary>
        public static string Language
        {
            get { return Get("Language") as string; }
            set { Set("Language", value, RegistryValueKind.String); }
        }

        /// <summary>Windows ile başlama: Run anahtarındaki Talrotix girdisi.</summary>
        public static bool AutoStart
        {
            get { try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("Talrotix") != null; } catch { return false; } }
            set
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (value) k.SetValue("Talrotix", "\"" + AppConstants.ExePath + "\" --tray");
                    else k.DeleteValue("Talrotix", false);
            }
        }

        /// <summary>Ekran paneli; varsayılan açık.</summary>
        public static bool Osd
        {
            get { object v = Get("Osd"); return !(v is int) || (int)v != 0; }
            set { Set("Osd", value ? 1 : 0, RegistryValueKind.DWord); }
        }

        /// <summary>Kombo = değiştiriciler &lt;&lt; 16 | tuş kodu; 0 = yok. Kayıt yoksa varsayılan.</summary>
        public static int GetHotkey(HotkeyAction a)
        {
            object v = Get("Hotkey." + a);
            return v is int ? (int)v : defaults[(int)a];
        }

        public static void SetHotkey(HotkeyAction a, int combo) { Set("Hotkey." + a, combo, RegistryValueKind.DWord); }

        public static void ResetHotkeys()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
                foreach (HotkeyAction a in Enum.GetValues(typeof(HotkeyAction))) k.DeleteValue("Hotkey." + a, false);
        }

        public static string[] ActionNames { get { return Localizer.Arr("hk.act", 5); } }

        public static string ComboText(int combo)
        {
            if (combo == 0) return Localizer.T("hk.none");
            int m = combo >> 16;
            Keys k = (Keys)(combo & 0xFFFF);
            string key = k >= Keys.D0 && k <= Keys.D9 ? ((int)k - (int)Keys.D0).ToString()
                : k == Keys.PageUp ? "PageUp" : k == Keys.PageDown ? "PageDown" : k == Keys.Enter ? "Enter" : k.ToString();
            return ((m & MOD_CTRL) != 0 ? "Ctrl + " : "") + ((m & MOD_ALT) != 0 ? "Alt + " : "") +
                   ((m & MOD_SHIFT) != 0 ? "Shift + " : "") + ((m & MOD_WIN) != 0 ? "Win + " : "") + key;
        }
    }
}
