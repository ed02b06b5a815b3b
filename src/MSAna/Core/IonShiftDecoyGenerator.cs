using MSAna.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MSAna.Core
{
    /// <summary>
    /// Produces decoys by rotating the inner residues of each target peptide, keeping the first two
    /// and last two fixed, and moving fragment peaks by the mass change this causes. It also writes
    /// one annotation breakdown row per spectrum to a CSV next to the library.
    /// </summary>
    public class IonShiftDecoyGenerator:IDecoyLibraryGenerator
    {
        public static string DECOY_IDENTIFIER = "SHIFT_";
        public static string DECOY_PLACEHOLDER = "0000";

        //parameters
        public Tolerance precursorTolerance;

        public Tolerance fragmentTolerance;

        //internals setting
        private string pathToWriteLib;

        private string pathToWriteCsv;

        CancellationTokenSource alltaskToken;

        List<Task> inputTasks;

        List<Task> processTasks;

        List<Task> outputTasks;

        //Data queue setting
        BlockingCollection<Tuple<long, Spectrum>> InputQueueLib;

        BlockingCollection<AnnotatedSpectrum> OutputQueueLib;

        BlockingCollection<string> OutputQueueCsv;

        //The constructor of ion shift decoy generator
        public IonShiftDecoyGenerator(Tolerance fragmentTolerance) {
            this.fragmentTolerance = fragmentTolerance;
        }

        //Decoy file name suffix, e.g. "_20PPM_IONSHIFT"
        public string GetDecoyFileIdentifier()
        {
            return "_" + Math.Round(fragmentTolerance.Value) + fragmentTolerance.Unit.ToUpper() + "_ION" + DECOY_IDENTIFIER.TrimEnd('_');
        }

        //The decoy method
        public void CreateDecoyLibrary(string pathToWrite, SQLiteSpectrumAccessor libraryDataAccess, IEnumerable<long> subsetOfLibraryIDs)
        {
            pathToWriteLib = pathToWrite;
            // The CSV path is the library path with its extension changed to ".csv".
            pathToWriteCsv = System.IO.Path.ChangeExtension(pathToWrite, ".csv");
            //check if the output is valid, need to check the file name
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pathToWriteLib)))) {
                throw new System.IO.IOException("Could not find the directory to write the decoy library in: " + pathToWrite);
            }
            if (System.IO.File.Exists(pathToWriteLib))
            {
                System.IO.File.Delete(pathToWriteLib);
            }
            if (System.IO.File.Exists(pathToWriteCsv))
            {
                System.IO.File.Delete(pathToWriteCsv);
            }
            
            int targetSize = subsetOfLibraryIDs.Count();
            int batchSize = 2000000;
            // The +1 always adds a batch, so there is at least one even when the subset is empty.
            // For example, 4,500,000 IDs give 3 batches.
            int batchCount = targetSize / batchSize + 1;
            Dictionary<int, HashSet<long>> batchQueries = new Dictionary<int, HashSet<long>>();
            for (int i = 0; i < batchCount; i++)
            {
                batchQueries[i] = new HashSet<long>();
            }
            int indexer = 0;
            // IDs are dealt round-robin over the batches, so for 3 batches batch 0 gets the 1st,
            // 4th, 7th ID and so on, and batch sizes differ by at most one.
            foreach (var ID in subsetOfLibraryIDs)
            {
                batchQueries[indexer].Add(ID);
                indexer++;
                if (indexer >= batchCount)
                {
                    indexer = 0;
                }
            }

            //multi-threads implementation
            try
            {
                alltaskToken = new CancellationTokenSource();
                InputQueueLib = new BlockingCollection<Tuple<long, Spectrum>>();
                OutputQueueLib = new BlockingCollection<AnnotatedSpectrum>();
                OutputQueueCsv = new BlockingCollection<string>();
                inputTasks = new List<Task>();
                processTasks = new List<Task>();
                outputTasks = new List<Task>();

                //Input thread starting
                var doInput = Task.Factory.StartNew(() => PushInputSpectrum(), alltaskToken.Token);
                var doOutputLib = Task.Factory.StartNew(() => WriteOutputLib(), alltaskToken.Token);
                var doOutputCsv = Task.Factory.StartNew(() => WriteOutputCsv(), alltaskToken.Token);
                
                inputTasks.Add(doInput);
                outputTasks.Add(doOutputLib);
                outputTasks.Add(doOutputCsv);

                //Output the data header for mis-annotation csv in the decoy library
                StringBuilder misFrame = new StringBuilder();
                // The header comes from the breakdown of an empty spectrum, so its column order
                // has to match the per-spectrum rows built in ConstructDecoySpectrum. Each
                // category gives a "#" column and a "%" column.
                foreach (String header in Annotator.GetAnnotationBreakdown(new Spectrum(), null, false).Keys)
                {
                    if (misFrame.Length > 0)
                        misFrame.Append(",");
                    misFrame.Append(header + "#");
                    misFrame.Append("," + header + "%");
                }
                OutputQueueCsv.Add(misFrame.ToString());
                

                foreach (var pair in batchQueries)
                {
                    // There is one loader task per batch, and all of them feed the same
                    // InputQueueLib at once.
                    inputTasks.Add(Task.Factory.StartNew(() => {
                        libraryDataAccess.StreamSpectraByID(pair.Value, InputQueueLib);
                    }));
                }

                // The waits run in pipeline order. The loaders are waited on first; CompleteAdding
                // on the input queue then ends PushInputSpectrum's loop, so processTasks stops
                // growing before it is waited on. The output queues close only after all
                // processing tasks finish, which lets the writers drain and exit.
                Task.WaitAll(inputTasks.Where(t => t != doInput).ToArray());
                InputQueueLib.CompleteAdding();
                doInput.Wait();

                Task.WaitAll(processTasks.ToArray());
                OutputQueueLib.CompleteAdding();
                OutputQueueCsv.CompleteAdding();

                Task.WaitAll(outputTasks.ToArray());
            }
            catch (Exception ex)
            {
                // On failure every queue is closed, so no consumer blocks forever, and all tasks
                // are joined, their own faults ignored, before the error is rethrown.
                alltaskToken.Cancel();
                InputQueueLib.CompleteAdding();
                OutputQueueLib.CompleteAdding();
                OutputQueueCsv.CompleteAdding();
                try { Task.WaitAll(inputTasks.ToArray()); } catch (AggregateException) { }
                try { Task.WaitAll(processTasks.ToArray()); } catch (AggregateException) { }
                try { Task.WaitAll(outputTasks.ToArray()); } catch (AggregateException) { }
                
                throw new Exception("Encountered an error while creating decoy spectra.", ex);
            }
            finally
            {
                InputQueueLib.Dispose();
                OutputQueueLib.Dispose();
                OutputQueueCsv.Dispose();
                foreach (var task in processTasks)
                    task.Dispose();
                foreach (var task in outputTasks)
                    task.Dispose();
                alltaskToken.Dispose();
            }

        }

        /// <summary>
        /// Writes one CSV row for every spectrum, even one that yields no decoy. It then builds the
        /// rotated-sequence decoy and queues it, unless the output queue has been closed.
        /// </summary>
        private static void ConstructDecoySpectrum(AnnotatedSpectrum spectrum,
                                                    Tolerance fragmenttol,
                                                    BlockingCollection<AnnotatedSpectrum> OutputQueueLib,
                                                    BlockingCollection<string> OutputQueueCsv) {
            //We need use annotation to deiffer B or Y ions
            var annotation = Annotator.GetAnnotatedSpectrumPeaks(spectrum, fragmenttol, MStype.HCD, 2);

            //Output csv
            StringBuilder misAnnotationLine = new StringBuilder();
            foreach (var misAnnotationTuple in Annotator.GetAnnotationBreakdown(spectrum, annotation, true).Values)
            {
                if (misAnnotationLine.Length > 0)
                    misAnnotationLine.Append(",");
                misAnnotationLine.Append(misAnnotationTuple.Item1);
                misAnnotationLine.Append("," + misAnnotationTuple.Item2);
            }
            if(!OutputQueueCsv.IsAddingCompleted)
            OutputQueueCsv.Add(misAnnotationLine.ToString());



            //Construct the decoy spectrum

            //We create a new spectrum that contains the old peaks, shifting those annotated by the theoretical mass change
            //caused by the rearranged sequence
            AnnotatedSpectrum decoySpec = new AnnotatedSpectrum();
            var peptide = spectrum.Peptide;
            var peptideSeq = spectrum.GetSequence();
            int length = peptide.Length;
            var decoyPeptide = new PeptideAcid[length];
            bool pass = false;
            int shift = 1;
            // Fewer than two inner residues have no other order, so no decoy is written.
            if (length < 6)
            {
                return;
            }
            //keep shifting until the seq is different. If you complete a round, ignore the spec
            while (!pass)
            {
                // Only the inner length-4 residues take part in the rotation. For example, with
                // length 8 and shift 1, inner positions 2..5 take residues 3,4,5,2.
                int[] decoyIndice = GetIShift(length - 4, shift);
                decoyPeptide[length - 1] = peptide[length - 1];
                decoyPeptide[length - 2] = peptide[length - 2];
                decoyPeptide[0] = peptide[0];
                decoyPeptide[1] = peptide[1];
                for (int i = 2; i < length - 2; i++) {
                    decoyPeptide[i] = peptide[decoyIndice[i - 2] + 2];
                }
                decoySpec.Peptide = decoyPeptide;
                if (decoySpec.GetSequence().Equals(peptideSeq))
                {
                    shift++;
                    // If every shift below length reproduces the original sequence, as with
                    // repeated residues, no decoy is written for this spectrum.
                    if (shift >= length)
                    {
                        return;
                    }
                }
                else
                {
                    pass = true;
                }
            }

            decoySpec.Decoy = true;

            decoySpec.PrecursorMZ = spectrum.PrecursorMZ;
            decoySpec.Charge = spectrum.Charge;
            decoySpec.Scan = spectrum.Scan;
            // The precursor m/z and charge are copied unchanged, because a rotation keeps the same
            // residues and therefore the same mass.
            decoySpec.UnchargedPrecursor = ChemicalUtils.CalculateUnchargedMass(decoySpec.PrecursorMZ, decoySpec.Charge, true);

            foreach (string protein in new HashSet<string>(spectrum.Proteins))
            {
                string decoyProteinName = ChemicalUtils.ExtractAccession(protein);
                decoySpec.Proteins.Add(IonShiftDecoyGenerator.DECOY_IDENTIFIER + decoyProteinName);
            }

            // Peaks are keyed by the integer index from CalculateIndex. Masses keeps only the
            // first exact m/z that lands on each index.
            decoySpec.Peaks = new Dictionary<int, double>(annotation.Count);
            decoySpec.Masses = new SortedSet<double>();
            //We generate a mapping table for later shifting
            Dictionary<double, double> mapping = new Dictionary<double, double>(annotation.Count);
            //for annotated peaks, we evaluate the theoretical mass difference between decoy and original sequence
            foreach (var item in annotation)
            {
                PeakAnnotation fragAnnotation = item.Value;
                double oldMz = ChemicalUtils.CalculateMass(item.Key);
                // The shift is the theoretical mass of the same fragment ion on the decoy sequence
                // minus its mass on the target.
                double shiftAmount = fragAnnotation.GetTheoreticalMass(decoyPeptide) - fragAnnotation.GetTheoreticalMass(peptide);
                mapping.Add(oldMz, shiftAmount);

                double newMz = oldMz + shiftAmount;
                int newKey = ChemicalUtils.CalculateIndex(newMz);
                double value;

                // Peaks that move onto the same index are merged by summing their intensities.
                if (decoySpec.Peaks.TryGetValue(newKey, out value))
                {
                    decoySpec.Peaks[newKey] = value + spectrum.Peaks[item.Key];
                }
                else
                {
                    //Note that we only add the newMZ to the Masses set
                    decoySpec.Masses.Add(newMz);
                    decoySpec.Peaks.Add(newKey, spectrum.Peaks[item.Key]);
                }
            }

            //We need to shift the peaks that we haven't explicitly shifted before
            var indexOfPeakToShift = spectrum.Peaks.Keys.Except(annotation.Keys);
            var oldMzOfPeakShift = new SortedSet<double>(mapping.Keys);
            // Each unannotated peak borrows the shift of the nearest annotated m/z within 100 Da
            // and keeps its position if none is that close.
            Tolerance tol = new Tolerance(100, "DA");
            foreach (int indexToShift in indexOfPeakToShift)
            {
                double mzToShift = ChemicalUtils.CalculateMass(indexToShift);
                var matchPeak = SpectrumProcessingTools.MatchPeak(oldMzOfPeakShift, mzToShift, tol);
                double shiftAmount = 0;
                if (matchPeak.Count > 0)
                {
                    shiftAmount = mapping[matchPeak.First()];
                }

                double newMz = mzToShift + shiftAmount;
                int newKey = ChemicalUtils.CalculateIndex(newMz);
                double value;
                if (decoySpec.Peaks.TryGetValue(newKey, out value))
                {
                    decoySpec.Peaks[newKey] = value + spectrum.Peaks[indexToShift];
                }
                else
                {
                    decoySpec.Masses.Add(newMz);
                    decoySpec.Peaks.Add(newKey, spectrum.Peaks[indexToShift]);
                }

            }

            if (!OutputQueueLib.IsAddingCompleted)
            {
                OutputQueueLib.Add(decoySpec);
            }
        }

        //Index mapping that reverses the inner part of a sequence
        private static int[] GetIReverse(int length)
        {
            int[] i = new int[length];
            i[length - 2] = length - 1;
            i[length - 1] = length;
            i[0] = 0;

            for (int j = 1; j < length - 2; j++)
            {
                i[j] = length - 2 - j;
            }
            return i;
        }

        //Index mapping that rotates a sequence by the given shift
        private static int[] GetIShift(int length, int shift)
        {
            // Shifts of length or more wrap around, so shift 5 on length 4 acts as shift 1. Length
            // 0 would divide by zero here.
            if (shift >= length)
            {
                shift = shift % length;
            }
            int[] i = new int[length];
            // Position j takes the element at (j + shift) mod length, which is a left rotation.
            for (int j = 0; j < length; j++)
            {
                if (j + shift >= length)
                {
                    i[j] = j + shift - length;
                }
                else
                {
                    i[j] = j + shift;
                }
            }
            return i;
        }

        

        //Output the library file
        private void WriteOutputLib()
        {
            using (System.IO.StreamWriter writer = System.IO.File.AppendText(this.pathToWriteLib))
            {
                foreach (AnnotatedSpectrum spec in OutputQueueLib.GetConsumingEnumerable())
                {
                    ParserMSP.writeLibrarySpectrum(spec, writer);
                }
            }
        }

        //Output the csv file
        private void WriteOutputCsv()
        {
            using (System.IO.StreamWriter writer = System.IO.File.AppendText(this.pathToWriteCsv))
            {
                foreach (string spec in OutputQueueCsv.GetConsumingEnumerable())
                {
                    writer.WriteLine(spec);
                }
            }
        }

        //multi-thread process
        private void PushInputSpectrum()
        {
            // processTasks is appended from this thread only. The main thread waits on it after
            // input completes, when this loop has ended.
            foreach (var pair in InputQueueLib.GetConsumingEnumerable())
            {
                processTasks.Add(Task.Factory.StartNew(() =>
                {
                    ConstructDecoySpectrum((AnnotatedSpectrum)pair.Item2, fragmentTolerance, OutputQueueLib, OutputQueueCsv);
                }, alltaskToken.Token));
            }
        }

    }
}
