using System;
using L = SesGuclendirici.Localizer;

namespace SesGuclendirici {
    /// <summary>Motorun ayarları; aralıklar İnce Ayar kaydırıcılarınınki.</summary>
    internal class Params {
        public double Gain, Thresh, Ratio, Leveler, Width, LowShelf, BassAmt, BassFreq, Hpf, Dialog, Air;

        public Params() { }
        public Params(double[] a) {
            Gain = a[0]; Thresh = a[1]; Ratio = a[2]; Leveler = a[3]; Width = a[4]; LowShelf = a[5];
            BassAmt = a[6]; BassFreq = a[7]; Hpf = a[8]; Dialog = a[9]; Air = a[10];
        }
        public double[] ToArray() { return new[] { Gain, Thresh, Ratio, Leveler, Width, LowShelf, BassAmt, BassFreq, Hpf, Dialog, Air }; }
    }

    /// <summary>Yedi ön ayar (6 = özel) ve dört seviye.</summary>
    internal static class Presets {
        public static string[] Names => L.Arr("preset.name", 7);
        public static string[] Shorts => L.Arr("preset.short", 7);
        public static string[] Descriptions => L.Arr("preset.desc", 7);
        public static string[] Levels => L.Arr("level", 4);

        // Her ön ayarın en hafif (lo) ve en güçlü (hi) seviyesi; aradakiler doğrusal.
        // Gain Thresh Ratio Leveler Width LowShelf BassAmt BassFreq Hpf Dialog Air
        static readonly double[][] lo = {
            new double[] { 2, -18, 2, 0.2, 1.0, 0, 0.1, 100, 0, 0, 0 },
            new double[] { 2, -16, 1.5, 0.1, 1.1, 1, 0.2, 90, 0, 0, 1 },
            new double[] { 3, -20, 2, 0.3, 1.2, 1, 0.3, 80, 0, 1.5, 0.5 },
            new double[] { 3, -20, 2.5, 0.4, 0.9, -2, 0, 120, 80, 3, 0 },
            new double[] { 3, -18, 2, 0.3, 1.3, 1, 0.3, 110, 0, 1, 1 },
            new double[] { 4, -26, 4, 0.6, 1.0, -2, 0, 100, 60, 2, -1 } };
        static readonly double[][] hi = {
            new double[] { 8, -30, 4, 0.6, 1.2, 2, 0.4, 100, 0, 1, 1 },
            new double[] { 7, -26, 3, 0.4, 1.5, 4, 0.6, 90, 0, 0, 3 },
            new double[] { 10, -34, 5, 0.7, 1.6, 3, 0.7, 80, 0, 4, 1.5 },
            new double[] { 10, -34, 6, 0.9, 0.8, -4, 0, 120, 150, 7, 1 },
            new double[] { 9, -30, 4, 0.6, 1.8, 3, 0.7, 110, 0, 2, 2 },
            new double[] { 12, -38, 8, 1.0, 0.9, -4, 0, 100, 120, 4, -2 } };

        /// <summary>Ön ayarın o seviyedeki değerleri; özel ön ayarın kendi değerleri yoksa 0'ınkiler.</summary>
        public static Params Get(int preset, int level) {
            int p = preset >= 0 && preset < lo.Length ? preset : 0;
            double t = Math.Max(0, Math.Min(3, level)) / 3.0;
            var a = new double[11];
            for (int i = 0; i < 11; i++) a[i] = Math.Round(lo[p][i] + (hi[p][i] - lo[p][i]) * t, 2);
            return new Params(a);
        }
    }
}
