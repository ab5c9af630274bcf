using System;
using System.Runtime.InteropServices;

namespace SesGuclendirici {
    /// <summary>Win32/DWM olanı bir arada — sadece henüz .NET'te karşılığı olmayan şeyler.</summary>
    internal static class Native {
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr h, int id, int mods, int vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr h, int id);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr h);

        /// <summary>Koyu başlık çubuğu — bütün pencereler için tek satır.</summary>
        public static void DarkTitle(IntPtr h) {
            // The value is passed by reference as a 4-byte int, so size stays 4; 1 switches the
            // attribute on.
            int on = 1;
            DwmSetWindowAttribute(h, 20, ref on, 4);
        }
    }
}
