using System;
using System.IO;
using Microsoft.Win32;

namespace SesGuclendirici
{
    /// <summary>Kurulumun durumu: --install kipinin yazdıklarını okur.</summary>
    static class Health
    {
        public const string Root = @"SOFTWARE\SesGuclendirici";
        /// <summary>Ses motorunun (APO) COM sınıfı.</summary>
        public const string EngineClsid = "{5E7B2C4A-8F1D-4B6E-9A3C-2D7F1E8B4C60}";
        public const string ClsidKey = @"SOFTWARE\Classes\CLSID\" + EngineClsid + @"\InprocServer32";
        public const string ApoKey = @"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\" + EngineClsid;

        public static string EnginePath { get { return Path.Combine(Path.GetDirectoryName(AppConstants.ExePath), "TalrotixEngine.dll"); } }

        /// <summary>Kurulu sürüm; kurulu değilse null.</summary>
        public static string InstalledVersion
        {
            get
            {
                try { using (var k = Registry.LocalMachine.OpenSubKey(Root)) { string v = k == null ? null : k.GetValue("Version") as string; return string.IsNullOrEmpty(v) ? null : v; } }
                catch { return null; }
            }
        }

        public static bool Installed { get { return InstalledVersion != null; } }

        /// <summary>Dosyalar yerinde ve motorun kaydı kurulu DLL'i gösteriyor.</summary>
        public static bool ChainOk()
        {
            try
            {
                using (var c = Registry.LocalMachine.OpenSubKey(ClsidKey))
                using (var a = Registry.LocalMachine.OpenSubKey(ApoKey))
                    return File.Exists(AppConstants.ExePath) && File.Exists(EnginePath) && a != null && c != null &&
                           string.Equals(c.GetValue("") as string, EnginePath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
