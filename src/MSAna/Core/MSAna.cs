/*
 * Searches query MS/MS spectra against a spectral library and scores each query–candidate pair.
 * Search loads and preprocesses the query spectra and asks the library accessor for
 * precursor-based candidates. It loads those library spectra once, then scores every query in
 * parallel, optionally adding synthetic modified copies of candidates for an open search. Each
 * pair gets a main score from AdaptedFisher, which combines the binomial p-value of
 * CalculateAnaAmandaScore with a Kendall tau p-value, and nine auxiliary values are stored per
 * hit. The static statistics helpers share two lookup tables, Kendall inversion probabilities and
 * half binomial rows, built once when the type is initialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using MSAna.Utils;

namespace MSAna.Core {
    /// <summary>
    /// Holds all search settings as readonly fields fixed by the constructor; Search reads them
    /// from many threads at once, and none are written after construction.
    /// </summary>
    public class MSAna {

        /// <summary>
        /// Minimum depth and window size are passed to every spectrum preprocessing call, for
        /// query, library and synthetic spectra alike.
        /// </summary>
        private readonly int PeakPickingMinDepth = 5;
        private readonly double PeakPickingWindowSize = 100;
        /// <summary>
        /// The query accessor supplies IDs, processed spectra and the precursor map; the library
        /// accessor supplies the candidate search space and the processed candidate spectra.
        /// </summary>
        private readonly SQLiteSpectrumAccessor SpectrumQueryAccessor;
        private readonly SQLiteSpectrumAccessor SpectrumLibraryAccessor;
        private readonly Tolerance PrecursorMassTolerance;
        private readonly Tolerance FragmentMassTolerance;
        private readonly int shiftNumber;
        private readonly bool peakShadowing;
        private readonly Tolerance shadowWindow;
        /// <summary>
        /// PerformOpenSearch turns on synthetic modified candidates. LimitOpenSearch is passed on
        /// to GetModificationsByUnimod. OpenSimilarityTolerance, when above zero, is the minimum
        /// normalized dot product a candidate needs before modified copies are built.
        /// </summary>
        private readonly bool PerformOpenSearch;
        private readonly bool LimitOpenSearch;
        private readonly double OpenSimilarityTolerance;
        /// <summary>
        /// Peak-picking maximum depths differ for query and library; synthetic spectra use the
        /// library depth.
        /// </summary>
        private readonly int PeakPickingMaxDepthQuery;
        private readonly int PeakPickingMaxDepthLib;
        private readonly bool RemovePrecursorIons;
        /// <summary>
        /// Fraction of the processor count; Search multiplies it by the core count and by two to
        /// get the parallelism limit.
        /// </summary>
        private readonly double UsedCores;
        private readonly bool debugMode;

        /// <summary>
        /// Only copies arguments into fields, without checks. ms1Tol becomes the precursor
        /// tolerance and ms2Tol the fragment tolerance.
        /// </summary>
        public MSAna(SQLiteSpectrumAccessor queryAccessor, SQLiteSpectrumAccessor libraryAccessor, Tolerance ms1Tol, Tolerance ms2Tol, int shiftNumber, bool peakShadowing, Tolerance shadowingWindow, bool searchOpen, bool limitMods, double openThreshold, int nrQueryPeaks, int nrLibraryPeaks, bool removePrecursor, double percantageCores, bool debug) {
            this.SpectrumQueryAccessor = queryAccessor;
            this.SpectrumLibraryAccessor = libraryAccessor;
            this.PrecursorMassTolerance = ms1Tol;
            this.FragmentMassTolerance = ms2Tol;
            this.shiftNumber = shiftNumber;
            this.peakShadowing = peakShadowing;
            this.shadowWindow = shadowingWindow;
            this.PerformOpenSearch = searchOpen;
            this.LimitOpenSearch = limitMods;
            this.OpenSimilarityTolerance = openThreshold;
            this.PeakPickingMaxDepthQuery = nrQueryPeaks;
            this.PeakPickingMaxDepthLib = nrLibraryPeaks;
            this.RemovePrecursorIons = removePrecursor;
            this.UsedCores = percantageCores;
            this.debugMode = debug;
        }

        /// <summary>
        /// Returns one Result per query that has at least one scored candidate. Results are
        /// appended under a lock from parallel workers, so their order is not the query order. An
        /// empty list comes back at once when no query has any library candidate. A non-finite
        /// score throws inside the parallel loop, and the Parallel class reports it as an
        /// AggregateException.
        /// </summary>
        public List<Result> Search() {

            List<Result> results = new List<Result>();

            HashSet<long> querySpectraIDs = this.SpectrumQueryAccessor.GetSpectraIDs();

            // Query spectra are preprocessed once up front with the query peak depth, so workers
            // only read them.
            IDictionary<long, Spectrum> querySpectrumData = this.SpectrumQueryAccessor.FetchProcessedSpectraByID(querySpectraIDs,
                FragmentMassTolerance, PeakPickingMaxDepthQuery, PeakPickingMinDepth, PeakPickingWindowSize, RemovePrecursorIons);

            // Maps each query ID to a precursor m/z and a short value; the library accessor turns
            // this map into the search space using the precursor tolerance.
            Dictionary<long, Tuple<double, short>> querySpectraSearchMap = this.SpectrumQueryAccessor.GetPrecursorMappingBasedOnID();

            // Search space per query ID is a list of (library spectrum ID, int). An int of zero
            // marks a plain library target; any other value is passed to GetModificationsByUnimod
            // to obtain open-search modifications.
            Dictionary<long, List<Tuple<long,int>>> searchSpaceMap = this.SpectrumLibraryAccessor.GetSearchSpace(querySpectraSearchMap, PrecursorMassTolerance);

            // Union of library IDs over all queries, so each library spectrum is fetched and
            // preprocessed once even when several queries share it.
            HashSet<long> librarySpectraCandidates = new HashSet<long>();

            foreach (long key in searchSpaceMap.Keys) {
                foreach (Tuple<long, Int32> spectraTarget in searchSpaceMap[key]) {

                    librarySpectraCandidates.Add(spectraTarget.Item1);

                }

            }

            // Without any candidate there is nothing to fetch or score.
            if (librarySpectraCandidates.Count < 1) {
                return results;
            }

            IDictionary<long, Spectrum> librarySpectrumData = this.SpectrumLibraryAccessor.FetchProcessedSpectraByID(librarySpectraCandidates,
                FragmentMassTolerance, PeakPickingMaxDepthLib, PeakPickingMinDepth, PeakPickingWindowSize, RemovePrecursorIons);

            // then iterate over query spectra and attach library spectrum to use processed target and process decoys on the fly
            int hitCounter = 0;
            // Guards only the shared results list; everything else a worker writes is created
            // inside its own iteration, and hitCounter is updated through Interlocked.
            object sync = new object();

            ParallelOptions parallelOptions = new ParallelOptions();
            // Example: 8 processors and UsedCores 0.5 give ceil(8 * 0.5 * 2) = 8 workers.
            // UsedCores must be positive, since ParallelOptions rejects zero.
            parallelOptions.MaxDegreeOfParallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * UsedCores * 2));

            // One iteration per query; the candidate list, result maps and candidate spectra built
            // here belong to that iteration alone.
            Parallel.ForEach(searchSpaceMap, parallelOptions, (query) => {

                List<Tuple<long, Int32>> candidateList = query.Value;
                Spectrum querySpectrumItem = querySpectrumData[query.Key];

                #region ResultCollections
                // Maps main score to the hit indices with that score; several candidates can tie
                // on one key, hence the list. Every other map below is keyed by hit index.
                SortedDictionary<Double, List<Int32>> collectionOfResults = new SortedDictionary<double, List<Int32>>();

                Dictionary<Int32, Int32> identToLibMap = new Dictionary<int, int>();
                Dictionary<Int32, Int32> identToLibScanMap = new Dictionary<int, int>();
                Dictionary<Int32, Boolean> isDecoyMap = new Dictionary<int, bool>();
                Dictionary<Int32, Boolean> isSyntheticMap = new Dictionary<int, bool>();
                Dictionary<Int32, PeptideAcid[]> peptideSequenceMap = new Dictionary<int, PeptideAcid[]>();
                Dictionary<Int32, List<Tuple<Int32, Int32>>> peptidePositionMap = new Dictionary<int, List<Tuple<int, int>>>();
                Dictionary<Int32, HashSet<String>> peptideToProts = new Dictionary<int, HashSet<string>>();

                // Holds the nine-element auxiliary score array per hit; the index meanings are
                // fixed by the scoring loop below.
                Dictionary<Int32, Double[]> allScores = new Dictionary<int, Double[]>();
                Dictionary<Int32, Tuple<Int32, Int32>> matchedIonMap = new Dictionary<Int32, Tuple<Int32, Int32>>();

                #endregion

                SortedSet<Double> querySpectrumMasses = querySpectrumItem.Masses;
                Dictionary<Int32, Double> querySpectrumPeaks = querySpectrumItem.Peaks;

                List<AnnotatedSpectrum> candidateSpectra = new List<AnnotatedSpectrum>();

                // add targets to candidate spectra list
                foreach (Tuple<Int64, Int32> candidate in candidateList) {

                    // Only plain targets are taken directly; entries with a non-zero second item
                    // are handled by the open search block.
                    if (candidate.Item2 == 0) {
                        candidateSpectra.Add((AnnotatedSpectrum)librarySpectrumData[candidate.Item1]);
                    }

                }

                if (PerformOpenSearch) {

                    // A candidate failing the similarity filter is skipped entirely, so none of
                    // its modifications are tried.
                    foreach (var candidate in searchSpaceMap[query.Key]) {

                        if (candidate.Item2 == 0)
                            continue;

                        AnnotatedSpectrum potentialTarget = (AnnotatedSpectrum)librarySpectrumData[candidate.Item1];

                        // With OpenSimilarityTolerance at zero or below the filter is off and
                        // every candidate goes on.
                        if (this.OpenSimilarityTolerance > 0) {

                            double openDot = CalculateNormalizedDotProduct(querySpectrumItem.View, potentialTarget.View);

                            if(openDot < this.OpenSimilarityTolerance) {
                                continue;
                            }

                        }

                        PeptideAcid[] originalPeptide = potentialTarget.Peptide;    
                        
                        // One candidate can yield several synthetic spectra: one per returned
                        // modification and per accepted position.
                        foreach (Modification mod in AvailableModifications.GetModificationsByUnimod(candidate.Item2, LimitOpenSearch)) {

                            List<int> positions = new List<int>();

                            // N-terminal mods try index 0, C-terminal mods the last index, and
                            // other mods indices 0 through Length-2; for a 10-residue peptide that
                            // is 0 to 8.
                            if(mod.Position == Modification.ModPosition.NTerm) {
                                positions.Add(0);
                            } else if (mod.Position == Modification.ModPosition.CTerm) {
                                positions.Add(originalPeptide.Length - 1);
                            } else {
                                positions.AddRange(Enumerable.Range(0, originalPeptide.Length - 1));
                            }

                            foreach(int position in positions) {

                                // A residue already carrying a modification is skipped, so each
                                // synthetic peptide adds one modification on a residue that
                                // CheckSite accepts.
                                if (!originalPeptide[position].HasModification() && mod.CheckSite(originalPeptide[position].AminoAcid)) {

                                    PeptideAcid[] deepCopyPeptide = new PeptideAcid[originalPeptide.Length];
                                    for (int i = 0; i < originalPeptide.Length; i++) {
                                        deepCopyPeptide[i] = new PeptideAcid(originalPeptide[i].AminoAcid, originalPeptide[i].Modifications);
                                    }
                                    deepCopyPeptide[position].Modifications.Add(mod);

                                    // The precursor m/z moves by the mass delta divided by charge;
                                    // a delta of 15.9949 at charge 2 adds 7.99745.
                                    double shiftedPrecursorMZ = potentialTarget.PrecursorMZ + mod.DeltaMonoMass / potentialTarget.Charge;
                                    AnnotatedSpectrum spectrumClone = SequenceDecoyGenerator.ConstructSyntheticSpectrum(potentialTarget, deepCopyPeptide, shiftedPrecursorMZ, FragmentMassTolerance, peakShadowing, shadowWindow);

                                    //preprocess open mod target spectra with same parameters than for query spectra
                                    spectrumClone = (AnnotatedSpectrum)SpectrumProcessingTools.preprocessSpectrum(spectrumClone, FragmentMassTolerance, PeakPickingMaxDepthLib, PeakPickingMinDepth, PeakPickingWindowSize, RemovePrecursorIons);

                                    candidateSpectra.Add(spectrumClone);

                                    // With debugMode set, each synthetic spectrum is written as a
                                    // library spectrum file in a fixed folder, named from
                                    // sequence, target hash code, modification name and position.
                                    if (this.debugMode) {
                                        String deltaName = @"C:\tmp\" + spectrumClone.GetSequence() + "_" + potentialTarget.GetHashCode() + "_" + mod.Name + "_" +  position + ".txt";
                                        Utils.ParserMSP.writeLibrarySpectrum(spectrumClone, deltaName);
                                    }


                                }

                            }


                        }
                    }

                }

                // Plain targets and synthetic spectra go through the same scoring.
                foreach (AnnotatedSpectrum candidateSpectrum in candidateSpectra) {

                    SortedSet<Double> candidateMasses = candidateSpectrum.Masses;
                    Dictionary<Int32, Double> candidatePeaks = candidateSpectrum.Peaks;

                    // Peak matching yields aligned intensity vectors for query and library; a
                    // position counts as a match when both intensities are above zero.
                    List<Double> libraryVector = SpectrumProcessingTools.PerformPeakMatching(
                        querySpectrumMasses, candidateMasses, querySpectrumPeaks, 
                        candidatePeaks, out List<Double> queryVector, out List<Double> queryVectorMasses, out List<Double> libraryVectorMasses,
                        FragmentMassTolerance, false);

                    int matchCount = 0;
                    for(int i = 0; i < queryVector.Count(); i++) {
                        if(queryVector[i] > 0 && libraryVector[i] > 0) {
                            matchCount++;
                        }
                    }

                    // only apply if we actually have matches ... we use score cascading and -1 score values thus we cannot just use if-branches
                    //      but have to add another if branch in here
                    if (matchCount < 1 && collectionOfResults.Keys.Count > 0) {
                        // The first candidate scored is kept even with no matches, so a query with
                        // at least one candidate spectrum always yields a Result; later zero-match
                        // candidates are dropped.
                        continue;
                    }

                    int totalLibraryPeaks = candidateMasses.Count();

                    // Auxiliary scores: 0 binomial raw p-value, 1 hypergeometric p-value, 2
                    // normalized dot product, 3 Kendall p-value from the exact table, 4 Kendall
                    // p-value from the normal approximation, 5 and 6 peak-lottery p-values over
                    // query and library peak counts, 7 query and 8 library peak counts.
                    Double[] saveAddScores = new Double[9];

                    int totalQueryPeaks = querySpectrumMasses.Count();
                    double kendallTau;
                    
                    saveAddScores[2] = CalculateNormalizedDotProduct(libraryVector, queryVector);                    
                    // The binomial test spans the library m/z range widened by the fragment
                    // tolerance at both ends; only its out value is kept, since score is replaced
                    // by the Fisher combination below.
                    double score = CalculateAnaAmandaScore(querySpectrumMasses, candidateSpectrum.Masses.First().CalculateLowerBound(FragmentMassTolerance), candidateSpectrum.Masses.Last().CalculateUpperBound(FragmentMassTolerance), totalLibraryPeaks, matchCount, out saveAddScores[0]);
                    double saveHyper = saveAddScores[0];

                    // Both vectors are sorted in place by this call, so queryVector and
                    // libraryVector are no longer aligned afterwards.
                    Tuple<Int32[], Int32[]> rankedVectors = GetPairedPeakRanks(queryVector, libraryVector, out Tuple<Double[], Double[]> rankedVectorsItemsOnly);
                    double matchedArea = querySpectrumMasses.Last() - querySpectrumMasses.First();
                    // Query m/z span divided by a width proportional to the fragment tolerance
                    // value; the truncated count serves as the population size of the
                    // hypergeometric test.
                    int peakToleranceRange = (int)((matchedArea) / (FragmentMassTolerance.Value * 750 / 100000));
                    saveAddScores[1] = CalculateHypergeometric(peakToleranceRange, matchCount, totalQueryPeaks);
                    // Each Kendall call sorts the same rank arrays in place; the second call
                    // receives them already ordered, which gives the same pairing.
                    saveAddScores[3] = CalculateKendallTauP(rankedVectors.Item1, rankedVectors.Item2, true);
                    saveAddScores[4] = CalculateKendallTauP(rankedVectors.Item1, rankedVectors.Item2, false);

                    kendallTau = saveAddScores[3];
                    saveAddScores[5] = CalculatePeakLottery(rankedVectors.Item1, rankedVectors.Item2, querySpectrumMasses.Count());
                    saveAddScores[6] = CalculatePeakLottery(rankedVectors.Item1, rankedVectors.Item2, candidateMasses.Count());
                    saveAddScores[7] = querySpectrumMasses.Count;
                    saveAddScores[8] = candidateMasses.Count;

                    // Combines the binomial raw p-value with weight 0 and the exact Kendall
                    // p-value with weight 0.5, scaled by the match count.
                    score = AdaptedFisher(new double[2]{ saveHyper, kendallTau }, new double[2] { 0, 0.5 }, matchCount);

                    if(double.IsInfinity(score) || double.IsNaN(score)) {
                        throw new Exception(String.Format("Reported a bad main score value matching query spectrum {0} and library spectrum {1}.", querySpectrumItem.spectrumID, candidateSpectrum.spectrumID));
                    }

                    for (int i = 0; i < saveAddScores.Length; i++) {
                        if (double.IsInfinity(saveAddScores[i]) || double.IsNaN(saveAddScores[i])) {
                            throw new Exception(String.Format("Reported a bad auxialary score value (index {2}) matching query spectrum {0} and library spectrum {1}.", querySpectrumItem.spectrumID, candidateSpectrum.spectrumID, i));
                        }
                    }


                    // Interlocked.Increment gives an index unique across all queries and threads,
                    // starting at 1.
                    int thisIndex = Interlocked.Increment(ref hitCounter);

                    if (!collectionOfResults.TryGetValue(score, out List<Int32> idList))
                        idList = new List<int>();
                    idList.Add(thisIndex);
                    // Tied scores share one key; two candidates both scoring 10.0 end up as one
                    // list such as [3, 7].
                    collectionOfResults[score] = idList;

                    identToLibMap.Add(thisIndex, candidateSpectrum.libraryID);
                    identToLibScanMap.Add(thisIndex, candidateSpectrum.Scan);
                    isDecoyMap.Add(thisIndex, candidateSpectrum.Decoy);
                    isSyntheticMap.Add(thisIndex, candidateSpectrum.Synthetic);
                    peptideSequenceMap.Add(thisIndex, candidateSpectrum.Peptide);
                    peptideToProts.Add(thisIndex, candidateSpectrum.Proteins);
                    allScores.Add(thisIndex, saveAddScores);
                    matchedIonMap.Add(thisIndex, new Tuple<int, int>(matchCount, totalQueryPeaks));

                }

                if(collectionOfResults.Keys.Count < 1) {
                    return;
                }

                // append to final results and lock it, since we will pass it on
                Result thisResult = new Result();
                thisResult.QuerySpectrumID = querySpectrumItem.spectrumID + "";
                thisResult.Title = querySpectrumItem.Title;
                thisResult.Charge = querySpectrumItem.Charge;
                thisResult.PrecursorMZ = querySpectrumItem.PrecursorMZ;
                thisResult.RetentionTime = querySpectrumItem.RetentionTime;
                thisResult.LibFiles = identToLibMap;
                thisResult.LibScans = identToLibScanMap;
                // Counts every candidate spectrum built, including those dropped for having no
                // matches.
                thisResult.NrPeptides = candidateSpectra.Count();
                thisResult.Scores = collectionOfResults;
                thisResult.IsDecoyHit = isDecoyMap;
                thisResult.IsSynthetic = isSyntheticMap;
                thisResult.Peptides = peptideSequenceMap;
                thisResult.Proteins = peptideToProts;
                thisResult.AddScores = allScores;
                thisResult.MatchedIons = matchedIonMap;

                // This add is the only write to shared state; each Result is fully built before it
                // is published.
                lock (sync) {
                    results.Add(thisResult);
                }
            });

            return results;

        }

        /// <summary>
        /// Cosine similarity: sum of a*b over sqrt(sum a^2 * sum b^2). Loops over the length of
        /// aVector, so bVector must be at least as long. Example: [1,0] and [1,1] give 1/sqrt(2) ≈
        /// 0.707. All-zero input divides zero by zero and yields NaN.
        /// </summary>
        public static double CalculateNormalizedDotProduct(IReadOnlyList<double> aVector, IReadOnlyList<double> bVector) {

            double dotProduct = 0;
            double aAbs = 0, bAbs = 0;

            for(int i = 0; i < aVector.Count; i++) {
                double valueA = aVector[i];
                double valueB = bVector[i];

                dotProduct += valueA * valueB;
                aAbs += valueA * valueA;
                bAbs += valueB * valueB;

            }

            return (dotProduct / Math.Sqrt(aAbs * bAbs));

        }

        /// <summary>
        /// Same cosine formula for unsigned 16-bit vectors; each element is widened to double
        /// first, so the products cannot overflow.
        /// </summary>
        public static double CalculateNormalizedDotProduct(IReadOnlyList<UInt16> aVector, IReadOnlyList<UInt16> bVector) {

            double dotProduct = 0;
            double aAbs = 0, bAbs = 0;

            for (int i = 0; i < aVector.Count; i++) {
                double valueA = aVector[i];
                double valueB = bVector[i];

                dotProduct += valueA * valueB;
                aAbs += valueA * valueA;
                bAbs += valueB * valueB;

            }

            return (dotProduct / Math.Sqrt(aAbs * bAbs));

        }

        /// <summary>
        /// Approximates the standard normal CDF through a polynomial approximation of the error
        /// function; x is scaled by 1/sqrt(2) and the sign restored afterwards, so a negative input
        /// gives 1 minus the result for its absolute value.
        /// </summary>
        private static double NormalCDF(double x) {
            // constants
            double a = 0.254829592;
            double b = -0.284496736;
            double c = 1.421413741;
            double d = -1.453152027;
            double e = 1.061405429;
            double p = 0.3275911;

            // Save the sign of x
            int sign = 1;
            if (x < 0)
                sign = -1;
            x = Math.Abs(x) / Math.Sqrt(2.0);

            // A&S formula 7.1.26
            double t = 1.0 / (1.0 + p * x);
            double y = 1.0 - (((((e * t + d) * t) + c) * t + b) * t + a) * t * Math.Exp(-x * x);

            return 0.5 * (1.0 + sign * y);
        }

        /// <summary>
        /// Returns the probability of at most the observed number of discordant pairs under random
        /// ordering, clamped to [0,1] with NaN mapped to 1. Sorting rankB with rankA as paired
        /// items reorders both arrays in place; inversions left in rankA then equal the discordant
        /// pairs. Example: A [1,2,3], B [2,1,3] leaves A as [2,1,3] with one inversion.
        /// </summary>
        private Double CalculateKendallTauP(Int32[] rankA, Int32[] rankB, Boolean usePermutation) {

            double tauDistanceP = 0;

            Array.Sort(rankB, rankA);
            int N = rankA.Length;

            (int KtDist, List<int> sorted) = (SortAndCount(rankA.ToList()));
            // Tau for K discordant pairs; N = 4 with one inversion gives 1 - 4/12 ≈ 0.667. Only
            // the approximation uses it.
            var Ktau = 1 - (4.0 * KtDist) / (N * (N - 1));

            // The exact table has rows only up to its last index, so larger N always uses the
            // normal approximation.
            if (N >= KendallTauTable.GetLength(0) ) {
                usePermutation = false;
            }

            //Compute P
            if(usePermutation) {
                //exact method
                tauDistanceP = KendallTauTable[N][KtDist];
            } else {
                //approximation assuming both E and P(0) are functions of only N for fixed large N (N >= 30)
                //first calculate the approximation; this gives a good indication even for small N (N >=8)
                double VarK = 2.0 * (2.0 * N + 5) / (9 * N * (N - 1));
                // Tau's variance under independence is 2(2N+5)/(9N(N-1)), about 0.0617 for N = 10;
                // the upper tail of the standardized tau is returned.
                tauDistanceP = 1d - NormalCDF(Ktau / Math.Sqrt(VarK));
            }

            if(tauDistanceP > 1 || double.IsNaN(tauDistanceP)) {
                return 1;
            }else if (tauDistanceP < 0) {
                return 0;
            } else {
                return tauDistanceP;
            }
          

        }

        /// <summary>
        /// Counts discordant ordered pairs over all i and j, so each unordered pair is seen twice,
        /// and divides by the N(N-1) ordered pairs. A pair tied in only one vector contributes one
        /// of its two orderings. Example: [1,2,3] and [1,3,2] give D = 2 and tau = 1 - 4/6 ≈ 0.333.
        /// Prints D to the console.
        /// </summary>
        public static Double CalculateKendallTau(Double[] aVector, Double[] bVector) {

            int N = aVector.Length;

            int allpairs = N * (N - 1);

            int discordantPairsCount = 0;

            for(int i = 0; i < aVector.Length; i++) {

                for(int j = 0; j < bVector.Length; j++) {

                    if ((aVector[i] > aVector[j]) ^ (bVector[i] > bVector[j])) {
                        discordantPairsCount++;
                    }

                }

            }

            Console.WriteLine(discordantPairsCount);

            return 1.0 - (discordantPairsCount * 2.0) / allpairs;

        }

        /// <summary>
        /// Returns 0 when charges differ; otherwise 1000 divided by the absolute precursor
        /// difference in ppm, so 2 ppm scores 500 and identical m/z gives positive infinity.
        /// </summary>
        private Double SimpleScorePrecursor(Spectrum specA, Spectrum specB) {

            if (!specA.Charge.Equals(specB.Charge)) {
                return 0;
            }

            double diff = ChemicalUtils.CalculateAbsMassDiffInPPM(specA.PrecursorMZ, specB.PrecursorMZ);

            return 1 / diff * 1000.0;

        }

        /// <summary>
        /// Keeps positions where both intensities are above zero and ranks each kept intensity by
        /// its 1-based position in its whole vector sorted descending, zeros included. IndexOf
        /// finds the first equal value, so tied intensities share a rank. Example: query [5,0,3,8]
        /// and library [2,4,0,6] keep positions 0 and 3, giving query ranks [2,1] and library ranks
        /// [3,1].
        /// </summary>
        private Tuple<Int32[],Int32[]> GetPairedPeakRanks(List<Double> queryVector, List<Double> libVector, out Tuple<Double[],Double[]> rankValueVectors) {

            List<Double> onlyLibIntensities = new List<double>();
            List<Double> onlyQueryIntensities = new List<double>();

            //get sorted and paired vectors
            for(int i = 0; i < Math.Min(queryVector.Count, libVector.Count); i++) {
                if(queryVector[i] > 0 && libVector[i] > 0) {                    
                    onlyLibIntensities.Add(libVector[i]);
                    onlyQueryIntensities.Add(queryVector[i]);
                }
            }
            queryVector.Sort();
            queryVector.Reverse();

            int[] rankQuery = onlyQueryIntensities.Select((i, index) => {
                return queryVector.IndexOf(i) + 1;
            }).ToArray();


            libVector.Sort();
            libVector.Reverse();
            int[] rankLib = onlyLibIntensities.Select((i, index) => {
                return libVector.IndexOf(i) + 1;
            }).ToArray();

            rankValueVectors = new Tuple<double[], double[]>(onlyQueryIntensities.ToArray(), onlyLibIntensities.ToArray());

            return new Tuple<Int32[], Int32[]>(rankQuery, rankLib);
        }

        /// <summary>
        /// Hypergeometric upper tail: chance of at least sharedRanks successes when drawing draws
        /// items from totalPeaks holding draws successes. sharedRanks counts distinct rank values
        /// present in both arrays, so array order does not matter. Example: 10 peaks, 2 draws, 1
        /// shared gives (16 + 1)/45 ≈ 0.378. Values outside [0,1] or NaN become 1.
        /// </summary>
        private Double CalculatePeakLottery(Int32[] queryRanks, Int32[] libRanks, int totalPeaks) {

            int draws = queryRanks.Length;
            int sharedRanks = queryRanks.Intersect(libRanks).Count();

            Double pValue = 0;
            for (int i = sharedRanks; i <= draws; i++) {
              pValue += SlowBinomialCoefficient(totalPeaks - draws, draws - i) * SlowBinomialCoefficient(draws, i) / SlowBinomialCoefficient(totalPeaks, draws); //in this case this is faster and less memory consumption than table lookup
            }

            if(pValue > 1 || pValue < 0 || Double.IsNaN(pValue)) {
                return 1.0;
            } else {
                return pValue;
            }
   
        }

        /// <summary>
        /// P(X &gt; correctQueryPeaks) for a hypergeometric whose population is totalSearchPeaks,
        /// with totalQueryPeaks both draws and successes. The observed count itself is excluded, so
        /// matching every query peak gives an empty sum and 0. Values outside [0,1] or NaN become
        /// 1.
        /// </summary>
        private Double CalculateHypergeometric(int totalSearchPeaks, int correctQueryPeaks, int totalQueryPeaks) {

            Double pValue = 0;
            for (int i = (correctQueryPeaks + 1); i <= totalQueryPeaks; i++) {
                Double n, n2, n3;
                n = SlowBinomialCoefficient(totalQueryPeaks, i);
                n2 = SlowBinomialCoefficient(totalSearchPeaks - totalQueryPeaks, totalQueryPeaks - i);
                n3 = SlowBinomialCoefficient(totalSearchPeaks, totalQueryPeaks);
                pValue += (n * n2) / n3; 

            }
            if (pValue > 1 || pValue < 0 || Double.IsNaN(pValue)) {
                return 1.0;
            } else {
                return pValue;
            }

        }

        /// <summary>
        /// Sums -ln(p_i * matchesN^w_i). Example: p {0.001, 0.01}, weights {0, 0.5}, 16 matches
        /// give 6.908 + 3.219 = 10.127. Returns 0 for no matches or a negative sum, and 1000 for
        /// any p-value at or below zero or an infinite sum. Arrays of different length throw.
        /// </summary>
        private Double AdaptedFisher(Double[] pvalues, Double[] weights, int matchesN) {

            if(pvalues.Length != weights.Length) {
                throw new ArgumentException("Input arrays for fisher combination are not of the same length!");
            }

            double retValue = 0;

            if(matchesN < 1) {
                return 0;
            }

            for(int i = 0; i < pvalues.Length; i++) {
                if(pvalues[i] <= 0) {
                    return 1000;
                }
                retValue += -1 * Math.Log(pvalues[i] * Math.Pow(matchesN, weights[i]));
            }

            if(retValue < 0) {
                return 0;
            }

            if(double.IsInfinity(retValue)) {
                return 1000;
            }

            return retValue;

        }


        /// <summary>
        /// Binomial upper tail P(X ≥ matchedIons) over totalIons library peaks, where p is the
        /// share of the library m/z range covered by query tolerance windows. Example: coverage 0.1
        /// with 2 of 2 ions matched gives 0.01. Zero matches return 0 with rawScore 1; a sum
        /// outside [0,1] returns 1 and leaves rawScore at 1.
        /// </summary>
        private Double CalculateAnaAmandaScore(SortedSet<Double> queryMasses, Double lowerBoundMZ, Double upperBoundMZ, int totalIons, int matchedIons, out Double rawScore) {

            double retp = 0;
            rawScore = 1;

            if(matchedIons < 1) {
                retp = 0;
                rawScore = 1;
                return retp;
            }
            

            double coveredMassArea = CalculateCoveredMassArea(lowerBoundMZ, upperBoundMZ, queryMasses);
            double totalPartition = (upperBoundMZ - lowerBoundMZ);
            double p = (coveredMassArea / totalPartition);

            int n = totalIons;
            double q = 1 - p;

            // Each term C(n,i) p^i q^(n-i) is taken in logs, so a first term that underflows
            // does not zero the sum while later terms are large.
            for (int i = matchedIons; i <= n; i++) {
                Double coeffBi = CalculateBinomialCoefficient(n, i);
                retp += Math.Exp(Math.Log(coeffBi) + i * Math.Log(p) + (n - i) * Math.Log(q));
            }
            if(retp < 0 || retp > 1) {
                return 1;
            }
            rawScore = retp;
            return retp;
        }

        /// <summary>
        /// Merge sort that counts inversions: each half is counted recursively and the merge adds
        /// the inversions across halves. Lists shorter than two return zero with the input itself.
        /// Example: [3,1,2] gives 2 inversions and [1,2,3].
        /// </summary>
        private static Tuple<Int32, List<Int32>> SortAndCount(List<Int32> input) {

            if(input.Count < 2) {
                return new Tuple<int, List<int>>(0, input);
            }

            int inputLength = input.Count;
            int mid = inputLength / 2;

            List<Int32> firstHalf = input.GetRange(0, mid);
            List<Int32> secondHalf = input.GetRange(mid, (input.Count - firstHalf.Count));

            Tuple<Int32, List<Int32>> firstResult = SortAndCount(firstHalf);
            Tuple<Int32, List<Int32>> secondResult = SortAndCount(secondHalf);

            Tuple<Int32, List<Int32>> mergeResult = MergeAndCount(firstResult.Item2, secondResult.Item2);

            return new Tuple<Int32, List<Int32>>(firstResult.Item1 + secondResult.Item1 + mergeResult.Item1, mergeResult.Item2);

        }


        /// <summary>
        /// Consumes both lists by removing from the front. Whenever the right head is taken, every
        /// remaining left element is greater or equal to it, so lefty.Count inversions are added;
        /// equal values therefore count as inversions.
        /// </summary>
        private static Tuple<Int32, List<Int32>> MergeAndCount(List<Int32> lefty, List<Int32> righty) {

            List<Int32> merged = new List<int>();
            int sum = 0;

            while(lefty.Count > 0 && righty.Count > 0) {
                if(lefty[0] < righty[0]) {
                    merged.Add(lefty[0]);
                    lefty.RemoveAt(0);
                } else {
                    merged.Add(righty[0]);
                    righty.RemoveAt(0);
                    // swap of elements = distance, save it and correct by previous circumstance
                    sum += lefty.Count;
                }
            }

            if (lefty.Count > 0)
                merged.AddRange(lefty);
            if (righty.Count > 0)
                merged.AddRange(righty);

            return new Tuple<Int32, List<Int32>>(sum, merged);

        }


        /// <summary>
        /// Fills KendallTauTable so that row n, index q holds the probability that a random
        /// permutation of n items has at most q inversions. BigInteger keeps the exact permutation
        /// counts, and only each cumulative count divided by n! is converted to double.
        /// </summary>
        private class KendallTauInit {

            private const int NMax = 170;
            private const int QMax = 14366;

            internal KendallTauInit() {
                KendallTauTable = new double[NMax + 1][];
                KendallTauTable[0] = new double[1];
                KendallTauTable[0][0] = 1;

                int rowLength = 1;
                int mirrorIndex = 0;
                BigInteger factorial = 1;
                BigInteger[] previousCounts = new BigInteger[1];
                previousCounts[0] = 0;

                // counts[q] = counts[q-1] + prev[q] - prev[q-n]; prev[q-n] is read at mirrorIndex
                // - q using the symmetry of the previous row. For n = 3 the counts are 1, 2, 2, 1,
                // so row 3 is 1/6, 1/2, 5/6, 1.
                for (int n = 1; n <= NMax; n++) {
                    mirrorIndex = rowLength + n - 1;
                    rowLength = 1 + n * (n - 1) / 2;
                    factorial = BigInteger.Multiply(factorial, n);

                    BigInteger[] counts = new BigInteger[rowLength];
                    counts[0] = 1;
                    for (int q = 1; q < rowLength; q++) {
                        counts[q] = counts[q - 1];
                        if (q < previousCounts.Length)
                            counts[q] = BigInteger.Add(counts[q], previousCounts[q]);
                        if (mirrorIndex - q < previousCounts.Length)
                            counts[q] = BigInteger.Subtract(counts[q], previousCounts[mirrorIndex - q]);
                    }
                    previousCounts = counts;

                    KendallTauTable[n] = new double[rowLength];
                    BigInteger cumulative = 0;
                    for (int q = 0; q < rowLength; q++) {
                        cumulative = BigInteger.Add(cumulative, previousCounts[q]);
                        KendallTauTable[n][q] = (double)cumulative / (double)factorial;
                    }
                }
            }
        }

        /// <summary>
        /// Stores only k from 0 to n/2 for each n up to NMax, via C(n,k) = C(n-1,k-1) * n / k; the
        /// previous row always holds k-1, because k-1 is at most floor((n-1)/2).
        /// </summary>
        private class BinomialCoefInit {

            private const int NMax = 400;

            internal BinomialCoefInit() {
                BinomialCoefTable = new double[NMax + 1][];
                BinomialCoefTable[0] = new double[1];
                BinomialCoefTable[0][0] = 1;

                for (int n = 1; n <= NMax; n++) {
                    int half = n / 2;
                    BinomialCoefTable[n] = new double[1 + half];
                    BinomialCoefTable[n][0] = 1;
                    for (int k = 1; k <= half; k++) {
                        BinomialCoefTable[n][k] = BinomialCoefTable[n - 1][k - 1] * n / k;
                    }
                }
            }
        }

        /// <summary>
        /// Filled once during type initialization by the two init instances below, before any
        /// static method reads them; afterwards they are only read, so parallel workers share them
        /// without locking.
        /// </summary>
        private static double[][] KendallTauTable;
        private static double[][] BinomialCoefTable;
        private static KendallTauInit _KendallTauInit = new KendallTauInit();
        private static BinomialCoefInit _BinomialCoefInit = new BinomialCoefInit();

        /// <summary>
        /// Larger k is mirrored onto the stored half: C(10,7) is read at row 10, index 3, giving
        /// 120. n beyond the table falls back to the product formula.
        /// </summary>
        private static double CalculateBinomialCoefficient(int n, int k) {
            if (n < BinomialCoefTable.Length) {
                if (k > n >> 1)
                    k = n - k;
                return BinomialCoefTable[n][k];
            }
            else
                return SlowBinomialCoefficient(n, k);
        }


        /// <summary>
        /// After mirroring k, C(n,k) is the product over i = 1..k of (n-k+i)/i; C(6,2) = 5/1 * 6/2
        /// = 15. k = 0 gives 1 from the empty product, and k equal to 1 or n-1 returns n directly.
        /// </summary>
        private static double SlowBinomialCoefficient(int n, int k) {

            if (k == n)
                return 1;
            else if (k == n - 1 || k == 1)
                return n;
            else if (k > n / 2)
                k = n - k;

            double result = 1;
            double numerator = k;
            double denominator = n;
            double index = 1;
            for (int i = 1; i <= k; ++i) {
                result *= (denominator - numerator + index) / index;
                index++;
            }
            if (result < 0)
                result = 0;
            return result;
        }

        /// <summary>
        /// Length of the union of query tolerance windows clipped to [lowerBound, upperBound].
        /// Masses are read ascending, and lastEnd remembers where the previous window ended, so
        /// overlaps count once. Example: range 100 to 200 with windows [99.9,100.1], [150,150.2]
        /// and [150.1,150.3] gives 0.1 + 0.2 + 0.1 = 0.4.
        /// </summary>
        private double CalculateCoveredMassArea(double lowerBound, double upperBound, SortedSet<double> Masses) {

            double sumCoverage = 0.0;
            double lastEnd = 0.0;

            foreach (double item in Masses) {

                // Masses more than 1 below lowerBound are skipped before any window is computed.
                if (lowerBound - item > 1) {
                    continue;
                }

                double MzEnd = item.CalculateUpperBound(FragmentMassTolerance);

                if (MzEnd < lowerBound) {
                    continue;
                }

                double MzStart = item.CalculateLowerBound(FragmentMassTolerance);

                // A window fully inside the range adds all of its width, or only the part past
                // lastEnd when it overlaps the previous window.
                if (MzStart >= lowerBound && MzEnd <= upperBound) {
                    // starts before this tuple
                    if(MzStart > lastEnd) {
                        sumCoverage += MzEnd - MzStart;
                    } else {
                        sumCoverage +=  MzEnd - lastEnd;
                    }
                    lastEnd = MzEnd;
                    continue;
                }

                // A window straddling lowerBound adds only the part from lowerBound on.
                if (MzStart < lowerBound && MzEnd > lowerBound) {
                    sumCoverage += MzEnd - lowerBound;
                    lastEnd = MzEnd;
                    continue;
                }

                // A window starting at or above upperBound ends the loop, since later masses lie
                // higher; otherwise the uncounted part up to upperBound is added.
                if (MzEnd > upperBound) {
                    if (MzStart >= upperBound) {
                        break;
                    }
                    // Only the part beyond the previous window's end is new.
                    sumCoverage += Math.Max(0, upperBound - Math.Max(MzStart, lastEnd));
                    lastEnd = MzEnd;
                }

            }
            return sumCoverage;
        }


    }
}
