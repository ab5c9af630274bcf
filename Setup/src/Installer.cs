/*
 * Performs the install from the setup executable. It unpacks the embedded app, plus the engine DLL
 * for the native processor, into a fresh temp folder and closes any running copy. It then runs the
 * unpacked app with --install, so the app itself installs and writes a log. On success it saves
 * the language and auto-start choices, and it removes the temp folder in every case. It also
 * provides OS and architecture checks, a post-install launch and the license text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SesGuclendirici
{
    static class Installer
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

        public static bool WindowsOk()
        {
            // Only a readable major version of 10 or more passes. A missing key or a non-integer
            // value fails, while any exception lets setup proceed.
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    return k != null && k.GetValue("CurrentMajorVersionNumber") is int major && major >= 10;
            }
            catch { return true; }
        }

        /// <summary>Yerel işlemci mimarisini döndürür (arm64, x64 ya da x86).</summary>
        public static string NativeArch()
        {
            ushort m, n;
            try
            {
                // The native machine value reports the real processor even when this process runs
                // emulated. If the call fails, throws or returns an unmapped value, the
                // environment variables below decide.
                if (IsWow64Process2(Process.GetCurrentProcess().Handle, out m, out n))
                {
                    if (n == 0xAA64) return "arm64";
                    if (n == 0x8664) return "x64";
                    if (n == 0x014C) return "x86";
                }
            }
            catch { }
            // PROCESSOR_ARCHITEW6432 exists only for a 32-bit process on a 64-bit OS, so it is
            // read first; anything unrecognised, including an empty value, becomes x64.
            string a = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            return a == "ARM64" ? "arm64" : (a == "X86" ? "x86" : "x64");
        }

        /// <summary>Uygulama daha önce kurulmuş mu.</summary>
        public static bool WasInstalled()
        {
            return Health.InstalledVersion != null;
        }

        static void Extract(string res, string path)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(res))
            {
                if (s == null) throw new FileNotFoundException(res);
                using (var f = File.Create(path)) s.CopyTo(f);
            }
        }

        static void CloseRunningApp()
        {
            // First asks the running app to quit by signalling its named event and allows it 1.2
            // s. It then kills any process still running under either name, waiting up to 4 s for
            // each. Every failure is ignored.
            try { using (var ev = EventWaitHandle.OpenExisting(@"Local\SesGuclendirici_v2_Cik")) ev.Set(); Thread.Sleep(1200); }
            catch { }
            foreach (string n in new string[] { "Talrotix", "SesGuclendirici" })
                foreach (Process p in Process.GetProcessesByName(n))
                {
                    try { p.Kill(); p.WaitForExit(4000); } catch { }
                    p.Dispose();
                }
        }

        /// <summary>Uygulamayı kurulum kipinde çalıştırır; çıkış kodunu döndürür.</summary>
        public static int Run(string lang, bool autoStart, out string log)
        {
            // Eight hex characters from a new GUID give each run its own folder, so separate runs
            // do not share files.
            string work = Path.Combine(Path.GetTempPath(), "TalrotixSetup_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(work);
                string app = Path.Combine(work, "Talrotix.exe");
                Extract("payload.app.exe", app);
                // The DLL resource is chosen by NativeArch, for example payload.arm64.dll on an
                // ARM64 machine, and it is always saved under the same file name.
                Extract("payload." + NativeArch() + ".dll", Path.Combine(work, "TalrotixEngine.dll"));
                CloseRunningApp();

                string installLog = Path.Combine(work, "install.txt");
                // Double quotes are stripped from the language code so it cannot end the quoted
                // argument early; a null code becomes an empty quoted string.
                string quotedLang = "\"" + (lang ?? "").Replace("\"", "") + "\"";
                var psi = new ProcessStartInfo(app, "--install \"" + installLog + "\" --lang " + quotedLang + " --setlang " + quotedLang + " --autostart " + (autoStart ? "1" : "0"))
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = work };
                int rc;
                using (var pr = Process.Start(psi)) { pr.WaitForExit(); rc = pr.ExitCode; }
                log = File.Exists(installLog) ? File.ReadAllText(installLog) : "";
                // Keeps a copy of the log, with timestamp, version and exit code, directly in the
                // temp folder, because the work folder is deleted in finally.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "Talrotix_setup.log"), DateTime.Now + "  " + AppConstants.Version + "  rc=" + rc + "\r\n" + log); } catch { }
                if (rc != 0) return rc;
                try
                {
                    Prefs.Language = lang;
                    Prefs.AutoStart = autoStart;
                    // Initialized = 1 is written under the current user's key only after a
                    // successful install; errors here do not change the returned 0.
                    using (RegistryKey u = Registry.CurrentUser.CreateSubKey(@"Software\SesGuclendirici"))
                        u.SetValue("Initialized", 1, RegistryValueKind.DWord);
                }
                catch { }
                return 0;
            }
            catch (Exception e) { log = e.Message; return 1; }
            finally { try { Directory.Delete(work, true); } catch { } }
        }

        public static void Launch()
        {
            // Starts the installed app through explorer.exe with the quoted path as its argument;
            // if that fails, it starts the app directly and ignores any error.
            try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + AppConstants.ExePath + "\"") { UseShellExecute = false }); }
            catch { try { Process.Start(AppConstants.ExePath); } catch { } }
        }

        /// <summary>Gömülü lisans metni (Türkçe ya da İngilizce).</summary>
        public static string Eula()
        {
            string want = Localizer.Code == "tr" ? "tr" : "en";
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("eula." + want + ".txt"))
            using (var rd = new StreamReader(s, Encoding.UTF8))
                return rd.ReadToEnd().Replace("{app}", "Talrotix").Replace("{ver}", AppConstants.Version)
                                     .Replace("{copy}", "© 2026 Talrotix. All rights reserved.").Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
    }
}
