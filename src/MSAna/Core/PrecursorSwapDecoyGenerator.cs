/*
 * Builds a precursor-swap decoy library in MSP form. CreateDecoyLibrary pairs library IDs
 * greedily, matching each with the first larger ID of the same charge whose precursor m/z differs
 * by more than 8. It then fetches the paired spectra in batches and queues each pair. The
 * no-argument ProcessSpectrumPair starts one task per pair, and each task makes two decoys, one
 * per direction, through MakeDecoy; WriteOutputLib appends each decoy to the file as it arrives.
 * The queues close input first, then output, so every queued decoy is written before the method
 * returns, and spectra left unpaired get no decoy.
 */
using MSAna.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MSAna.Core
{
    /// <summary>
    /// A decoy generator class that produces decoy library by precursor-swapping of spectra
    /// Create decoys by swapping spectra with others of the same charge and a precursorMZ more than 8 Da apart
    /// </summary>
    public class PrecursorSwapDecoyGenerator : IDecoyLibraryGenerator
    {

        /// <summary>
        /// The decoy protein accession identifier
        /// To clear up any clashes with the result of those eluted by query concerning a secondary modification,
        /// it's necessary to create a readable and recognizable indicator on the protein accession identifier 
        /// </summary>
        public static string DECOY_IDENTIFIER = "SWAP_";

        /// <summary>
        /// The decoy peptide sequence placeholder
        /// </summary>
        public static string DECOY_PLACEHOLDER = "0000";

        //IO-related
        public bool performPeakShift;
        private string pathToWriteLib;
        /// <summary>
        /// Maps each base ID to its partner ID. An ID appears at most once across all keys and
        /// values, because both IDs leave the pool when they are paired.
        /// </summary>
        private Dictionary<long, long> decoyMap;

        //Task-related
        CancellationTokenSource taskTokenSource;

        Task processTask;

        Task outputTask;

        /// <summary>
        /// Target/partner spectrum pairs, filled by CreateDecoyLibrary and drained by the
        /// no-argument ProcessSpectrumPair.
        /// </summary>
        BlockingCollection<Tuple<AnnotatedSpectrum, AnnotatedSpectrum>> InputQueueLib;

        /// <summary>
        /// Finished decoys, filled by the pair tasks and drained by WriteOutputLib.
        /// </summary>
        BlockingCollection<AnnotatedSpectrum> OutputQueueLib;

        public PrecursorSwapDecoyGenerator(bool performPeakShift)
        {
            this.performPeakShift = performPeakShift;
        }

        /// <summary>
        /// Decoy file name suffix, "_PRECURSORSWAP".
        /// </summary>
        public string GetDecoyFileIdentifier()
        {
            return "_PRECURSOR" + DECOY_IDENTIFIER.TrimEnd('_');
        }

        public void CreateDecoyLibrary(string pathToWrite, SQLiteSpectrumAccessor libraryDataAccess, IEnumerable<long> subsetOfLibraryIDs)
        {
            //check if the output is valid, need to check the file name
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pathToWrite)))) {
                throw new System.IO.IOException("Could not find the directory to write the decoy library in: " + pathToWrite);
            }
            // Deleted first because WriteOutputLib appends to the file rather than overwriting it.
            if (System.IO.File.Exists(pathToWrite)) {
                System.IO.File.Delete(pathToWrite);
            }
            pathToWriteLib = pathToWrite;

            //initiate the decoyMap
            decoyMap = new Dictionary<long, long>();

            //use precursor m/z to make relations
            SortedSet<long> availableLibraryIDs = new SortedSet<long>(subsetOfLibraryIDs);

            //First get mapping from id to precursors
            Dictionary<long, short> decoyIDandChargeMapping = libraryDataAccess.GetChargeMappingBasedOnID();
            // Every ID in the subset must be a key in both mappings, or the dictionary indexers
            // below throw KeyNotFoundException.
            Dictionary<long, double> decoyIDandMZMapping = libraryDataAccess.GetMZMappingBasedOnID();

            // Pairing needs at least two IDs, so an empty or single-ID subset goes straight to the
            // pipeline with an empty decoyMap.
            bool lastProcessingLoop = availableLibraryIDs.Count < 2;
            while (!lastProcessingLoop)
            {
                // The base is always the smallest remaining ID, and candidates are scanned in
                // ascending order, so the first match wins. Example: IDs 1 (m/z 500, charge 2), 2
                // (505, 2), 3 (520, 3) and 4 (530, 2). ID 2 is too close and 3 has another charge,
                // so 1 pairs with 4; then 2 finds no partner in {2, 3} and is dropped, which
                // leaves one ID and ends the loop.
                var enumerator = availableLibraryIDs.GetEnumerator();
                enumerator.MoveNext();
                long base_id = enumerator.Current;
                double base_mz = decoyIDandMZMapping[base_id];
                short base_charge = decoyIDandChargeMapping[base_id];
                bool foundDecoyTarget = false;
                long decoy_id = -1;
                double decoy_mz = -1;
                short decoy_charge = -1;
                while (enumerator.MoveNext())
                {
                    decoy_id = enumerator.Current;
                    decoy_mz = decoyIDandMZMapping[decoy_id];
                    decoy_charge = decoyIDandChargeMapping[decoy_id];
                    // A difference of exactly 8 counts as too close.
                    if (Math.Abs(base_mz - decoy_mz) <= 8)
                    {
                        continue;
                    }
                    if (base_charge != decoy_charge)
                    {
                        continue;
                    }
                    foundDecoyTarget = true;
                    break;
                }
                if (foundDecoyTarget)
                {
                    //Found a good decoy partner
                    //mapped the base with the decoy partner
                    decoyMap.Add(base_id, decoy_id);
                    //remove the found ids from availableLibraryIDs
                    availableLibraryIDs.Remove(base_id);
                    availableLibraryIDs.Remove(decoy_id);
                }
                else
                {
                    // A base with no partner is discarded, so each pass shrinks the pool and the
                    // loop terminates.
                    availableLibraryIDs.Remove(base_id);
                }
                if (availableLibraryIDs.Count < 2)
                {
                    lastProcessingLoop = true;
                }
            }

            taskTokenSource = new CancellationTokenSource();
            InputQueueLib = new BlockingCollection<Tuple<AnnotatedSpectrum, AnnotatedSpectrum>>();
            OutputQueueLib = new BlockingCollection<AnnotatedSpectrum>();

            //Multi-Threaded part
            try
            {
                // Both consumers start before any fetch, so processing and writing overlap with
                // loading.
                processTask = Task.Factory.StartNew(() => ProcessSpectrumPair(), taskTokenSource.Token);
                outputTask = Task.Factory.StartNew(() => WriteOutputLib(), taskTokenSource.Token);

                //split the decoymap into batches and request them sequentially
                int batchSize = 20000;
                // progressCount rises by two per pair, so with batchSize 20000 a batch is fetched
                // every 10000 pairs, and the check against size flushes the last partial batch.
                // Example: 25000 pairs give size 50000 and fetches at 20000, 40000 and 50000.
                int size = decoyMap.Count * 2;
                int progressCount = 0;
                Dictionary<long, long> batchPairMap = new Dictionary<long, long>(batchSize);
                HashSet<long> idSet = new HashSet<long>();
                foreach (KeyValuePair<long, long> pair in decoyMap)
                {
                    batchPairMap.Add(pair.Key, pair.Value);
                    idSet.Add(pair.Key);
                    idSet.Add(pair.Value);
                    progressCount++;
                    progressCount++;
                    if (progressCount % batchSize == 0 || progressCount == size)
                    {
                        IDictionary<long, Spectrum> batchIDToSpectrumMap = libraryDataAccess.FetchSpectraByID(idSet);
                        foreach (KeyValuePair<long, long> batchPair in batchPairMap)
                        {
                            // The fetched values are cast to AnnotatedSpectrum, so the accessor
                            // must return that type for every ID.
                            InputQueueLib.Add(new Tuple<AnnotatedSpectrum, AnnotatedSpectrum>((AnnotatedSpectrum)batchIDToSpectrumMap[batchPair.Key], (AnnotatedSpectrum)batchIDToSpectrumMap[batchPair.Value]));
                        }
                        batchPairMap = new Dictionary<long, long>(batchSize);
                        idSet = new HashSet<long>();
                    }
                }
                // Closing the input ends ProcessSpectrumPair's loop, which then waits for its pair
                // tasks. Once processTask finishes, every decoy is queued, so the output can close
                // and the writer drains and exits.
                InputQueueLib.CompleteAdding();
                processTask.Wait();
                OutputQueueLib.CompleteAdding();
                outputTask.Wait();
            }
            catch (Exception ex)
            {
                // Closing both queues on failure stops the consumer loops from blocking forever.
                taskTokenSource.Cancel();
                InputQueueLib.CompleteAdding();
                OutputQueueLib.CompleteAdding();
                // The tasks' own faults are ignored, so the original error is the one rethrown.
                try { Task.WaitAll(processTask, outputTask); } catch (AggregateException) { }
                throw ex;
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

        //Producer thread--Process the spectrum and then output to queue
        private void ProcessSpectrumPair()
        {
            // Waiting on every pair task before returning is what lets CreateDecoyLibrary close
            // the output queue right after processTask ends.
            List<Task> pairTasks = new List<Task>();
            foreach (Tuple<AnnotatedSpectrum, AnnotatedSpectrum> pair in InputQueueLib.GetConsumingEnumerable())
            {
                pairTasks.Add(Task.Factory.StartNew(() => ProcessSpectrumPair(pair.Item1, pair.Item2, this.performPeakShift),
                                                    taskTokenSource.Token));
            }
            Task.WaitAll(pairTasks.ToArray());
        }

        //Consumer thread--Write string according to the data in queue
        private void WriteOutputLib()
        {
            using (System.IO.StreamWriter writer = System.IO.File.AppendText(pathToWriteLib))
            {
                foreach (AnnotatedSpectrum spec in OutputQueueLib.GetConsumingEnumerable())
                {
                    ParserMSP.writeLibrarySpectrum(spec, writer);
                }
            }
        }

        //Processing of a single spectra, used by complete method
        private void ProcessSpectrumPair(AnnotatedSpectrum spectrumA, AnnotatedSpectrum spectrumB, bool shiftPeaks)
        {
            // Skips the pair once the output has been closed, as on the failure path, where Add
            // would otherwise throw InvalidOperationException.
            if (!OutputQueueLib.IsAddingCompleted)
            {
                OutputQueueLib.Add(MakeDecoy(spectrumA, spectrumB, shiftPeaks));
                OutputQueueLib.Add(MakeDecoy(spectrumB, spectrumA, shiftPeaks));
            }
        }

        private AnnotatedSpectrum MakeDecoy(AnnotatedSpectrum targetSpec, AnnotatedSpectrum partnerSpec, bool shiftPeaks)
        {
            // The decoy starts from the copy of the target made by the AnnotatedSpectrum
            // constructor, then takes the partner's precursor m/z, peptide and proteins.
            AnnotatedSpectrum swap = new AnnotatedSpectrum(targetSpec);

            swap.PrecursorMZ = partnerSpec.PrecursorMZ;
            // Recomputed because the precursor m/z has just changed.
            swap.UnchargedPrecursor = ChemicalUtils.CalculateUnchargedMass(swap.PrecursorMZ, swap.Charge, true);
            // A fresh array, so later changes to the decoy's peptide array leave the partner's
            // array untouched.
            swap.Peptide = new PeptideAcid[partnerSpec.Peptide.Count()];
            Array.Copy(partnerSpec.Peptide, swap.Peptide, partnerSpec.Peptide.Count());

            // Replaces the copied proteins with the partner's accessions, each prefixed with
            // DECOY_IDENTIFIER; duplicate accessions collapse in the set.
            swap.Proteins = new HashSet<string>();
            foreach (string protein in partnerSpec.Proteins)
            {
                string decoyProteinName = ChemicalUtils.ExtractAccession(protein);
                swap.Proteins.Add(DECOY_IDENTIFIER + decoyProteinName);
            }

            if (shiftPeaks)
            {
                // With shifting, the peaks are rebuilt from the partner's masses, moved by the
                // target's precursor m/z minus the partner's. Example: target 500.0 and partner
                // 510.0 give -10.0, so a partner peak at 120.0 moves to 110.0, and one at 8.0
                // would land at -2.0 and is dropped.
                double precursorChange = targetSpec.PrecursorMZ - partnerSpec.PrecursorMZ;
                swap.Peaks = new Dictionary<int, double>();
                swap.Masses = new SortedSet<double>();
                foreach (double mass in partnerSpec.Masses)
                {
                    double shiftedMZ = mass + precursorChange;
                    if (shiftedMZ <= 0)
                    {
                        continue;
                    }
                    int newKey = ChemicalUtils.CalculateIndex(shiftedMZ);
                    int oldKey = ChemicalUtils.CalculateIndex(mass);
                    // The intensity is read under the index of the unshifted mass, while Masses
                    // receives the shifted value, so both collections describe the same peaks.
                    swap.Peaks.Add(newKey, partnerSpec.Peaks[oldKey]);
                    swap.Masses.Add(shiftedMZ);
                }
            }
            return swap;
        }
    }
}
