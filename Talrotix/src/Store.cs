/*
 * Reads and writes engine settings in the registry under Health.Root, with one subkey per profile.
 * Reads fall back to defaults and clamp integers when a value is missing, mistyped or unreadable,
 * and writes fail silently. Apply stores preset and level, then writes the resolved parameters as
 * one semicolon-joined string. SetCustom goes through Apply, so both leave Params recomputed.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace SesGuclendirici {
    /// <summary>Motorun ayarları: HKLM\SOFTWARE\SesGuclendirici (profil başına Profile0 / Profile1).</summary>
    internal static class Store {
        static RegistryKey Open(string sub, bool write) {
            // A null sub selects the root itself; write mode creates missing keys, while read mode
            // returns null for them.
            string path = sub == null ? Health.Root : Health.Root + "\\" + sub;
            return write ? Registry.LocalMachine.CreateSubKey(path) : Registry.LocalMachine.OpenSubKey(path);
        }

        static object Get(string sub, string name) {
            try { using (var k = Open(sub, false)) return k == null ? null : k.GetValue(name); }
            catch { return null; }
        }

        // Yazılamıyorsa sessizce geçer; arayüz Writable'a bakar.
        static void Set(string sub, string name, object v) {
            try { using (var k = Open(sub, true)) k.SetValue(name, v); }
            catch { }
        }

        static string P(int profile) { return "Profile" + profile; }
        /// <summary>
        /// Only DWORD values (boxed int) count. For example, Level 7 clamps to 3, and a string
        /// value gives the default.
        /// </summary>
        static int Int(object v, int min, int max, int def) { return v is int ? Math.Max(min, Math.Min(max, (int)v)) : def; }

        public static bool Enabled {
            get { return Int(Get(null, "Enabled"), 0, 1, 1) == 1; }
            set { Set(null, "Enabled", value ? 1 : 0); }
        }

        public static bool Writable {
            // Probes access by opening the root for writing; access denied or any other failure
            // reports false.
            get { try { using (var k = Open(null, true)) return k != null; } catch { return false; } }
        }

        public static int GetPreset(int profile) { return Int(Get(P(profile), "Preset"), 0, 6, 0); }
        public static int GetLevel(int profile) { return Int(Get(P(profile), "Level"), 0, 3, 1); }

        /// <summary>Geçerli değerler: ön ayarın o seviyedeki hali ya da özel (6) için kaydedilenler.</summary>
        public static Params Current(int profile) {
            int preset = GetPreset(profile);
            // Custom values apply only with preset 6 and only when exactly 11 numbers parse.
            // Otherwise Presets.Get is used, which has no row for 6 and falls back to row 0.
            double[] c = preset == 6 ? Nums(Get(P(profile), "Custom"), 11) : null;
            return c != null ? new Params(c) : Presets.Get(preset, GetLevel(profile));
        }

        /// <summary>Ön ayarı ve seviyeyi kaydeder; motorun okuduğu Params değerini de yazar.</summary>
        public static void Apply(int profile, int preset, int level) {
            Set(P(profile), "Preset", preset);
            Set(P(profile), "Level", level);
            // Written last because Current reads Preset and Level back from the registry; if those
            // writes silently failed, Params reflects the older stored values.
            Set(P(profile), "Params", Join(Current(profile).ToArray()));
        }

        public static void SetCustom(int profile, Params p) {
            Set(P(profile), "Custom", Join(p.ToArray()));
            // Custom must be stored before Apply so that Current picks it up; the profile's
            // current level is kept.
            Apply(profile, 6, GetLevel(profile));
        }

        /// <summary>10 bantlık oda düzeltmesi; yoksa sıfırlar.</summary>
        public static double[] GetRoom(int profile, out bool on) {
            on = Int(Get(P(profile), "RoomOn"), 0, 1, 0) == 1;
            // A missing or wrongly sized Room value yields ten zeros.
            return Nums(Get(P(profile), "Room"), 10) ?? new double[10];
        }

        /// <summary>values null ise kayıtlı değerler korunur, yalnız açık/kapalı yazılır.</summary>
        public static void SetRoom(int profile, double[] values, bool on) {
            if (values != null) Set(P(profile), "Room", Join(values));
            Set(P(profile), "RoomOn", on ? 1 : 0);
        }

        /// <summary>
        /// Round-trip format with invariant culture keeps values exact and dot-separated in any
        /// locale, matching what Nums parses.
        /// </summary>
        static string Join(double[] a) { return string.Join(";", a.Select(x => x.ToString("R", CultureInfo.InvariantCulture))); }

        static double[] Nums(object v, int n) {
            var s = v as string;
            if (s == null) return null;
            // Any unparsable element or a wrong count gives null; e.g. "1;2" with n=10.
            try { var a = s.Split(';').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray(); return a.Length == n ? a : null; }
            catch { return null; }
        }
    }
}
