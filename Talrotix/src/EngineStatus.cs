/*
 * Reads the engine's status file into a new EngineStatus on each call. A missing, stale or
 * unreadable file gives an idle result with zeros.
 */
using System;
using System.IO;
using K = SesGuclendirici.AppConstants;

namespace SesGuclendirici {
    /// <summary>Motorun ses geçerken LogDir\status.txt'e yazdığı durum ("profile=0", "rate=48000", "channels=2").</summary>
    internal sealed class EngineStatus {
        public bool Active;
        public int Profile, Rate, Channels;

        public static EngineStatus Read() {
            var s = new EngineStatus();
            try {
                string f = Path.Combine(K.LogDir, "status.txt");
                // Motor dosyayı saniyede bir yeniler; 3 saniyeden eskisi boşta demek.
                if (!File.Exists(f) || (DateTime.Now - File.GetLastWriteTime(f)).TotalSeconds > 3) return s;
                foreach (string line in File.ReadAllLines(f)) {
                    string[] kv = line.Split('=');
                    int v;
                    // Skips any line that is not a single key=value pair with an integer value;
                    // unknown keys also pass through the switch unused.
                    if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out v)) continue;
                    switch (kv[0].Trim()) {
                        case "profile": s.Profile = v == 1 ? 1 : 0; break;
                        case "rate": s.Rate = v; break;
                        case "channels": s.Channels = v; break;
                    }
                }
                // Active depends only on a positive rate, so a file holding only profile=1 still
                // reads as idle.
                s.Active = s.Rate > 0;
            } catch { }
            return s;
        }
    }
}
