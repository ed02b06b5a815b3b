/*
 * Prepares spectra for comparison by dropping precursor-related and low-mass ion peaks, keeping
 * the most intense peaks per m/z window, rescaling intensities and summing them into bins. Masses
 * are kept in sorted sets of m/z values, while intensities sit in dictionaries keyed by
 * ChemicalUtils.CalculateIndex of each mass, so every mass handled needs an entry under its index.
 * preprocessSpectrum chains these steps on one Spectrum. PerformPeakMatching aligns a query
 * spectrum with a library spectrum into paired intensity vectors, and MatchPeak does every
 * tolerance lookup.
 */
using MSAna.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MSAna.Core
{
    public class SpectrumProcessingTools
    {
        /// <summary>
        /// Neutral masses of water and ammonia, divided by the charge in GetCulledMasses to give
        /// neutral-loss offsets.
        /// </summary>
        private static double H2O = ChemicalElement.AvailableE["H"].MonoMass * 2d + ChemicalElement.AvailableE["O"].MonoMass;
        private static double NH3 = ChemicalElement.AvailableE["N"].MonoMass + ChemicalElement.AvailableE["H"].MonoMass * 3d;
        private static double C13 = ChemicalElement.AvailableE["i"].MonoMass;

        /// <summary>
        /// Changes the given spectrum in place and returns the same object. Peaks is rebuilt from
        /// the already reduced Masses, so afterwards it holds only kept peaks, scaled against the
        /// largest original intensity, and View is binned from those.
        /// </summary>
        public static Spectrum preprocessSpectrum(Spectrum spectrum, Tolerance FragmentMassTolerance, int PickingDepthMax, int PickingDepthMin, double WindowSize, bool RemovePrecursorIons)
        {
            if (RemovePrecursorIons)
            {
                spectrum.Masses = GetCulledMasses(spectrum.Masses, spectrum.PrecursorMZ, spectrum.Charge, FragmentMassTolerance);
            }
            // Last() is the set for PickingDepthMax, which holds up to that many most intense
            // peaks per window; the smaller depths are discarded here.
            spectrum.Masses = GetPickedMasses(spectrum.Masses, spectrum.Peaks, out _, PickingDepthMax, PickingDepthMin, WindowSize).Last();
            spectrum.Peaks = GetNormalizedPeaks(spectrum.Peaks, spectrum.Masses);
            spectrum.View = PerformPeakBinning(spectrum);
            return spectrum;
        }

        /// <summary>
        /// Moves windows of WindowSize across the m/z range and keeps the PickingDepthMax most
        /// intense masses in each. It returns one set per depth j from PickingDepthMin to
        /// PickingDepthMax, each the union over all windows of that window's top-j masses, and
        /// reachableIntensities holds each set's summed intensity.
        /// </summary>
        public static List<SortedSet<double>> GetPickedMasses(SortedSet<double> masses, Dictionary<int, double> peaks, out List<double> reachableIntensities, int PickingDepthMax, int PickingDepthMin, double WindowSize)
        {
            List<SortedSet<double>> pickedMassesVector = new List<SortedSet<double>>();
            reachableIntensities = new List<double>();

            // Windows include both ends, so a mass lying exactly on a boundary falls into two
            // windows; adding it to a set twice has no effect.
            double currentMinimalMZ = masses.Min - .0001;

            int reachableDepth = PickingDepthMax;

            // Example: masses from 100 to 350 with WindowSize 100 give ceil(250.0001 / 100) = 3,
            // and the loop runs four windows starting at 99.9999, 199.9999, 299.9999 and 399.9999.
            int iterations = (int)Math.Ceiling((masses.Max - currentMinimalMZ) / WindowSize);
            for (int i = 0; i <= iterations; i++)
            {
                SortedSet<double> spectrumView = masses.GetViewBetween(currentMinimalMZ, currentMinimalMZ + WindowSize);

                // Keyed by intensity in ascending order, so Keys.Min() is the weakest kept peak;
                // masses sharing an intensity are listed in ascending m/z.
                SortedDictionary<double, List<double>> pickedMasses = new SortedDictionary<double, List<double>>();

                int reached = 0;
                foreach (var item in spectrumView)
                {
                    int currentIndex = ChemicalUtils.CalculateIndex(item);
                    // The first PickingDepthMax masses of the window are taken unconditionally;
                    // reached stops growing after that, so each later mass goes through the
                    // replacement branch.
                    if (reached < reachableDepth)
                    {
                        if (pickedMasses.ContainsKey(peaks[currentIndex]))
                        {
                            pickedMasses[peaks[currentIndex]].Add(item);
                        }
                        else
                        {
                            pickedMasses.Add(peaks[currentIndex], new List<double>() { item });
                        }
                        reached++;
                    }
                    else
                    {
                        // A later mass evicts the weakest kept mass only if it is strictly more
                        // intense, so on a tie the earlier mass stays; eviction drops the lowest
                        // m/z under the weakest intensity.
                        if (peaks[currentIndex] > pickedMasses.Keys.Min())
                        {
                            if (reached >= reachableDepth)
                            {
                                if (pickedMasses[pickedMasses.Keys.Min()].Count > 1)
                                {
                                    pickedMasses[pickedMasses.Keys.Min()].RemoveAt(0);
                                }
                                else
                                {
                                    pickedMasses.Remove(pickedMasses.Keys.Min());
                                }
                            }

                            if (pickedMasses.ContainsKey(peaks[currentIndex]))
                            {
                                pickedMasses[peaks[currentIndex]].Add(item);
                            }
                            else
                            {
                                pickedMasses.Add(peaks[currentIndex], new List<double>() { item });
                            }
                        }
                    }
                }

                int k = 0;
                // Slot k stands for depth PickingDepthMin + k; the first window creates the slots,
                // and later windows add to them.
                for (int j = PickingDepthMin; j <= PickingDepthMax; j++)
                {
                    if (pickedMassesVector.Count <= k)
                    {
                        pickedMassesVector.Add(new SortedSet<double>());
                        reachableIntensities.Add(0);
                    }

                    int z = 0;
                    // Walks from highest to lowest intensity until j masses are taken; z < j also
                    // stops partway through a list of equal intensities.
                    foreach (var key in pickedMasses.Keys.Reverse())
                    {
                        if (z >= j)
                        {
                            break;
                        }
                        foreach (var val in pickedMasses[key])
                        {
                            if (z < j)
                            {
                                pickedMassesVector[k].Add(val);
                                int currentIndex = ChemicalUtils.CalculateIndex(val);
                                reachableIntensities[k] += peaks[currentIndex];
                                z++;
                            }
                        }
                    }
                    k++;
                }
                currentMinimalMZ += WindowSize;
            }
            return pickedMassesVector;
        }

        /// <summary>
        /// Scales by 1000 over the largest value in the whole dictionary, including entries whose
        /// masses were removed. For example, a maximum of 5000 turns 250 into 50. Only indices of
        /// the given masses are kept.
        /// </summary>
        public static Dictionary<int, double> GetNormalizedPeaks(Dictionary<int, double> peaks, SortedSet<double> masses)
        {
            Dictionary<int, double> normalisedPeaks = new Dictionary<int, double>();
            double scale = 1000 / peaks.Values.Max();
            int currentIndex;
            foreach (var mass in masses)
            {
                currentIndex = ChemicalUtils.CalculateIndex(mass);
                normalisedPeaks.Add(currentIndex, peaks[currentIndex] * scale);
            }
            return normalisedPeaks;
        }

        /// <summary>
        /// Returns a copy without peaks matching, within tol, the precursor and its next three
        /// isotope peaks (each minus up to two water and two ammonia losses) or any ion in
        /// ChemicalUtils.LowMassIons. Matches are found in the unchanged input, so the input set is
        /// left as it was.
        /// </summary>
        public static SortedSet<double> GetCulledMasses(SortedSet<double> masses, double monoisotopicPrecursorMZ, int charge, Tolerance tol)
        {
            HashSet<double> remove = new HashSet<double>();

            SortedSet<double> newMasses = new SortedSet<double>(masses);

            int reach = 3;
            HashSet<double> lowmassions = new HashSet<double>();
            foreach (var item in ChemicalUtils.LowMassIons)
            {
                lowmassions.UnionWith(item.Value);
            }

            // Covers the monoisotopic precursor and three isotope peaks spaced C13 / charge apart;
            // at charge 2 the spacing is half the C13 mass. The neutral losses scale the same way.
            double h2o = H2O / charge;
            double nh3 = NH3 / charge;
            for (int i = 0; i < reach + 1; i++)
            {
                double targ = monoisotopicPrecursorMZ + i * C13 / charge;
                remove.UnionWith(MatchPeak(masses, targ, tol));
                remove.UnionWith(MatchPeak(masses, targ - h2o, tol));
                remove.UnionWith(MatchPeak(masses, targ - h2o * 2, tol));
                remove.UnionWith(MatchPeak(masses, targ - nh3, tol));
                remove.UnionWith(MatchPeak(masses, targ - nh3 * 2, tol));
                remove.UnionWith(MatchPeak(masses, targ - h2o - nh3, tol));
                remove.UnionWith(MatchPeak(masses, targ - h2o * 2 - nh3, tol));
                remove.UnionWith(MatchPeak(masses, targ - h2o - nh3 * 2, tol));
                remove.UnionWith(MatchPeak(masses, targ - h2o * 2 - nh3 * 2, tol));
                foreach (var item in lowmassions)
                {
                    remove.UnionWith(MatchPeak(masses, item, tol));
                }
            }
            foreach (var item in remove)
            {
                newMasses.Remove(item);
            }
            return newMasses;
        }

        /// <summary>
        /// Returns every mass between the tolerance bounds of targetMZ, nearest first, so First()
        /// is the closest match; a non-positive target or tolerance value gives an empty list.
        /// </summary>
        public static List<double> MatchPeak(SortedSet<double> pickedMZs, double targetMZ, Tolerance tolerance)
        {
            if (targetMZ <= 0 || tolerance.Value <= 0)
            {
                return new List<double>();
            }

            List<double> matchInfo = pickedMZs.GetViewBetween(ChemicalUtils.CalculateLowerBound(targetMZ, tolerance), ChemicalUtils.CalculateUpperBound(targetMZ, tolerance)).ToList();

            if (matchInfo.Count > 1)
            {
                matchInfo = matchInfo.OrderBy(x => Math.Abs(x - targetMZ)).ToList();
            }

            return matchInfo;
        }

        /// <summary>
        /// Builds index-aligned vectors in which position i of the returned library intensities
        /// pairs with position i of queryVector, and the mass lists follow the same positions.
        /// Library peaks are visited in ascending m/z, and each takes at most one query peak, which
        /// is then removed from queryCopy. Unpaired library peaks get 0 on the query side. With
        /// asymmetricalMatching, leftover query peaks are dropped; otherwise they are appended with
        /// 0 on the library side.
        /// </summary>
        public static List<double> PerformPeakMatching(SortedSet<double> qMasses, SortedSet<double> libraryMasses, Dictionary<int, double> queryPeaks, Dictionary<int, double> libraryPeaks, out List<double> queryVector, out List<double> queryVectorMasses, out List<double> libraryVectorMasses, Tolerance tol, bool asymmetricalMatching)
        {
            List<double> databasevector = new List<double>();
            SortedSet<double> queryCopy = new SortedSet<double>(qMasses);

            queryVector = new List<double>();
            queryVectorMasses = new List<double>();
            libraryVectorMasses = new List<double>();

            foreach (var DBmz in libraryMasses)
            {
                databasevector.Add(libraryPeaks[ChemicalUtils.CalculateIndex(DBmz)]);
                libraryVectorMasses.Add(DBmz);
                List<double> queries = MatchPeak(queryCopy, DBmz, tol);
                bool peakassigned = false;
                if (queries.Count > 0)
                {
                    foreach (var queryMZ in queries)
                    {
                        // Query peaks within tolerance on either side are tried, nearest first.
                        // A query peak goes to this library peak unless another library peak
                        // claims it as its own nearest match.
                        List<double> dbmz = MatchPeak(libraryMasses, queryMZ, tol);
                        // Example: library peaks 500.00 and 500.02 with a query at 500.015 in
                        // tolerance of both. At 500.00, the query's nearest library peak is
                        // 500.02, and that peak's nearest query is 500.015, so the query is
                        // skipped here and paired with 500.02 later.
                        if (dbmz.Count < 1)
                        {
                            peakassigned = true;
                        }
                        else if (dbmz.First() == DBmz)
                        {
                            peakassigned = true;
                        }
                        else if (MatchPeak(queryCopy, dbmz.First(), tol).First() != queryMZ)
                        {
                            peakassigned = true;
                        }

                        if (peakassigned)
                        {
                            queryVector.Add(queryPeaks[ChemicalUtils.CalculateIndex(queryMZ)]);
                            queryVectorMasses.Add(queryMZ);
                            queryCopy.Remove(queryMZ);
                            break;
                        }
                    }
                }
                if (!peakassigned)
                {
                    queryVector.Add(0);
                    queryVectorMasses.Add(0);
                }
            }
            if (asymmetricalMatching)
            {
                return databasevector;
            }
            foreach (var Qmz in queryCopy)
            {
                queryVector.Add(queryPeaks[ChemicalUtils.CalculateIndex(Qmz)]);
                queryVectorMasses.Add(Qmz);
                databasevector.Add(0d);
                libraryVectorMasses.Add(0);
            }
            return databasevector;
        }

        /// <summary>
        /// Writes the 10 most intense peaks of each 100-wide window as mass (four decimals), tab,
        /// stored intensity (two decimals).
        /// </summary>
        public static string GetCleanedPeakString(Spectrum spectrum)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in GetPickedMasses(spectrum.Masses, spectrum.Peaks, out _, 10, 1, 100d).Last())
            {
                sb.Append(String.Format("{0:0.0000}", item) + "\t");
                sb.Append(String.Format("{0:0.00}", spectrum.Peaks[ChemicalUtils.CalculateIndex(item)]) + "\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sums the intensities of masses in each bin from Spectrum.MINMZ onward, then scales so
        /// the largest bin becomes 65535. Example: with a maximum of 2000, a bin of 500 gives
        /// 16383.75, which the cast truncates to 16383.
        /// </summary>
        public static ushort[] PerformPeakBinning(Spectrum spectrum)
        {
            double[] bins = new double[Spectrum.BINCOUNT];

            double minmz = Spectrum.MINMZ;
            double maxmz = Spectrum.MINMZ + Spectrum.BINWIDTH;

            for (int i = 0; i < bins.Length; i++)
            {
                foreach (var mass in spectrum.Masses.GetViewBetween(minmz, maxmz))
                {
                    bins[i] += spectrum.Peaks[ChemicalUtils.CalculateIndex(mass)];
                }
                minmz = maxmz;
                maxmz = minmz + 1;
            }

            ushort[] peakbins = new ushort[bins.Length];
            double maxi = bins.Max();
            for (int i = 0; i < bins.Length; i++)
            {
                peakbins[i] = (ushort)(bins[i] / maxi * 65535d);
            }
            return peakbins;
        }
    }
}
