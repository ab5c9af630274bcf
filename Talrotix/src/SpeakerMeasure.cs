/*
 * Measures a room's frequency response in three steps. First it generates a fixed, reproducible
 * pink-noise stimulus and plays it as an in-memory WAV on the default render device. While it
 * plays, the microphone captures it, after a stretch of ambient sound has been recorded. It then
 * compares band powers of stimulus, recording and ambient to produce a normalised response,
 * per-band reliability flags and clamped correction gains for the bands in K.RoomHz.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using K = SesGuclendirici.AppConstants;
using L = SesGuclendirici.Localizer;

namespace SesGuclendirici
{
    // Speaker room measurement: plays pink noise, records it with the microphone
    // and derives per-band room corrections.
    internal static class SpeakerMeasure
    {
        public static readonly double[] Bands = {
            160,200,250,315,400,500,630,800,1000,1250,1600,2000,2500,3150,4000,5000,
            6300,8000,10000,12500 };

        public static MeasureResult Run(Action<string> progress)
        {
            // The device object is released in the finally block whether or not the form-factor
            // check throws.
            var device = Devices.Default(EDataFlow.Render);
            try
            {
                int formFactor = Devices.FormFactor(device);
                string name = Devices.Name(device);
                // headphones give no room response
                if (formFactor == 3 || formFactor == 5)
                    throw new Exception(L.F("err.headphones", name));
            }
            finally { Marshal.ReleaseComObject(device); }
            // The stimulus is 7 s at 48 kHz. The capture schedule below (1.2 s discarded, then 4.5
            // s recorded) ends before the stimulus does, so recording stops while the noise is
            // still playing.
            int total = 336000;   // 7 s, 48 kHz
            var noise = new float[total];
            // A fixed seed gives the same noise on every run, so the stimulus band powers are
            // repeatable.
            var rng = new Random(12345);
            double l1 = 0, l2 = 0, l3 = 0, l4 = 0, l5 = 0, l6 = 0, bprev = 0, sumSq = 0;
            for (int i = 0; i < total; i++)
            {
                double white = rng.NextDouble() * 2 - 1;
                // The six leaky states plus the direct and one-sample-delayed white terms tilt the
                // spectrum downward with frequency. The squared sum is kept for the RMS
                // normalisation below.
                l1 = 0.99886 * l1 + white * 0.0555179;
                l2 = 0.99332 * l2 + white * 0.0750759;
                l3 = 0.96900 * l3 + white * 0.1538520;
                l4 = 0.86650 * l4 + white * 0.3104856;
                l5 = 0.55000 * l5 + white * 0.5329522;
                l6 = -0.7616 * l6 - white * 0.0168980;
                double p = l1 + l2 + l3 + l4 + l5 + l6 + bprev + white * 0.5362;
                bprev = white * 0.115926;
                noise[i] = (float)p;
                sumSq += p * p;
            }
            // Scales the noise to an RMS of 10^-0.8 (about 0.158, i.e. -16 dBFS).
            double stim = Math.Pow(10.0, -0.8) / Math.Sqrt(sumSq / total);   // -16 dBFS RMS
            int gap = 14400;
            for (int i = 0; i < total; i++)
                noise[i] = (float)(noise[i] * stim * Math.Min(1.0, Math.Min(i, total - 1 - i) / (double)gap));
            byte[] wav = MakeWav(noise, 48000);

            // Store.Enabled is switched off for the measurement and restored in the finally block,
            // even on failure.
            bool prevStore = Store.Enabled;
            var micLog = new List<float>();
            var noiseLog = new List<float>();
            AudioCapture mic = null;
            SoundPlayer player = null;
            try
            {
                Store.Enabled = false;
                try { mic = AudioCapture.Open(false, true); }
                catch (COMException ex)
                {
                    if (ex.ErrorCode == unchecked((int)0x80070005))   // E_ACCESSDENIED
                        throw new Exception(L.T("err.micdenied"));
                    throw new Exception(L.F("err.micopen", ex.Message));
                }
                progress(L.T("meas.amb"));
                // 1.2 s of ambient-only capture gives the noise floor that SNR and reliability are
                // judged against.
                Collect(mic, micLog, 1200);
                progress(L.T("meas.play"));
                player = new SoundPlayer(new MemoryStream(wav));
                player.Play();   // asynchronous: capture keeps running while it plays
                // The first 1.2 s after starting playback is polled but thrown away, which skips
                // the fade-in and the playback start-up.
                Collect(mic, null, 1200);
                Collect(mic, noiseLog, 4500);
                player.Stop();
            }
            finally
            {
                if (player != null) player.Dispose();
                if (mic != null) mic.Dispose();
                Store.Enabled = prevStore;
            }
            progress(L.T("meas.calc"));
            int fs = mic.Rate;
            // Samples 96000 to 144000 are seconds 2 to 3 of the stimulus, well clear of both
            // fades.
            double[] sound = BandMs(noise, 96000, 144000, 48000);                        // middle section of the stimulus
            double[] rec   = BandMs(noiseLog.ToArray(), 0, noiseLog.Count, fs);          // capture while playing
            double[] amb  = BandMs(micLog.ToArray(), 0, micLog.Count, fs);               // ambient capture
            double noiseMs = noiseLog.Count > 0 ? noiseLog.Average(v => (double)v * v) : 0;
            double ambMs = micLog.Count > 0 ? micLog.Average(v => (double)v * v) : 0;
            if (noiseMs < 1e-10)
                throw new Exception(L.T("err.micsilent"));
            // The SNR uses broadband mean squares. The 1e-15 term avoids division by zero when the
            // ambient capture is silent or empty.
            double snr = 10 * Math.Log10(noiseMs / (ambMs + 1e-15));
            if (snr < 6)
                throw new Exception(L.F("err.snr", snr.ToString("0")));
            var r = new MeasureResult { BandHz = Bands, ResponseDb = new double[Bands.Length],
                Reliable = new bool[Bands.Length], RawMic = mic.Raw };
            for (int i = 0; i < Bands.Length; i++)
            {
                // Response is recorded band power over stimulus band power in dB. A band is marked
                // reliable only when the recording exceeds the ambient level in that band by more
                // than 10 dB. Bands that BandMs skipped have zero power in both, which gives 0 dB
                // and so counts as unreliable.
                r.ResponseDb[i] = 10 * Math.Log10((rec[i] + 1e-20) / (sound[i] + 1e-20));
                r.Reliable[i] = 10 * Math.Log10((rec[i] + 1e-20) / (amb[i] + 1e-20)) > 10;
            }
            var good = Enumerable.Range(0, Bands.Length)
                .Where(i => r.Reliable[i] && Bands[i] >= 400 && Bands[i] <= 4000).ToList();
            // At least 4 of the 11 bands from 400 to 4000 Hz must be reliable. Their mean response
            // becomes the 0 dB reference.
            if (good.Count < 4)
                throw new Exception(L.T("err.unreliable"));
            double refV = good.Average(i => r.ResponseDb[i]);
            for (int i = 0; i < Bands.Length; i++) r.ResponseDb[i] -= refV;
            // three-band smoothing over reliable bands, centre band weighted double
            var smooth = new double[Bands.Length];
            for (int i = 0; i < Bands.Length; i++)
            {
                double acc = 0, w = 0;
                for (int j = i - 1; j <= i + 1; j++)
                    if (j >= 0 && j < Bands.Length && r.Reliable[j])
                    {
                        double cw = (j == i) ? 2 : 1;
                        acc += r.ResponseDb[j] * cw;
                        w += cw;
                    }
                // With all three bands reliable, the result is (a + 2b + c) / 4. An unreliable
                // centre band is still smoothed from its reliable neighbours, and a band with no
                // reliable band in reach gets 0.
                smooth[i] = w > 0 ? acc / w : 0;
            }
            // room correction: -0.6 x smoothed response, limited to -6..+3 dB,
            // no boost in the bass and at most +2 dB at the top band
            for (int i = 0; i < 10; i++)
            {
                // A room frequency missing from Bands, or an unreliable band, leaves that
                // Correction entry untouched.
                int k = Array.IndexOf(Bands, K.RoomHz[i]);
                if (k >= 0 && r.Reliable[k])
                {
                    // Example: smoothed +4 dB gives -2.4. Smoothed -8 dB gives 4.8, which is
                    // capped at 3, or set to 0 if the band is at or below 200 Hz.
                    double t = -0.6 * smooth[k];
                    if (t > 3) t = 3;
                    if (t < -6) t = -6;
                    if (K.RoomHz[i] <= 200 && t > 0) t = 0;
                    if (K.RoomHz[i] >= 12500 && t > 2) t = 2;
                    r.Correction[i] = Math.Round(t, 1);
                }
            }
            return r;
        }

        private static void Collect(AudioCapture mic, List<float> sink, int ms)
        {
            // Each pass sleeps 15 ms and then drains whatever the capture has buffered. With a
            // null sink, the samples are polled only to be discarded.
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Thread.Sleep(15);
                if (sink != null) mic.Poll(s => sink.Add(s));
                else mic.Poll(s => { });
            }
        }

        // Two cascaded band-pass biquads per band, windowed band power.
        // dB ratios are what matters.
        private static double[] BandMs(float[] x, int start, int count, int fs)
        {
            var p = new double[Bands.Length];
            if (count <= 0) return p;
            for (int bi = 0; bi < Bands.Length; bi++)
            {
                double f = Bands[bi];
                // bands near the capture Nyquist are skipped
                if (f > fs * 0.45) continue;
                double w = 2 * Math.PI * f / fs;
                double q = 4.32;
                // Band-pass coefficients normalised by a0, with a peak gain of one. The two
                // identical stages below run in transposed direct form, with z1/z2 holding the
                // first stage's state and z3/z4 the second's.
                double alpha = Math.Sin(w) / (2 * q);
                double cosw = Math.Cos(w);
                double a0 = 1 + alpha;
                double b0 =  alpha / a0;
                double b2 = -alpha / a0;
                double a1 = -2 * cosw / a0;
                double a2 = (1 - alpha) / a0;
                double z1 = 0, z2 = 0, z3 = 0, z4 = 0;
                double acc = 0;
                int n = 0;
                for (int i = start; i < start + count && i < x.Length; i++)
                {
                    double v1 = b0 * x[i] + z1;
                    z1 = -a1 * v1 + z2;
                    z2 = b2 * x[i] - a2 * v1;
                    double v2 = b0 * v1 + z3;
                    z3 = -a1 * v2 + z4;
                    z4 = b2 * v1 - a2 * v2;
                    // At 48 kHz the first 2400 filtered samples are left out, so the filter
                    // ring-up does not bias the power. Input shorter than that yields 0.
                    if (i - start > fs / 20)     // 50 ms transient skip
                    {
                        acc += v2 * v2;
                        n++;
                    }
                }
                p[bi] = n > 0 ? acc / n : 0;
            }
            return p;
        }

        private static byte[] MakeWav(float[] mono, int fs)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            int n = mono.Length;
            bw.Write(new byte[] { 0x52, 0x49, 0x46, 0x46 });
            // Sizes count 4 bytes per mono sample, because each sample is written to two 16-bit
            // channels.
            bw.Write(36 + n * 4);
            bw.Write(new byte[] { 0x57, 0x41, 0x56, 0x45, 0x66, 0x6D, 0x74, 0x20 });
            // Format fields: tag 1 (integer PCM), 2 channels, the sample rate, byte rate fs*4,
            // block align 4, and 16 bits per sample.
            bw.Write(16); bw.Write((short)1); bw.Write((short)2);
            bw.Write(fs); bw.Write(fs * 4); bw.Write((short)4); bw.Write((short)16);
            bw.Write(new byte[] { 0x64, 0x61, 0x74, 0x61 });
            bw.Write(n * 4);
            foreach (float f in mono)
            {
                // 16-bit stereo, same sample on both channels
                var sh = (short)Math.Max(-32767f, Math.Min(32767f, f * 32767f));
                bw.Write(sh); bw.Write(sh);
            }
            bw.Flush();
            return ms.ToArray();
        }
    }
}
