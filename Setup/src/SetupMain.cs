/*
 * Entry point. In silent mode it checks the OS and installs without UI, returning the installer's
 * exit code. Otherwise it shows the wizard, and a named mutex allows only one wizard per session.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace SesGuclendirici
{
    static class SetupMain
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool silent = false;
            foreach (string a in args)
                if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/S") || a.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                    silent = true;

            Localizer.Init();
            if (silent)
            {
                // Exit code 5 means an unsupported Windows version in both modes.
                if (!Installer.WindowsOk()) { return 5; }
                string log;
                // A fresh silent install turns auto-start on.
                bool auto = Installer.WasInstalled() ? Prefs.AutoStart : true; // yükseltmede mevcut açılış tercihi korunur
                return Installer.Run(Localizer.Code, auto, out log);
            }

            Theme.InitDpi();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!Installer.WindowsOk())
            {
                MessageBox.Show(Localizer.T("setup.reqwin"), Localizer.T("setup.title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 5;
            }

            bool first;
            using (new Mutex(true, @"Local\SesGuclendirici_Setup", out first))
            {
                // A second instance exits with 0 without showing anything.
                if (!first) return 0;
                Application.Run(new Wizard());
            }
            return 0;
        }
    }
}
