/*
 * Indexes spectral libraries in .msp text format and reads their spectra back on demand. Loading a
 * file scans it once, line by line, and records for each spectrum only where its block starts and
 * how many lines it spans, plus its precursor m/z, charge and sequence in lookup maps; the
 * spectrum text itself is not kept. Fetching or streaming by ID sorts the requested entries by
 * file and line offset so each file is read forward in one pass, cutting out each block and
 * handing it to ParserMSP. File and spectrum IDs come from counters shared across all loaded
 * files, and an ID must have been indexed before it can be fetched.
 */
using MSAna.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MSAna.Core
{
    public class TextBasedLibSpecAccessor : ISpectrumContainer
    {
        private static readonly string[] supportedFormats = new string[] { ".msp" };

        private SQLiteSpectrumAccessor databaseAccessor;

        /// <summary>
        /// Maps each file ID, issued from fileNumber and starting at 1, to the path it was loaded
        /// from; the fetch methods reopen files through this map.
        /// </summary>
        private Dictionary<int, string> libraryFiles = new Dictionary<int, string>();
        /// <summary>
        /// Maps each spectrum ID to (file ID, zero-based line number of its "Name:" line, number of
        /// lines in its block). The fetch methods sort these tuples to plan one forward read per
        /// file.
        /// </summary>
        private Dictionary<long, Tuple<int, int, short>> libraryIndex = new Dictionary<long, Tuple<int, int, short>>();

        /// <summary>
        /// Last issued file ID and last issued spectrum ID. Both only grow, so spectrum IDs stay
        /// unique across every file loaded into this instance.
        /// </summary>
        private int fileNumber = 0;
        private long spectraNumber = 0;

        /// <summary>
        /// Holds each distinct precursor m/z once; two spectra with the same m/z add one entry here
        /// but two to libraryMZtoID.
        /// </summary>
        private SortedSet<double> libraryMZ = new SortedSet<double>();
        private Dictionary<long, double> libraryIDtoMZ = new Dictionary<long, double>();

        private Dictionary<long, short> libraryIDtoCharge = new Dictionary<long, short>();

        /// <summary>
        /// Groups spectrum IDs with their charges under each precursor m/z, sorted by m/z.
        /// </summary>
        private SortedDictionary<double, List<Tuple<long, short>>> libraryMZtoID = new SortedDictionary<double, List<Tuple<long, short>>>();

        private SortedDictionary<string, List<long>> librarySequencetoID = new SortedDictionary<string, List<long>>();

        private Dictionary<long, string> libraryIDtoSequence = new Dictionary<long, string>();

        public TextBasedLibSpecAccessor(SQLiteSpectrumAccessor accessor)
        {
            this.databaseAccessor = accessor;
        }

        /// <summary>
        /// Loads the files in enumeration order, so the first gets file ID 1, the second 2, and so
        /// on; an exception from any file leaves the constructor.
        /// </summary>
        public TextBasedLibSpecAccessor(IEnumerable<string> libraryFiles, SQLiteSpectrumAccessor accessor)
        {
            this.databaseAccessor = accessor;

            foreach (var libFile in libraryFiles)
            {
                AddSpectrumLibraryFile(libFile);
            }
        }

        /// <summary>
        /// Indexes every spectrum in one .msp file and returns one record per spectrum, in file
        /// order, for the caller to store.
        /// </summary>
        public List<SpectrumRecord> AddSpectrumLibraryFile(string libraryFile)
        {
            List<SpectrumRecord> insertValues = new List<SpectrumRecord>();

            try
            {
                var extension = Path.GetExtension(libraryFile);
                // The comparison is ordinal, so ".MSP" or ".Msp" is rejected as well.
                if (extension == null || !extension.Equals(".msp"))
                {
                    throw new ArgumentOutOfRangeException($"Spectral library file is not in .msp format. Only libraries in .msp format are supported");
                }

                // Blocks, polling every five seconds, while a file with content cannot be opened;
                // a missing file goes on to the not-found handler and an empty one yields no
                // records.
                while (File.Exists(libraryFile) && new FileInfo(libraryFile).Length > 0 && !CheckFileAccess(libraryFile))
                {
                    Thread.Sleep(5000);
                }

                using (StreamReader sr = File.OpenText(libraryFile))
                {
                    // The file ID is taken before any line is read, so a file with no "Name:" line
                    // still gets an ID and a libraryFiles entry but adds no spectra.
                    fileNumber = fileNumber + 1;
                    int fileID = fileNumber;

                    libraryFiles.Add(fileID, libraryFile);

                    int lineNumber = 0;
                    string line = string.Empty;

                    bool initialSpectrum = true;
                    int blockOffset = 0;
                    short blockLength = 0;
                    double precursorMZ = 0;
                    short precursorCharge = 0;
                    string sequence = "";

                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("Name:"))
                        {
                            // A spectrum is indexed when the next "Name:" line begins, because
                            // only then is its line count known; the last one after the loop.
                            if (initialSpectrum)
                            {
                                initialSpectrum = false;
                            }
                            else
                            {
                                SpectrumRecord record = AddSpectrumToIndex(fileID, blockOffset, blockLength, precursorMZ, precursorCharge, sequence);
                                insertValues.Add(record);
                            }

                            blockOffset = lineNumber;
                            blockLength = 0;
                            precursorCharge = 0;

                            // For "Name: AAK/2", the text after "Name:" trims to "AAK/2", giving
                            // sequence "AAK" and charge text "2"; any further "/" parts are
                            // ignored.
                            string[] nameParts = line.Substring(5).Trim().Split('/');
                            sequence = nameParts[0];
                            // If the charge text is missing or not a valid short, TryParse leaves
                            // the charge at 0.
                            short.TryParse(nameParts.Length > 1 ? nameParts[1] : "", out precursorCharge);
                        }
                        else if (line.StartsWith("Comment:"))
                        {
                            // The capture takes word characters around an optional run of dots, so
                            // "Parent=500.25" yields "500.25". A captured value that is not a
                            // number makes double.Parse throw FormatException, which is not caught
                            // here.
                            Match parentMatch = Regex.Match(line, @"Parent=\s*(\w+\.*\w+)");
                            if (parentMatch.Success)
                            {
                                precursorMZ = double.Parse(parentMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }

                        // Every line, including the "Name:" line and blank lines, counts toward
                        // the block, so blockLength is the number of lines to read back from
                        // blockOffset.
                        blockLength = (short)(blockLength + 1);
                        lineNumber = lineNumber + 1;
                    }

                    if (!initialSpectrum)
                    {
                        // Indexes the last spectrum, which has no following "Name:" line to
                        // trigger it.
                        insertValues.Add(AddSpectrumToIndex(fileID, blockOffset, blockLength, precursorMZ, precursorCharge, sequence));
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                // Rewraps with the file name in the exception's FileName property and the original
                // as its inner exception.
                throw new FileNotFoundException("Cannot find specified spectral library file", Path.GetFileName(libraryFile), e);
            }


            return insertValues;
        }

        /// <summary>
        /// Issues the next spectrum ID and writes it into the index and every lookup map; the Add
        /// calls rely on that ID being new.
        /// </summary>
        private SpectrumRecord AddSpectrumToIndex(int fileID, int blockOffset, short blockLength, double precursorMZ, short precursorCharge, string sequence)
        {
            spectraNumber = spectraNumber + 1;
            long spectrumID = spectraNumber;

            // Create the database record
            SpectrumRecord record = new SpectrumRecord();
            record.Id = spectrumID;
            record.Mass = precursorMZ;
            record.Charge = precursorCharge;
            record.Sequence = sequence;

            // Add to the index
            libraryIndex.Add(spectrumID, new Tuple<int, int, short>(fileID, blockOffset, blockLength));

            // Fill the lookup maps the getters return
            libraryMZ.Add(precursorMZ);
            libraryIDtoMZ.Add(spectrumID, precursorMZ);
            libraryIDtoCharge.Add(spectrumID, precursorCharge);
            if (!libraryMZtoID.TryGetValue(precursorMZ, out var mzIDs))
                libraryMZtoID.Add(precursorMZ, mzIDs = new List<Tuple<long, short>>());
            mzIDs.Add(new Tuple<long, short>(spectrumID, precursorCharge));
            libraryIDtoSequence.Add(spectrumID, sequence);

            return record;
        }


        /// <summary>
        /// Reads and parses the given spectra and returns them keyed by spectrum ID. A spectrum
        /// that fails to parse is logged and left out of the result. An ID that was never indexed
        /// throws KeyNotFoundException from the libraryIndex lookup.
        /// </summary>
        public IDictionary<long, Spectrum> FetchSpectraByID(IEnumerable<long> IDs)
        {
            var res = new Dictionary<long, Spectrum>();

            if (!IDs.Any())
            {
                return res;
            }

            // IDs are FileNumber, Orderd by FileNumber and then BlockOffset
            var orderedIDs = IDs.Select(x => new Tuple<int, int, short, long>(libraryIndex[x].Item1, libraryIndex[x].Item2, libraryIndex[x].Item3, x)).ToList();
            // Tuple comparison goes item by item, so entries sort by file ID, then by line offset,
            // which lets each file be read forward once.
            orderedIDs.Sort(); // Orders naturally first by fileNumber and then by blockOffSet

            var fileIDEnumerator = orderedIDs.GetEnumerator();

            int fileID = -1;
            string fileName = "";
            bool noMoreSpectra = false;

            fileIDEnumerator.MoveNext();
            while (!noMoreSpectra)
            {
                fileID = fileIDEnumerator.Current.Item1;
                fileName = libraryFiles[fileID];

                // Check if file is readable.
                while (!CheckFileAccess(fileName))
                {
                    Thread.Sleep(1000);
                }

                using (StreamReader sr = File.OpenText(fileName))
                {
                    int lineNumber = 0;
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Because the targets within a file are in offset order, a single counter
                        // compared against the current target finds each block in turn.
                        if (lineNumber == fileIDEnumerator.Current.Item2)
                        {
                            List<string> spectrumContents = new List<string>();
                            spectrumContents.Add(line);
                            for (int i = fileIDEnumerator.Current.Item3 - 1; i > 0; i--)
                            {
                                spectrumContents.Add(sr.ReadLine());
                                lineNumber++;
                            }

                            try
                            {
                                // The parser is given placeholder IDs, and the spectrum and
                                // library IDs are set on the result afterwards.
                                Spectrum spectrum = ParserMSP.parseLibrarySpectrum(spectrumContents, -1L, -1);
                                spectrum.spectrumID = fileIDEnumerator.Current.Item4;
                                spectrum.libraryID = fileIDEnumerator.Current.Item1;
                                res.Add(spectrum.spectrumID, spectrum);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error while parsing spectrum {fileIDEnumerator.Current.Item4} in file {libraryFiles[fileID]}: {ex.Message}. Skipping this spectrum!");
                            }

                            bool hasMoreSpectra = fileIDEnumerator.MoveNext();
                            if (!hasMoreSpectra)
                            {
                                noMoreSpectra = true;
                                break;
                            }
                            else if (fileIDEnumerator.Current.Item1 != fileID)
                            {
                                break;
                            }
                        }
                        lineNumber++;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Does the same walk as FetchSpectraByID, but parses each block on its own task, and tasks
        /// add (spectrum ID, spectrum) pairs to the collector as they finish, so arrival order need
        /// not follow ID or file order. The collector is marked complete when the method ends,
        /// whether it succeeds or fails, so a collector serves one call only. If the collector is
        /// bounded, Add blocks while it is full, so a consumer has to be taking items while this
        /// runs.
        /// </summary>
        public void StreamSpectraByID(IEnumerable<long> IDs, BlockingCollection<Tuple<long, Spectrum>> collector)
        {
            if (!IDs.Any())
            {
                return;
            }

            var orderedIDs = IDs.Select(x => new Tuple<int, int, short, long>(libraryIndex[x].Item1, libraryIndex[x].Item2, libraryIndex[x].Item3, x)).ToList();
            orderedIDs.Sort(); // Orders naturally first by fileNumber and then by blockOffSet

            CancellationTokenSource tokenSource = new CancellationTokenSource();

            List<Task> parsingThreads = new List<Task>();

            // Declared outside the try block so the catch block can name the file that was being
            // read.
            int fileID = -1;
            long spectrumID = -1;
            string fileName = "";

            try
            {
                var fileIDEnumerator = orderedIDs.GetEnumerator();
                bool noMoreSpectra = false;
                fileIDEnumerator.MoveNext();
                while (!noMoreSpectra)
                {
                    fileID = fileIDEnumerator.Current.Item1;
                    fileName = libraryFiles[fileID];

                    // Check if file is readable.
                    while (!CheckFileAccess(fileName))
                    {
                        Thread.Sleep(1000);
                    }

                    using (StreamReader sr = File.OpenText(fileName))
                    {
                        int lineNumber = 0;
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (lineNumber == fileIDEnumerator.Current.Item2)
                            {
                                spectrumID = fileIDEnumerator.Current.Item4;
                                List<string> spectrumContents = new List<string>();
                                spectrumContents.Add(line);
                                for (int i = fileIDEnumerator.Current.Item3 - 1; i > 0; i--)
                                {
                                    spectrumContents.Add(sr.ReadLine());
                                    lineNumber++;
                                }

                                parsingThreads.Add(PushParsedSpectrum(spectrumContents, spectrumID, fileID, collector, tokenSource));

                                bool hasMoreSpectra = fileIDEnumerator.MoveNext();
                                if (!hasMoreSpectra)
                                {
                                    noMoreSpectra = true;
                                    break;
                                }
                                else if (fileIDEnumerator.Current.Item1 != fileID)
                                {
                                    break;
                                }
                            }
                            lineNumber++;
                        }
                    }
                }
                // This is so that the backend waits for the spectrum parsing to complete,
                // otherwise for record that have no identifications,
                // the consumer will finalize the output files before this function is even completed
                Task.WaitAll(parsingThreads.ToArray());

                collector.CompleteAdding();

                return;
            }
            catch (Exception ex)
            {
                // Cancelling stops tasks that have not started yet, and completing the collection
                // lets a blocked consumer finish instead of waiting forever. The started tasks
                // are joined, so none is disposed while it runs.
                tokenSource.Cancel();
                collector.CompleteAdding();
                try { Task.WaitAll(parsingThreads.ToArray()); } catch (AggregateException) { }
                throw new Exception($"Error while parsing spectra from library file {fileName}.", ex);
            }
            finally
            {
                // On the success path every task has already finished in WaitAll before it is
                // disposed here.
                foreach (var thread in parsingThreads)
                {
                    thread.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts a task that parses one block with the real spectrum and file IDs and adds the
        /// result to the collector. Parse errors and failed adds are logged and swallowed, so the
        /// task does not fault on them; a token cancelled before the task starts keeps it from
        /// running at all.
        /// </summary>
        private Task PushParsedSpectrum(List<string> spectrumContents, long spectrumID, int fileID, BlockingCollection<Tuple<long, Spectrum>> collector, CancellationTokenSource tokenSource)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    AnnotatedSpectrum spectrum = ParserMSP.parseLibrarySpectrum(spectrumContents, spectrumID, fileID);
                    collector.Add(new Tuple<long, Spectrum>(spectrumID, spectrum));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error while parsing spectrum {spectrumID} in file {fileID}: {ex.Message}. Skipping this spectrum!");
                }

                return;
            }, tokenSource.Token);
        }

        /// <summary>
        /// Each getter returns a new collection, so adding or removing entries in it leaves the
        /// index unchanged.
        /// </summary>
        public HashSet<long> GetSpectraIDs()
        {
            return new HashSet<long>(libraryIndex.Keys);
        }

        public HashSet<int> GetLibraryIDs()
        {
            return new HashSet<int>(libraryFiles.Keys);
        }

        /// <summary>
        /// Returns an empty string instead of throwing when no file has that ID.
        /// </summary>
        public string GetLibraryByID(int ID)
        {
            if (libraryFiles.TryGetValue(ID, out string file))
            {
                return file;
            }
            return "";
        }

        public SortedSet<double> GetSpectraMZ()
        {
            return new SortedSet<double>(libraryMZ);
        }

        public Dictionary<long, double> GetMZMappingBasedOnID()
        {
            return new Dictionary<long, double>(libraryIDtoMZ);
        }

        public Dictionary<long, short> GetChargeMappingBasedOnID()
        {
            return new Dictionary<long, short>(libraryIDtoCharge);
        }

        /// <summary>
        /// The copy is shallow: the lists under each m/z are the same instances the index holds.
        /// </summary>
        public SortedDictionary<double, List<Tuple<long, short>>> GetIDandChargeMappingBasedOnMZ()
        {
            return new SortedDictionary<double, List<Tuple<long, short>>>(libraryMZtoID);
        }

        public Dictionary<long, string> GetSequenceMappingBasedOnID()
        {
            return new Dictionary<long, string>(libraryIDtoSequence);
        }

        /// <summary>
        /// Returns true only if the file opens and has at least one character to read; any
        /// exception while opening, and an empty file, both give false.
        /// </summary>
        public bool CheckFileAccess(string file)
        {
            try
            {
                using (StreamReader sr = File.OpenText(file))
                {
                    return sr.Peek() != -1;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
