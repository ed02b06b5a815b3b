using MSAna.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MSAna.Core
{
    /// <summary>
    /// A logic for creating a sequence-altered decoy library that holds one decoy for every target.
    /// </summary>
    public class SequenceDecoyGenerator : IDecoyLibraryGenerator
    {
        /// <summary>
        /// The type of shuffling done on the input sequence to obtain the decoy.
        /// </summary>
        public DecoyType type;
        /// <summary>
        /// The tolerance with which matching fragments will be determined.
        /// </summary>
        public Tolerance fragmentTolerance;
        /// <summary>
        /// The number of shuffles that will be done on the sequence
        /// </summary>
        public int shiftNumber;
        public Boolean peakShadowing;
        public Tolerance peakShadowingWindow;

        public static String DECOY_IDENTIFIER = "DECOY_";

        private BlockingCollection<Tuple<long, Spectrum>> InputQueueLib;
        private BlockingCollection<AnnotatedSpectrum> OutputQueueLib;
        private BlockingCollection<String> OutputQueueCsv;

        private string pathToWriteLib;
        private string pathToWriteCsv;
        private CancellationTokenSource alltaskToken;
        private List<Task> inputTasks;
        private List<Task> processTasks;
        private List<Task> outputTasks;

        /// <summary>
        /// Constructor that initializes the decoy generator.
        /// </summary>
        /// <param name="type">The algorithm of shuffling to be used.</param>
        /// <param name="fragmentTolerance">The tolerance within which matching fragments will be identified.</param>
        /// <param name="shiftNumber">The number of shuffles done on the sequence</param>
        public SequenceDecoyGenerator(DecoyType type, Tolerance fragmentTolerance, int shiftNumber, 
            bool peakShadowing, Tolerance shadowWindow)
        {
            this.type = type;
            this.fragmentTolerance = fragmentTolerance;
            this.shiftNumber = shiftNumber;
            this.peakShadowing = peakShadowing;
            this.peakShadowingWindow = shadowWindow;
        }

        /// <summary>
        /// Helper fuction for naming the decoy library file
        /// </summary>
        public String GetDecoyFileIdentifier()
        {
            // The file suffix is built from tolerance, mode, optional shadow window and shift
            // count, e.g. 20 ppm, Shuffle, no shadowing, shift 3 gives "_20PPM_SHUFFLE_3". Values
            // are rounded, so 0.5 and 1.4 of the same unit give the same name.
            String ft = "_" + Math.Round(fragmentTolerance.Value) + fragmentTolerance.Unit.ToString().ToUpper();
            String mode = "";
            switch (type)
            {
                case DecoyType.Shift:
                    mode = "_SHIFT_";
                    break;
                case DecoyType.Shuffle:
                    mode = "_SHUFFLE_";
                    break;
                case DecoyType.Reverse:
                    mode = "_REVERSE_";
                    break;
            }
            String shadow = "";
            if (this.peakShadowing)
            {
                shadow +=
                    "S" +
                    Math.Round(this.peakShadowingWindow.Value) +
                    this.peakShadowingWindow.Unit.ToString().ToUpper() +
                    "_";
            }

            return ft + mode + shadow + this.shiftNumber;
        }

        /// <summary>
        /// Writes decoy spectra of a library (library can be the same as target library) out to a file.
        /// </summary>
        /// <param name="pathToWrite">The location to which the decoys will be written.</param>
        /// <param name="libraryDataAccess">The data access object offering access to spectral library data.</param>
        /// <param name="subsetOfLibraryIDs">The subset of library IDs to create the decoys for (empty to select entire library)</param>
        public void CreateDecoyLibrary(String pathToWrite, SQLiteSpectrumAccessor libraryDataAccess, IEnumerable<long> subsetOfLibraryIDs)
        {
            pathToWriteLib = pathToWrite;
            // The CSV sits next to the library, with the extension changed to ".csv".
            pathToWriteCsv = Path.ChangeExtension(pathToWrite, ".csv");
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(pathToWriteLib))))
                throw new IOException("Could not find the directory to write the decoy library in: " + pathToWrite);

            // Both writers append to their files, so any earlier output is deleted first to keep
            // runs from mixing.
            if (File.Exists(pathToWriteLib))
                File.Delete(pathToWriteLib);
            if (File.Exists(pathToWriteCsv))
                File.Delete(pathToWriteCsv);

            alltaskToken = new CancellationTokenSource();
            InputQueueLib = new BlockingCollection<Tuple<long, Spectrum>>();
            OutputQueueLib = new BlockingCollection<AnnotatedSpectrum>();
            OutputQueueCsv = new BlockingCollection<string>();
            inputTasks = new List<Task>();
            processTasks = new List<Task>();
            outputTasks = new List<Task>();

            try
            {
                Task pushTask = Task.Factory.StartNew(() =>
                {
                    PushInputSpectrum();
                }, alltaskToken.Token);
                Task outputTaskLib = Task.Factory.StartNew(() =>
                {
                    WriteOutputLib();
                }, alltaskToken.Token);
                Task outputTaskCsv = Task.Factory.StartNew(() =>
                {
                    WriteOutputCsv();
                }, alltaskToken.Token);
                inputTasks.Add(pushTask);
                outputTasks.Add(outputTaskLib);
                outputTasks.Add(outputTaskCsv);

                StringBuilder sb = new StringBuilder();
                // The header is built from the keys of an empty spectrum's breakdown, so its
                // columns come in the same order as the rows. Each key gives a count column ("#")
                // and a percentage column ("%"), matching the two values written per key in
                // ConstructDecoySpectrum.
                foreach (String s in Annotator.GetAnnotationBreakdown(new Spectrum(), null, false).Keys)
                {
                    if (sb.Length > 0)
                        sb.Append(",");
                    sb.Append(s + "#");
                    sb.Append("," + s + "%");
                }
                // The header is queued before any spectrum is streamed, so it is always the first
                // CSV line.
                OutputQueueCsv.Add(sb.ToString());

                Task getTask = Task.Factory.StartNew(() =>
                {
                    libraryDataAccess.StreamSpectraByID(subsetOfLibraryIDs, InputQueueLib);
                });
                inputTasks.Add(getTask);

                // The waits must stay in this order. PushInputSpectrum is one of the input tasks,
                // and it only finishes once InputQueueLib is completed and drained, so the loader
                // is waited on before the queue is completed, and PushInputSpectrum after it; then
                // all process tasks exist before processTasks is waited on. The output queues can
                // only be closed after every producer has finished, or late decoys would be lost.
                getTask.Wait();
                InputQueueLib.CompleteAdding();
                pushTask.Wait();
                Task.WaitAll(processTasks.ToArray());
                OutputQueueLib.CompleteAdding();
                OutputQueueCsv.CompleteAdding();
                Task.WaitAll(outputTasks.ToArray());
            }
            catch (Exception e)
            {
                // Cancellation stops tasks that have not started yet. Completing the queues ends
                // the consuming loops, so the waits below can return.
                alltaskToken.Cancel();
                InputQueueLib.CompleteAdding();
                OutputQueueLib.CompleteAdding();
                OutputQueueCsv.CompleteAdding();
                try { Task.WaitAll(inputTasks.ToArray()); } catch (AggregateException) { }
                try { Task.WaitAll(processTasks.ToArray()); } catch (AggregateException) { }
                try { Task.WaitAll(outputTasks.ToArray()); } catch (AggregateException) { }
                throw new Exception($"Encountered an error while creating decoy spectra.", e);
            }
            finally
            {
                InputQueueLib.Dispose();
                OutputQueueLib.Dispose();
                OutputQueueCsv.Dispose();
                foreach (Task t in processTasks)
                    t.Dispose();
                foreach (Task t in outputTasks)
                    t.Dispose();
                alltaskToken.Dispose();
            }
        }

        /// <summary>
        /// Constructs a decoy spectrum with a given type. Synthetic spectra with modified peptide sequences will be written to an output library and csv files containing
        /// annotation breakdowns.
        /// </summary>
        /// <param name="spectrum">The library spectrum from which the decoy should be built.</param>
        /// <param name="type">The type of shift or shuffle to be performed.</param>
        /// <param name="fragmenttol">The tolerance with which to work with fragments matching the library sequence.</param>
        /// <param name="OutputQueueLib">The queue to which the resulting decoy library will be written.</param>
        /// <param name="OutputQueueCsv">The queue to which the resulting annotated decoy library will be written.</param>
        private static void ConstructDecoySpectrum(AnnotatedSpectrum spectrum, DecoyType type, Tolerance fragmenttol,
            Boolean peakShadowing, Tolerance shadowWindow, int shift, BlockingCollection<AnnotatedSpectrum> OutputQueueLib, BlockingCollection<String> OutputQueueCsv)
        {
            // An empty result means no decoy differs from the target, so this spectrum gets no
            // decoy and no CSV row.
            PeptideAcid[] sequence = CreateShiftedSequence(spectrum.Peptide, type, shift);
            if (sequence.Length < 1)
                return;

            // The annotation is computed once and used both for the CSV statistics and for moving
            // peaks, so both describe the same matches.
            Dictionary<int, PeakAnnotation> annotations = Annotator.GetAnnotatedSpectrumPeaks(spectrum, fragmenttol, MStype.HCD, 2);

            StringBuilder sb = new StringBuilder();
            foreach (Tuple<int, double> tp in Annotator.GetAnnotationBreakdown(spectrum, annotations, true).Values)
            {
                if (sb.Length > 0)
                    sb.Append(",");
                sb.Append(tp.Item1);
                sb.Append("," + tp.Item2);
            }
            // After a failure the queues are completed, and this check lets late tasks skip their
            // output instead of adding to a closed queue.
            if (!OutputQueueCsv.IsAddingCompleted)
                OutputQueueCsv.Add(sb.ToString());

            AnnotatedSpectrum decoySpectrum = ConstructShiftedSpectrum(spectrum, annotations, sequence, fragmenttol, peakShadowing, shadowWindow);
            decoySpectrum.Peptide = sequence;
            // The decoy keeps the target's precursor m/z and charge. Only the sequence and the
            // fragment peaks change.
            decoySpectrum.PrecursorMZ = spectrum.PrecursorMZ;
            decoySpectrum.Charge = spectrum.Charge;
            decoySpectrum.UnchargedPrecursor = ChemicalUtils.CalculateUnchargedMass(decoySpectrum.PrecursorMZ, decoySpectrum.Charge, true);
            decoySpectrum.Decoy = true;
            // The set removes repeated accessions, so each decoy protein is listed once.
            foreach (String acc in new HashSet<String>(spectrum.Proteins))
            {
                String s = ChemicalUtils.ExtractAccession(acc);
                decoySpectrum.Proteins.Add(DECOY_IDENTIFIER + s);
            }

            if (!OutputQueueLib.IsAddingCompleted)
                OutputQueueLib.Add(decoySpectrum);
        }

        /// <summary>
        /// The first two and the last two residues stay in place, and only the middle (length - 4)
        /// is rearranged. Example: length 10 and shift 2 give core indices [2,3,4,5,0,1], so decoy
        /// positions 2..7 take residues 4,5,6,7,2,3.
        /// </summary>
        public static PeptideAcid[] CreateShiftedSequence(PeptideAcid[] sequence, DecoyType type, int shiftNumber)
        {
            string nameUnmod = ChemicalUtils.FormatPeptideSequence(sequence);
            int length = sequence.Length;
            int shift = shiftNumber;
            PeptideAcid[] decoysequence = new PeptideAcid[length];
            bool success = false;
            int[] indices = Enumerable.Range(0, length).ToArray();
            // A core of fewer than two residues has no other order, so there is no decoy.
            if (length < 6)
                return new PeptideAcid[0];

            while (!success)
            {
                switch (type)
                {
                    case DecoyType.Shift:
                        indices = GetIShift(length - 4, shift);
                        break;
                    case DecoyType.Shuffle:
                        // The seed comes from the shift and the string hash of the sequence, so
                        // the same peptide with the same shift gets the same shuffle within a
                        // process.
                        indices = GetIShuffle(length - 4, shift * nameUnmod.GetHashCode());
                        break;
                    case DecoyType.Reverse:
                        indices = GetIReverse(length - 4);
                        break;
                }
                decoysequence[length - 1] = sequence[length - 1];
                decoysequence[length - 2] = sequence[length - 2];
                decoysequence[0] = sequence[0];
                decoysequence[1] = sequence[1];
                for (int i = 2; i < length - 2; i++)
                {
                    decoysequence[i] = sequence[indices[i - 2] + 2];
                }

                String shuffledname = ChemicalUtils.FormatPeptideSequence(decoysequence);
                // If the rearranged sequence reads the same as the target, the shift is raised and
                // the rearrangement tried again. Reverse has only one arrangement, so it gives up
                // at once. Shift and Shuffle give up once the shift reaches the core length.
                if (shuffledname.Equals(nameUnmod))
                {
                    shift++;
                    if (shift >= length - 4 || type == DecoyType.Reverse)
                    {
                        return new PeptideAcid[0];
                    }
                }
                else
                {
                    success = true;
                }
            }

            return decoysequence;
        }

        /// <summary>
        /// This builds a spectrum for a given sequence and precursor. Unlike a decoy, it keeps the
        /// original proteins and is marked Synthetic.
        /// </summary>
        public static AnnotatedSpectrum ConstructSyntheticSpectrum(AnnotatedSpectrum spectrum,
            PeptideAcid[] newsequence, double newprecursor, 
            Tolerance fragmenttol, Boolean peakShadowing, Tolerance shadowWindow)
        {
            Dictionary<int, PeakAnnotation> annotations = Annotator.GetAnnotatedSpectrumPeaks(spectrum, fragmenttol, MStype.HCD, 2);
            AnnotatedSpectrum decoySpectrum = ConstructShiftedSpectrum(spectrum, annotations, newsequence, fragmenttol, peakShadowing, shadowWindow);
            decoySpectrum.Peptide = newsequence;
            decoySpectrum.PrecursorMZ = newprecursor;
            decoySpectrum.Charge = spectrum.Charge;
            decoySpectrum.UnchargedPrecursor = ChemicalUtils.CalculateUnchargedMass(decoySpectrum.PrecursorMZ, decoySpectrum.Charge, true);
            decoySpectrum.Proteins = spectrum.Proteins;
            decoySpectrum.Synthetic = true;
            return decoySpectrum;
        }

        /// <summary>
        /// Each annotated peak moves by the theoretical mass difference of its fragment between the
        /// new sequence and the old one. Peaks that land on the same index have their intensities
        /// added. Shifted masses of 1 or less are dropped.
        /// </summary>
        private static AnnotatedSpectrum ConstructShiftedSpectrum(AnnotatedSpectrum spectrum, Dictionary<int, PeakAnnotation> annotations, 
            PeptideAcid[] newsequence, Tolerance fragmenttol, Boolean peakShadowing, Tolerance shadowWindow)
        {
            AnnotatedSpectrum decoySpectrum = new AnnotatedSpectrum();
            decoySpectrum.Scan = spectrum.Scan;
            decoySpectrum.spectrumID = spectrum.spectrumID;
            decoySpectrum.libraryID = spectrum.libraryID;
            decoySpectrum.Peaks = new Dictionary<int, double>(annotations.Count);
            decoySpectrum.Masses = new SortedSet<double>();
            Dictionary<double, double> matchMassDelta = new Dictionary<double, double>(annotations.Count);
            foreach (KeyValuePair<int, PeakAnnotation> pair in annotations)
            {
                PeakAnnotation ann = pair.Value;
                double realPeakMass = ChemicalUtils.CalculateMass(pair.Key);
                double idealPeakMassShift = ann.GetTheoreticalMass(newsequence) - ann.GetTheoreticalMass(spectrum.Peptide);
                // The real mass of each matched peak is mapped to its shift, so that shadowing can
                // reuse the shift for unmatched peaks nearby.
                matchMassDelta.Add(realPeakMass, idealPeakMassShift);
                double shiftMass = realPeakMass + idealPeakMassShift;
                if (shiftMass <= 1)
                    continue;

                int shiftedIndex = ChemicalUtils.CalculateIndex(shiftMass);
                double currentIntensity = 0;
                if (decoySpectrum.Peaks.TryGetValue(shiftedIndex, out currentIntensity))
                {
                    decoySpectrum.Peaks[shiftedIndex] = currentIntensity + spectrum.Peaks[pair.Key];
                }
                else
                {
                    decoySpectrum.Masses.Add(shiftMass);
                    decoySpectrum.Peaks.Add(shiftedIndex, spectrum.Peaks[pair.Key]);
                }
            }
            if (peakShadowing)
            {
                // With shadowing, an unmatched peak within the window of a matched peak moves with
                // that matched peak's shift, taking the first match returned. Unmatched peaks with
                // no nearby match keep their mass.
                IEnumerable<int> remainingPeaks = spectrum.Peaks.Keys.Except(annotations.Keys);
                SortedSet<Double> matchedMasses = new SortedSet<double>(matchMassDelta.Keys);
                foreach (int unmatchedIndex in remainingPeaks)
                {
                    double mass = ChemicalUtils.CalculateMass(unmatchedIndex);
                    List<Double> matches = SpectrumProcessingTools.MatchPeak(matchedMasses, mass, shadowWindow);
                    double addedMass = 0;
                    if (matches.Count > 0)
                    {
                        addedMass = matchMassDelta[matches.First()];
                    }
                    double shiftMass = mass + addedMass;
                    if (shiftMass <= 1)
                        continue;
                    int shiftedIndex = ChemicalUtils.CalculateIndex(shiftMass);
                    double currentIntensity = 0;
                    if (decoySpectrum.Peaks.TryGetValue(shiftedIndex, out currentIntensity))
                    {
                        decoySpectrum.Peaks[shiftedIndex] = currentIntensity + spectrum.Peaks[unmatchedIndex];
                    }
                    else
                    {
                        decoySpectrum.Masses.Add(shiftMass);
                        decoySpectrum.Peaks.Add(shiftedIndex, spectrum.Peaks[unmatchedIndex]);
                    }
                }
            }
            else
            {
                // Without shadowing, unmatched peaks keep their original index and intensity, and
                // are added to any moved peak already at that index.
                foreach (int unmatchedIndex in spectrum.Peaks.Keys.Except(annotations.Keys))
                {
                    double currentIntensity = 0;
                    if (decoySpectrum.Peaks.TryGetValue(unmatchedIndex, out currentIntensity))
                    {
                        decoySpectrum.Peaks[unmatchedIndex] = currentIntensity + spectrum.Peaks[unmatchedIndex];
                    }
                    else
                    {
                        decoySpectrum.Masses.Add(ChemicalUtils.CalculateMass(unmatchedIndex));
                        decoySpectrum.Peaks.Add(unmatchedIndex, spectrum.Peaks[unmatchedIndex]);
                    }
                }
            }
            return decoySpectrum;
        }

        /// <summary>
        /// Static function for getting the indices of a reverse.
        /// </summary>
        /// <param name="length">The length of the sequence that shall be shifted.</param>
        private static int[] GetIReverse(int length)
        {
            int[] indices = new int[length];

            indices[length - 2] = length - 2;
            indices[length - 1] = length - 1;
            indices[0] = 0;

            for (int i = 1; i < length - 2; i++)
            {
                indices[i] = length - 2 - i;
            }
            return indices;
        }

        /// <summary>
        /// Performs a shift using a set of given indices
        /// </summary>
        /// <param name="length">The length of the sequence.</param>
        /// <param name="shift">The shift distance.</param>
        private static int[] GetIShift(int length, int shift)
        {
            // The shift wraps around the core length, so the result is a rotation. Example: length
            // 6 and shift 8 act as shift 2.
            if (shift >= length)
                shift = shift % length;

            int[] indices = new int[length];

            for (int i = 0; i < length; i++)
            {
                if (i + shift >= length)
                    indices[i] = (i + shift) - length;
                else
                    indices[i] = (i + shift);
            }
            return indices;
        }

        /// <summary>
        /// Shuffles a given array of a given given seed.
        /// </summary>
        /// <param name="length">The length of the sequence.</param>
        /// <param name="seed">The seed of the random shuffle.</param>
        private static int[] GetIShuffle(int length, int seed)
        {
            // This is a Fisher-Yates shuffle. A fixed seed gives a fixed order.
            int[] indices = Enumerable.Range(0, length).ToArray();
            int n = length;
            Random rng = new Random(seed);

            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                int value = indices[k];
                indices[k] = indices[n];
                indices[n] = value;
            }

            return indices;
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

        private void WriteOutputCsv()
        {
            using (var sw = File.AppendText(pathToWriteCsv))
            {
                foreach (String s in OutputQueueCsv.GetConsumingEnumerable())
                {
                    sw.WriteLine(s);
                }
            }
        }

        private void PushInputSpectrum()
        {
            // One task is started per spectrum, and each is recorded in processTasks so
            // CreateDecoyLibrary can wait for all of them.
            foreach (Tuple<long, Spectrum> pair in InputQueueLib.GetConsumingEnumerable())
            {
                Task task = Task.Factory.StartNew(() =>
                {
                    ConstructDecoySpectrum((AnnotatedSpectrum)pair.Item2, this.type, this.fragmentTolerance, this.peakShadowing,
                        this.peakShadowingWindow, this.shiftNumber, OutputQueueLib, OutputQueueCsv);
                }, alltaskToken.Token);
                processTasks.Add(task);
            }
        }
    }
}
