/*
 * Holds a room measurement's per-band frequencies, levels and reliability flags, plus a ten-value
 * correction.
 */
namespace SesGuclendirici {
    /// <summary>Oda ölçümünün sonucu; SpeakerMeasure doldurur.</summary>
    internal sealed class MeasureResult {
        public double[] BandHz, ResponseDb;
        public bool[] Reliable;
        public bool RawMic;
        public double[] Correction = new double[10];
    }
}
