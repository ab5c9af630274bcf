using System;
using System.IO;

namespace SesGuclendirici
{
    /// <summary>İki programın ortak sabitleri.</summary>
    static class AppConstants
    {
        /// <summary>Ürün sürümü (kayıt, kurulum günlüğü, lisans metni, pencereler).</summary>
        public const string Version = "2.1.0";

        /// <summary>Oda düzeltmesinin 10 bandı; her biri SpeakerMeasure.Bands içinde olmalı.</summary>
        public static readonly double[] RoomHz = { 200, 315, 500, 800, 1250, 2000, 3150, 5000, 8000, 12500 };

        /// <summary>Hoparlör, kulaklık.</summary>
        public static string[] ProfileNames { get { return Localizer.Arr("profile", 2); } }

        /// <summary>Kurulu Talrotix.exe (Program Files\Talrotix).</summary>
        public static string ExePath { get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "Talrotix", "Talrotix.exe"); } }

        /// <summary>Motorun apo.log ve durum dosyasını yazdığı klasör (ProgramData\Talrotix).</summary>
        public static string LogDir { get { return Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? "", "Talrotix"); } }
    }
}
