/*
 * Holds translated UI strings as packs keyed by lowercase language code. Packs are built lazily on
 * first use from embedded lang.*.txt resources and then from .txt files in a lang folder beside
 * the executable. A file with the same code therefore overrides single keys of the embedded pack.
 * The current pack comes from a stored registry preference or the OS UI culture, and lookups fall
 * back to English, then to the key itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SesGuclendirici
{
    /// <summary>Çok dilli metin deposu. Diller exe'ye gömülüdür; exe yanındaki lang klasöründen de okunur.</summary>
    static class Localizer
    {
        static Dictionary<string, Pack> packs;
        /// <summary>
        /// cur is the active pack; en is the fallback that Ensure always creates, even if empty.
        /// </summary>
        static Pack cur, en;

        public sealed class Pack
        {
            public string Code, Name;
            public bool Rtl;
            public Dictionary<string, string> S;
        }

        public static bool Rtl { get { return cur != null && cur.Rtl; } }
        public static string Code { get { return cur == null ? "en" : cur.Code; } }

        public static void Init()
        {
            // The per-user Language value takes precedence over the machine-wide one; an empty or
            // non-string value counts as unset.
            string code = ReadReg(Microsoft.Win32.Registry.CurrentUser, @"Software\SesGuclendirici")
                ?? ReadReg(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\SesGuclendirici");
            Load(code ?? Detect());
        }

        static string ReadReg(Microsoft.Win32.RegistryKey root, string path)
        {
            try { using (var k = root.OpenSubKey(path)) { string s = k == null ? null : k.GetValue("Language") as string; return string.IsNullOrEmpty(s) ? null : s; } }
            catch { return null; }
        }

        /// <summary>İşletim sistemi arayüz dilinden başlangıç seçimi.</summary>
        public static string Detect()
        {
            Ensure();
            CultureInfo c = CultureInfo.CurrentUICulture;
            // Tries the full culture name first, then the two-letter language: for pt-BR it looks
            // for pt-br, then pt, and finally falls back to en.
            if (packs.ContainsKey(c.Name.ToLowerInvariant())) return c.Name.ToLowerInvariant();
            string two = c.TwoLetterISOLanguageName.ToLowerInvariant();
            return packs.ContainsKey(two) ? two : "en";
        }

        public static void Load(string code)
        {
            Ensure();
            code = (code ?? "en").ToLowerInvariant();
            // An unknown code selects English rather than leaving cur null.
            if (!packs.TryGetValue(code, out cur)) cur = en;
        }

        /// <summary>Dil seçim menüsünde gösterilen diller: İngilizce başta, gerisi ada göre sıralı.</summary>
        public static IEnumerable<Pack> All
        {
            // English sorts first because its sort key is the empty string; the rest sort by
            // display name, ignoring case.
            get { Ensure(); return packs.Values.OrderBy(p => p.Code == "en" ? "" : p.Name, StringComparer.Create(CultureInfo.InvariantCulture, true)); }
        }

        public static string T(string key)
        {
            // T may be called before Init and initializes on demand.
            if (cur == null) Init();
            string s;
            if (cur.S.TryGetValue(key, out s)) return s;
            if (en != null && en.S.TryGetValue(key, out s)) return s;
            return key;
        }

        public static string F(string key, params object[] a)
        {
            // If the text has malformed placeholders or too few arguments, the unformatted text is
            // returned instead of throwing.
            try { return string.Format(T(key), a); } catch { return T(key); }
        }

        /// <summary>prefix0 … prefixN-1 gibi art arda anahtarlar.</summary>
        public static string[] Arr(string prefix, int n)
        {
            var r = new string[n];
            for (int i = 0; i < n; i++) r[i] = T(prefix + i);
            return r;
        }

        // ---- yükleme ----
        static void Ensure()
        {
            if (packs != null) return;
            packs = new Dictionary<string, Pack>();
            Assembly a = Assembly.GetExecutingAssembly();
            foreach (string res in a.GetManifestResourceNames().Where(n => n.StartsWith("lang.") && n.EndsWith(".txt")))
            {
                using (Stream s = a.GetManifestResourceStream(res))
                using (var rd = new StreamReader(s, Encoding.UTF8))
                    Add(res.Substring(5, res.Length - 9), rd.ReadToEnd());
            }
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "*.txt"))
                        Add(Path.GetFileNameWithoutExtension(f), File.ReadAllText(f, Encoding.UTF8));
            }
            catch { }
            packs.TryGetValue("en", out en);
            if (en == null) { en = new Pack { Code = "en", Name = "English", S = new Dictionary<string, string>() }; packs["en"] = en; }
        }

        static void Add(string code, string text)
        {
            code = code.ToLowerInvariant();
            Pack p;
            if (!packs.TryGetValue(code, out p)) { p = new Pack { Code = code, Name = code, S = new Dictionary<string, string>() }; packs[code] = p; }
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // Lines take the form key=value. Blank lines, lines starting with # and lines with
                // no key before = are skipped. The keys @name and @rtl set the display name and
                // the right-to-left flag, and a later duplicate key overwrites an earlier one.
                if (line.Length == 0 || line.TrimStart().StartsWith("#")) continue;
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim();
                string val = line.Substring(i + 1).Trim();
                val = val.Replace("\\n", "\n").Replace("{app}", "Talrotix");
                if (key == "@name") p.Name = val;
                else if (key == "@rtl") p.Rtl = val == "1";
                else p.S[key] = val;
            }
        }
    }
}
