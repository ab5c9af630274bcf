using System;
using System.Windows.Forms;

namespace SesGuclendirici {
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            Theme.InitDpi();
            Localizer.Init();
            // Kurulum programı: --install <log> --lang X --setlang X --autostart 0|1
            if (Array.IndexOf(args, "--install") >= 0) return Install.Run(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Windows ile açılışta (--tray) yalnız tepsi ikonu, elle açılışta pencere de
            Application.Run(new TrayApp(Array.IndexOf(args, "--tray") < 0));
            return 0;
        }
    }
}
