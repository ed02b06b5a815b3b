using MSAna.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MSAna.Core
{
    /// <summary>
    /// Decoy logic that creates a swap target-decoy search library.
    /// </summary>
    public class SwapDecoyGenerator : IDecoyLibraryGenerator
    {
        /// <summary>
        /// Flag to additionally shift m/z values of peaks in the spectrum to adapt this spectrum to the precursor mass of
        /// the partner.
        /// </summary>
        public bool performPeakShift;
        /// <summary>
        /// The identifier used for decoyed proteins.
        /// </summary>
        public static String DECOY_IDENTIFIER = "DECOY_";

        private String pathToWriteLib;
        /// <summary>
        /// The mapping of spectrum IDs to their swap partners (spectrum ID -> partner spectrum ID)
        /// </summary>
        private Dictionary<long, long> decoyMap;

        private CancellationTokenSource taskTokenSource;
        private Task processTask;

        private Task outputTask;
        private BlockingCollection<Tuple<AnnotatedSpectrum, AnnotatedSpectrum>> InputQueueLib;
        private BlockingCollection<AnnotatedSpectrum> OutputQueueLib;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SwapDecoyGenerator(bool performPeakShift)
        {
            this.performPeakShift = performPeakShift;
        }

        /// <summary>
        /// Creates a file identification string (to differentiate between different decoy generation\naming options)
        /// </summary>
        /// <returns>The file name suffix.</returns>
        public String GetDecoyFileIdentifier()
        {
            return "_SWAP";
        }

        /// <summary>
        /// Builds decoy library file from the target library with the determined swap mapping.
        /// </summary>
        /// <param name="pathToWrite">The file path to which to write the currently built swap decoy library. Needs to end with .msp.</param>
        /// <param name="libraryDataAccess">The library data access provider wrt which to build the library.</param>
        /// <param name="subsetOfLibraryIDs">The subset of library IDs to create the library for.</param>
        public void CreateDecoyLibrary(String pathToWrite, SQLiteSpectrumAccessor libraryDataAccess, IEnumerable<long> subsetOfLibraryIDs)
        {
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(pathToWrite))))
                throw new IOException("Could not find the directory to write the decoy library in: " + pathToWrite);

            if (File.Exists(pathToWrite))
                File.Delete(pathToWrite);

            this.pathToWriteLib = pathToWrite;
            this.decoyMap = new Dictionary<long, long>();
            SortedSet<long> subset = new SortedSet<long>(subsetOfLibraryIDs);
            // The charge and m/z maps are loaded once for the whole library, and every ID in the
            // subset must be present in both.
            Dictionary<long, Int16> chargeMapping = libraryDataAccess.GetChargeMappingBasedOnID();
            Dictionary<long, double> mzMapping = libraryDataAccess.GetMZMappingBasedOnID();
            bool decoyAssigned = subset.Count < 2;
            // Pairing is greedy over the sorted IDs. The smallest remaining ID is paired with the
            // first later ID that has the same charge and a precursor m/z more than 8 away. An ID
            // with no such partner is dropped and gets no decoy. The loop stops when fewer than
            // two IDs remain, so one ID can be left unpaired, and does not start with fewer.
            while (!decoyAssigned)
            {
                SortedSet<long>.Enumerator e = subset.GetEnumerator();
                e.MoveNext();
                long currentID = e.Current;
                double curprec = mzMapping[currentID];
                short curz = chargeMapping[currentID];

                bool foundmatch = false;
                long currentMatch = -1;
                double matchprec = -1;
                Int16 matchz = -1;
                while (e.MoveNext())
                {
                    currentMatch = e.Current;
                    matchprec = mzMapping[currentMatch];
                    matchz = chargeMapping[currentMatch];
                    if (Math.Abs(curprec - matchprec) > 8 && curz == matchz)
                    {
                        foundmatch = true;
                        break;
                    }
                }
                if (foundmatch)
                {
                    // Only the smaller ID is stored as the key, and each pair later produces a
                    // decoy for both members.
                    decoyMap.Add(currentID, currentMatch);
                    subset.Remove(currentID);
                    subset.Remove(currentMatch);
                }
                else
                {
                    subset.Remove(currentID);
                }
                if (subset.Count < 2)
                {
                    decoyAssigned = true;
                }
            }

            taskTokenSource = new CancellationTokenSource();
            InputQueueLib = new BlockingCollection<Tuple<AnnotatedSpectrum, AnnotatedSpectrum>>();
            OutputQueueLib = new BlockingCollection<AnnotatedSpectrum>();
            try
            {
                processTask = Task.Factory.StartNew(() => { ProcessSpectrumPair(); }, taskTokenSource.Token);
                outputTask = Task.Factory.StartNew(() => { WriteOutputLib(); }, taskTokenSource.Token);
                // The batch size counts IDs, not pairs: 20000 IDs means 10000 pairs per query. cur
                // rises by two per pair, so cur == totalSize flushes the last partial batch.
                int pairSize = 20000;
                int totalSize = decoyMap.Count * 2;
                int cur = 0;
                // needed, as the query for lots of IDs can run out of memory.
                Dictionary<long, long> currentPairMap = new Dictionary<long, long>(pairSize);
                HashSet<long> queryIDSet = new HashSet<long>();
                foreach (KeyValuePair<long, long> map in decoyMap)
                {
                    currentPairMap.Add(map.Key, map.Value);
                    queryIDSet.Add(map.Key);
                    queryIDSet.Add(map.Value);
                    cur++;
                    cur++;
                    if (cur % pairSize == 0 || cur == totalSize)
                    {
                        IDictionary<long, Spectrum> subsetDictionary = libraryDataAccess.FetchSpectraByID(queryIDSet);
                        foreach (KeyValuePair<long, long> pair in currentPairMap)
                        {
                            AnnotatedSpectrum spectrum = (AnnotatedSpectrum)subsetDictionary[pair.Key];
                            AnnotatedSpectrum partner = (AnnotatedSpectrum)subsetDictionary[pair.Value];
                            Tuple<AnnotatedSpectrum, AnnotatedSpectrum> tuple = new Tuple<AnnotatedSpectrum, AnnotatedSpectrum>(spectrum, partner);
                            InputQueueLib.Add(tuple);
                        }
                        currentPairMap = new Dictionary<long, long>(pairSize);
                        queryIDSet = new HashSet<long>();
                    }
                }
                // Input is completed only after every batch is queued. The output queue is
                // completed only after processing has been waited on, so writing does not end
                // early.
                InputQueueLib.CompleteAdding();
                processTask.Wait();
                OutputQueueLib.CompleteAdding();
                outputTask.Wait();
            }
            catch (Exception e)
            {
                // Completing both queues lets the consuming loops end, so the waits return before
                // the exception is rethrown; their own faults are ignored.
                taskTokenSource.Cancel();
                InputQueueLib.CompleteAdding();
                OutputQueueLib.CompleteAdding();
                try { Task.WaitAll(processTask, outputTask); } catch (AggregateException) { }
                throw e;
            }
            finally
            {
                InputQueueLib.Dispose();
                OutputQueueLib.Dispose();
                processTask.Dispose();
                outputTask.Dispose();
                taskTokenSource.Dispose();
            }
        }

        private void ProcessSpectrumPair()
        {
            // Every pair task is waited for, so processTask.Wait covers all of them.
            List<Task> pairTasks = new List<Task>();
            foreach (var pair in InputQueueLib.GetConsumingEnumerable())
            {
                pairTasks.Add(Task.Factory.StartNew(() =>
                {
                    ProcessSpectrumPair(pair.Item1, pair.Item2, performPeakShift);
                }, taskTokenSource.Token));
            }
            Task.WaitAll(pairTasks.ToArray());
        }

        /// <summary>
        /// Consume output
        /// </summary>
        private void WriteOutputLib()
        {
            using (var sw = File.AppendText(pathToWriteLib))
            {
                foreach (AnnotatedSpectrum s in OutputQueueLib.GetConsumingEnumerable())
                {
                    ParserMSP.writeLibrarySpectrum(s, sw);
                }
            }
        }

        /// <summary>
        /// One pair gives two decoys, each member taking the other's precursor, sequence and
        /// proteins.
        /// </summary>
        private void ProcessSpectrumPair(AnnotatedSpectrum spectrumA, AnnotatedSpectrum spectrumB, bool shiftPeaks)
        {
            if (!OutputQueueLib.IsAddingCompleted)
            {
                OutputQueueLib.Add(MakeDecoy(spectrumA, spectrumB, shiftPeaks));
                OutputQueueLib.Add(MakeDecoy(spectrumB, spectrumA, shiftPeaks));
            }
        }

        private AnnotatedSpectrum MakeDecoy(AnnotatedSpectrum targetSpec, AnnotatedSpectrum partnerSpec, bool shiftPeaks)
        {
            // The decoy starts as a copy of the target spectrum, so it keeps the target's charge
            // and peaks unless shiftPeaks replaces them.
            AnnotatedSpectrum decoySpectrum = new AnnotatedSpectrum(targetSpec);
            decoySpectrum.PrecursorMZ = partnerSpec.PrecursorMZ;
            decoySpectrum.UnchargedPrecursor = ChemicalUtils.CalculateUnchargedMass(decoySpectrum.PrecursorMZ, decoySpectrum.Charge, true);
            decoySpectrum.Peptide = new PeptideAcid[partnerSpec.Peptide.Count()];
            Array.Copy(partnerSpec.Peptide, decoySpectrum.Peptide, partnerSpec.Peptide.Count());
            decoySpectrum.Proteins = new HashSet<string>();
            foreach (String acc in partnerSpec.Proteins)
            {
                String s = ChemicalUtils.ExtractAccession(acc);
                decoySpectrum.Proteins.Add(DECOY_IDENTIFIER + s);
            }
            if (shiftPeaks)
            {
                double deltaPrec = (targetSpec.PrecursorMZ - partnerSpec.PrecursorMZ);
                decoySpectrum.Peaks = new Dictionary<int, double>();
                decoySpectrum.Masses = new SortedSet<double>();
                foreach (double mass in partnerSpec.Masses)
                {
                    double shiftMass = mass + deltaPrec;
                    // Shifted masses of zero or less are skipped, as they have no valid index.
                    if (shiftMass <= 0)
                        continue;
                    int shiftedIndex = ChemicalUtils.CalculateIndex(shiftMass);
                    int partnerIndex = ChemicalUtils.CalculateIndex(mass);
                    decoySpectrum.Peaks.Add(shiftedIndex, partnerSpec.Peaks[partnerIndex]);
                    decoySpectrum.Masses.Add(shiftMass);
                }
            }
            return decoySpectrum;
        }
    }
}
