/*
 * Installs, repairs and removes the program. Run copies the exe and engine DLL from the working
 * directory into both the program folder and a setup cache. It then registers the engine class and
 * effect keys, stores version and language, sets autostart, writes the icon and runs a health
 * check, logging each step to the file given after --install. Repair starts the cached exe in that
 * same install mode and hands back its log. Remove undoes the registry entries, autostart and both
 * folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using K = SesGuclendirici.AppConstants;

namespace SesGuclendirici {
    /// <summary>--install kipi (kurulum programı çağırır), onarım ve kaldırma.</summary>
    internal static class Install {
        static string Dir => Path.GetDirectoryName(K.ExePath);
        /// <summary>Onarımın kaynağı: kurulan dosyaların bir kopyası.</summary>
        static string Cache => Path.Combine(K.LogDir, "setup");
        static readonly string[] Files = { "Talrotix.exe", "TalrotixEngine.dll" };

        static string Arg(string[] args, string name) {
            int i = Array.IndexOf(args, name);
            // Returns the argument after name, or null when name is absent or is the last
            // argument; e.g. {"--lang","tr"} gives "tr" for "--lang".
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>Çalışma klasöründeki iki dosyayı kurar; her adım günlüğe yazılır, 0 yalnız hepsi başarılıysa.</summary>
        public static int Run(string[] args) {
            string log = Arg(args, "--install"), lang = Arg(args, "--setlang");
            Localizer.Load(Arg(args, "--lang"));
            // Logging errors are swallowed, so a bad or null log path never aborts the install;
            // each line is prefixed with the local time.
            Action<string> step = s => { try { File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n"); } catch { } };
            try {
                string src = Environment.CurrentDirectory;
                step("source: " + src + ", target: " + Dir);
                // Both targets must exist before copying; CreateDirectory does nothing when they
                // already exist.
                foreach (string d in new[] { Dir, Cache }) Directory.CreateDirectory(d);
                foreach (string f in Files) {
                    string from = Path.Combine(src, f);
                    // A missing source file ends the run before any registration, though files
                    // handled earlier may already be copied.
                    if (!File.Exists(from)) throw new FileNotFoundException("missing " + from);
                    // Aynı içerik yeniden yazılmaz: onarım çalışan exe'nin üzerine kopyalamaz.
                    foreach (string d in new[] { Dir, Cache }) {
                        string to = Path.Combine(d, f);
                        // The comparison reads both files fully into memory; the target is
                        // replaced only when absent or different.
                        if (!File.Exists(to) || !File.ReadAllBytes(to).SequenceEqual(File.ReadAllBytes(from))) File.Copy(from, to, true);
                    }
                    step("copied " + f);
                }
                using (var c = Registry.LocalMachine.CreateSubKey(Health.ClsidKey)) { c.SetValue("", Health.EnginePath); c.SetValue("ThreadingModel", "Both"); }
                using (var a = Registry.LocalMachine.CreateSubKey(Health.ApoKey)) a.SetValue("FriendlyName", "Talrotix");
                step("engine registered: " + Health.EngineClsid);
                using (var k = Registry.LocalMachine.CreateSubKey(Health.Root)) {
                    k.SetValue("Version", K.Version);
                    if (!string.IsNullOrEmpty(lang)) k.SetValue("Language", lang);
                }
                step("version " + K.Version + ", language " + lang);
                Prefs.AutoStart = Arg(args, "--autostart") == "1";
                step("autostart " + Prefs.AutoStart);
                Ui.WriteIco(Path.Combine(Dir, "Talrotix.ico"));
                step("icon written");
                // Returns 0 only after the health check passes; any exception, including this one,
                // logs FAILED with its message and yields 1.
                if (!Health.ChainOk()) throw new Exception("health check failed");
                step("done");
                return 0;
            } catch (Exception e) {
                step("FAILED: " + e.Message);
                return 1;
            }
        }

        /// <summary>Kurulumu önbellekteki kopyadan yeniden çalıştırır; çıkış kodunu ve günlüğü verir.</summary>
        public static int Repair(out string log) {
            // A fresh temporary file receives the child's log; the finally block deletes it
            // whether or not the child ran.
            string logFile = Path.GetTempFileName();
            try {
                // The cached copy gets the current language as both --lang and --setlang, plus the
                // current autostart preference, so repair keeps these settings. Its working
                // directory is the cache, which Run then uses as its copy source.
                var psi = new ProcessStartInfo(Path.Combine(Cache, Files[0]), "--install \"" + logFile + "\" --lang " + Localizer.Code + " --setlang " + Localizer.Code + " --autostart " + (Prefs.AutoStart ? "1" : "0"))
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Cache };
                // Blocks until the child exits, then reads the log it wrote; a start or read
                // failure returns 1 with the exception message as the log.
                using (var p = Process.Start(psi)) { p.WaitForExit(); log = File.ReadAllText(logFile); return p.ExitCode; }
            } catch (Exception e) { log = e.Message; return 1; }
            finally { try { File.Delete(logFile); } catch { } }
        }

        /// <summary>Kurulumun yazdığı her şeyi siler: dosyalar, motor kaydı, sürüm, dil, açılış.</summary>
        public static void Remove() {
            // Passing false tolerates keys that are already missing; folder deletion errors are
            // ignored per folder, so one failure does not stop the other.
            Prefs.AutoStart = false;
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\CLSID\" + Health.EngineClsid, false);
            Registry.LocalMachine.DeleteSubKeyTree(Health.ApoKey, false);
            // CreateSubKey opens the root even if it is absent, and only these two values are
            // removed, so other settings under it remain.
            using (var k = Registry.LocalMachine.CreateSubKey(Health.Root)) { k.DeleteValue("Version", false); k.DeleteValue("Language", false); }
            foreach (string d in new[] { Dir, Cache }) try { Directory.Delete(d, true); } catch { }
        }
    }
}
