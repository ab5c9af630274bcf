/*
 * Drives the room measurement and the live spectrum analyzer against the sound server that pactl
 * controls. Each test gets a fresh instance: the constructor clears stored settings, and Dispose
 * ends the tray app if the test created one. The measurement test polls the form's measuring flag
 * through the message loop. The spectrum test builds a WAV tone in memory, plays it, and samples
 * the analyzer while it sounds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using Xunit;
using static SesGuclendirici.Tests.Env;

namespace SesGuclendirici.Tests
{
    /// <summary>Room measurement and live spectrum on the stand-in sound card (stubs/soundcard.sh).</summary>
    public class AudioTests : IDisposable
    {
        /// <summary>
        /// Stays null when a test ends before creating the app, which is why Dispose checks it.
        /// </summary>
        TrayApp app;

        public AudioTests() { Reset(); }
        public void Dispose() { if (app != null) app.ExitThread(); }

        /// <summary>
        /// Runs pactl to completion and returns its trimmed standard output. Reading to the end
        /// before WaitForExit keeps a full pipe from blocking the child. For load-module, that
        /// output is the module index that is later passed to unload-module.
        /// </summary>
        static string Pactl(string args)
        {
            var p = Process.Start(new ProcessStartInfo("pactl", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o.Trim();
        }

        [Fact]
        public void MeasurePageShowsTheRoomResponse()
        {
            app = new TrayApp(false);
            app.ShowWindow(2);
            var f = F<MainForm>(app, "form");
            Click(F<FlatButton>(f, "mStart"));
            Assert.False(F<FlatButton>(f, "mStart").Enabled);
            // Polls at most 200 times with 100 ms of pumping, about 20 seconds, and stops as soon
            // as the form clears its measuring flag.
            for (int i = 0; i < 200 && F<bool>(f, "measuring"); i++) Pump(100);
            var chart = F<EqChart>(f, "chart");
            Assert.NotNull(chart.Result);
            Assert.True(F<FlatButton>(f, "mStart").Enabled);
            Assert.StartsWith(Localizer.T("meas.done"), F<Label2>(f, "mProg").Text);
            // the stand-in's loop is flat: every band reliable, response and corrections near zero
            Assert.All(chart.Result.Reliable, Assert.True);
            Assert.All(chart.Result.ResponseDb, db => Assert.InRange(db, -2, 2));
            bool on;
            Assert.Equal(chart.Result.Correction, Store.GetRoom(0, out on));
            // The room switch is enabled only when some correction exceeds 0.01 dB in magnitude,
            // so the two must agree.
            Assert.Equal(chart.Result.Correction.Any(c => Math.Abs(c) > 0.01), F<Switch>(f, "mSwitch").Enabled);
            Assert.True(Store.Enabled);
        }

        [Fact]
        public void HeadphonesAsDefaultOutputStopTheMeasurement()
        {
            // A null sink whose form factor is headphone. Making it the default moves the app to
            // profile 1 and makes the measurement refuse to run.
            string module = Pactl("load-module module-null-sink sink_name=phones 'sink_properties=\"device.description=Phones device.form_factor=headphone\"'");
            try
            {
                Pactl("set-default-sink phones");
                app = new TrayApp(false);
                Assert.Equal(1, app.ActiveProfile);
                var e = Assert.Throws<Exception>(() => SpeakerMeasure.Run(s => { }));
                Assert.Equal(Localizer.F("err.headphones", "Phones"), e.Message);
            }
            finally { Pactl("set-default-sink speakers"); Pactl("unload-module " + module); }
        }

        [Fact]
        public void SpectrumShowsAToneInItsBand()
        {
            int band = 18;
            // The tone frequency is 40·400^(band/27): band 0 is 40 Hz, band 27 is 16 kHz, and band
            // 18 is about 2171 Hz, which the assertions expect in band 18.
            double hz = 40 * Math.Pow(400, band / 27.0);
            var wav = new MemoryStream();
            var w = new BinaryWriter(wav);
            // Two seconds of mono 16-bit samples at 48 kHz: 96000 samples and 192000 data bytes.
            // The size fields in the header below are derived from n.
            int n = 48000 * 2;
            w.Write(0x46464952); w.Write(36 + n * 2); w.Write(0x45564157); w.Write(0x20746D66); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
            w.Write(0x61746164); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(16000 * Math.Sin(2 * Math.PI * hz * i / 48000)));
            wav.Position = 0;
            using (var an = new SpectrumAnalyzer())
            using (var player = new SoundPlayer(wav))
            {
                player.Play();
                // Thirty updates 33 ms apart cover about one second, well inside the two-second
                // tone.
                for (int i = 0; i < 30; i++) { System.Threading.Thread.Sleep(33); an.Update(); }
                Assert.Equal(band, Array.IndexOf(an.Levels, an.Levels.Max()));
                Assert.True(an.Levels[band] > 0.5 && an.Levels.Take(10).All(v => v < 0.2));
                Assert.True(an.Peak > 0.2);
                player.Stop();
            }
        }
    }
}
