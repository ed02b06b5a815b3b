/*
 * Holds one spectrum's precursor values and its peaks in two linked forms: Peaks maps an integer
 * mass index from ChemicalUtils.CalculateIndex to intensity, and Masses keeps the same peaks as a
 * sorted set of masses. The copy constructor walks Masses and looks each index up in Peaks.
 * UpdateMasses rebuilds Masses from Peaks, so code that edits Peaks should call it before copying.
 * View is a fixed array of BINCOUNT bins spanning MINMZ to MAXMZ.
 */
using MSAna.Utils;
using System;
using System.Collections.Generic;

namespace MSAna.Core
{
    public class Spectrum
    {
        public int Scan { get; set; }
        public string Title { get; set; }
        public double RetentionTime { get; set; }
        public long spectrumID { get; set; }
        public int libraryID { get; set; }
        public double UnchargedPrecursor { get; set; }
        public double PrecursorMZ { get; set; }
        public short Charge { get; set; }

        public Dictionary<int, double> Peaks { get; set; }
        public SortedSet<double> Masses { get; set; }
        public ushort[] View { get; set; }// resulting view peaks / relative intensities.

        /// <summary>
        /// libraryID defaults to 1; every other value starts at zero or empty.
        /// </summary>
        public Spectrum()
        {
            Peaks = new Dictionary<int, double>();
            Masses = new SortedSet<double>();

            Scan = 0;
            UnchargedPrecursor = 0d;
            Charge = 0;
            PrecursorMZ = 0d;
            spectrumID = 0;
            libraryID = 1;
            Title = "";
            RetentionTime = 0d;
            View = new ushort[BINCOUNT];

        }
        public Spectrum(Spectrum currentSpectrum) {
            this.Scan = currentSpectrum.Scan;
            this.Title = currentSpectrum.Title;
            this.UnchargedPrecursor = currentSpectrum.UnchargedPrecursor;
            this.Charge = currentSpectrum.Charge;
            this.PrecursorMZ = currentSpectrum.PrecursorMZ;
            this.spectrumID = currentSpectrum.spectrumID;
            this.libraryID = currentSpectrum.libraryID;
            this.RetentionTime = currentSpectrum.RetentionTime;
            this.Peaks = new Dictionary<int, double>();
            this.Masses = new SortedSet<double>();
            // Peaks is rebuilt from Masses. Every mass must map through CalculateIndex to a key
            // present in Peaks, or the indexer throws KeyNotFoundException; peaks with no matching
            // mass are dropped.
            foreach (var peakMass in currentSpectrum.Masses)
            {
                int idx = ChemicalUtils.CalculateIndex(peakMass);
                this.Peaks.Add(idx, currentSpectrum.Peaks[idx]);
                this.Masses.Add(peakMass);
            }
            this.View = new ushort[BINCOUNT];
            // Throws if the source View is shorter than BINCOUNT; extra source entries are
            // ignored.
            Array.Copy(currentSpectrum.View, this.View,BINCOUNT);
        }

        /// <summary>
        /// Rebuilds Masses from the indices in Peaks, so that the two agree.
        /// </summary>
        public void UpdateMasses()
        {
            Masses = new SortedSet<double>();
            foreach (var index in Peaks.Keys)
            {
                // Recovers each mass as index / 10000, e.g. 5001234 gives 500.1234, so digits past
                // the fourth decimal are gone.
                Masses.Add(ChemicalUtils.CalculateMass(index));
            }
        }

        public static double BINWIDTH = 1d;
        public static double MINMZ = 200;
        public static double MAXMZ = 2000;
        /// <summary>
        /// Static initializers run in declaration order, so the three settings above are set first:
        /// (2000 - 200) / 1 gives 1800 bins. None of these fields is readonly, and BINCOUNT is not
        /// recomputed if the others change.
        /// </summary>
        public static int BINCOUNT = (int)Math.Ceiling((MAXMZ - MINMZ) / BINWIDTH);

    }
}
