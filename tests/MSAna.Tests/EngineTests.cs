/*
 * Exercises the spectral-library engine through its public types. It covers reading and writing
 * MSP and MGF text, indexing a library into an SQLite accessor, looking up candidates by precursor
 * m/z and charge, running a full search, and building decoy libraries. The helpers chain together:
 * LibraryDatabase indexes an MSP library, QueryDatabase turns an MGF file into a query database
 * through StreamAll, and Search runs the engine over both. Every test writes its inputs into its
 * own directory from TestData.TempDir, so tests share no files. EndsInTime wraps calls that could
 * block, so a hang fails an assertion instead of stalling the run.
 */
using MSAna.Core;
using MSAna.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MSAna.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Search passes Ppm10 as the precursor tolerance and Ppm20 as the fragment tolerance; the
        /// database tests use them the same way, Ppm10 for GetSearchSpace and Ppm20 for processing
        /// spectra.
        /// </summary>
        static readonly Tolerance Ppm10 = new Tolerance(10, "PPM");
        static readonly Tolerance Ppm20 = new Tolerance(20, "PPM");

        /// <summary>
        /// xUnit creates a new instance for every test, so TestData.Init runs before each one.
        /// </summary>
        public EngineTests() { TestData.Init(); }

        /// <summary>
        /// The text accessor parses the MSP file into records, which are written to SQLite and then
        /// indexed. The two false flags leave out the modification-shifted records that
        /// SpectrumDatabaseAddsModificationShiftsForOpenSearch turns on. dbFile is passed through
        /// unchanged, and the tests use both an empty string and a real path.
        /// </summary>
        static SQLiteSpectrumAccessor LibraryDatabase(string msp, out TextBasedLibSpecAccessor lib, string dbFile = "")
        {
            lib = new TextBasedLibSpecAccessor(null);
            var db = new SQLiteSpectrumAccessor(lib, dbFile);
            db.WriteSpectrumRecords(lib.AddSpectrumLibraryFile(msp), false, false);
            db.CreateIndex();
            return db;
        }

        /// <summary>
        /// Item1 is the id the container gives each spectrum, counted from 0 in file order. The
        /// stream runs on this thread, and the list is taken only after it returns and adding is
        /// closed.
        /// </summary>
        static List<Tuple<long, Spectrum>> StreamAll(TextSpectrumContainer container)
        {
            var collector = new BlockingCollection<Tuple<long, Spectrum>>();
            container.StreamAllSpectra(collector, CancellationToken.None);
            collector.CompleteAdding();
            return collector.ToList();
        }

        /// <summary>
        /// Each query spectrum becomes a record keyed by its stream id, with its precursor m/z as
        /// Mass and an empty sequence; unlike the library, no index is built.
        /// </summary>
        static SQLiteSpectrumAccessor QueryDatabase(string mgf)
        {
            var queries = new TextSpectrumContainer();
            queries.AddSpectrumFile(0, mgf);
            var db = new SQLiteSpectrumAccessor(queries, "");
            db.WriteSpectrumRecords(StreamAll(queries).Select(t => new SpectrumRecord { Id = t.Item1, Mass = t.Item2.PrecursorMZ, Charge = t.Item2.Charge, Sequence = "" }), false, false);
            return db;
        }

        /// <summary>
        /// Only the two databases vary between calls; every other engine setting is fixed for all
        /// search tests.
        /// </summary>
        static List<Result> Search(SQLiteSpectrumAccessor queries, SQLiteSpectrumAccessor library)
        {
            return new global::MSAna.Core.MSAna(queries, library, Ppm10, Ppm20, 1, false, new Tolerance(100, "DA"),
                false, true, 0.5, 15, 15, true, 1.0, false).Search();
        }

        /// <summary>Runs the call on another thread; false if it has not ended within ten seconds.</summary>
        static bool EndsInTime(Action call, out Exception error)
        {
            var task = Task.Run(call);
            // WhenAny completes with whichever task finishes first, so the comparison tells
            // whether the call beat the ten-second delay.
            bool ended = Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))).Result == task;
            // task.Exception wraps what the call threw in an AggregateException; taking
            // InnerException unwraps one level, and the result is null when the call succeeded or
            // is still running.
            error = task.Exception?.InnerException;
            return ended;
        }

        static string BestSequence(Result r)
        {
            // Scores maps a score to candidate indices, so the largest key holds the top-ranked
            // candidates; the first of them indexes Peptides.
            return ChemicalUtils.FormatPeptideSequence(r.Peptides[r.Scores[r.Scores.Keys.Max()][0]]);
        }

        [Fact]
        public void MspRoundTripKeepsModificationsAndPeaks()
        {
            string dir = TestData.TempDir();
            // Takes the FGMTDVSK entry from its Name line up to the first blank line.
            var lines = File.ReadAllLines(TestData.WriteMsp(dir)).SkipWhile(l => !l.StartsWith("Name: FGMTDVSK")).TakeWhile(l => l.Length > 0);
            AnnotatedSpectrum spectrum = ParserMSP.parseLibrarySpectrum(lines, 7, 1);
            // Peptide[0] is the N-terminal entry, so index 3 is the M of FGMTDVSK. The encoding
            // reads one modification at residue position 2, counted from 0 over F, G, M.
            Assert.True(spectrum.Peptide[3].HasModification(Modification.PSI_MOD.Oxidation));
            Assert.Equal("1/2,M,Oxidation", ParserMSP.EncodeModifications(spectrum.Peptide));

            string copy = Path.Combine(dir, "copy.msp");
            ParserMSP.writeLibrarySpectrum(spectrum, copy);
            // The written copy must give back the same peptide, a precursor equal to four
            // decimals, the same number of peaks and the protein.
            AnnotatedSpectrum back = ParserMSP.parseLibrarySpectrum(File.ReadAllLines(copy).TakeWhile(l => l.Length > 0));
            Assert.Equal(spectrum.Peptide, back.Peptide);
            Assert.Equal(spectrum.PrecursorMZ, back.PrecursorMZ, 4);
            Assert.Equal(spectrum.Masses.Count, back.Masses.Count);
            Assert.Contains("sp|PROT6|TEST", back.Proteins);

            // A modification read back from its JSON equals, and hashes like, the catalogue entry.
            var oxidation = Modification.ModTable["Oxidation"];
            // HashSet.Contains checks the hash first and then Equals, so this passes only if both
            // agree for the round-tripped modification.
            Assert.Contains(new Modification(oxidation.ToJson()), new HashSet<Modification> { oxidation });
        }

        [Fact]
        public void MspParserRejectsBadEntriesAndFlagsDecoys()
        {
            // Each of these three inputs must throw: an unreadable sequence, a peak count that
            // promises two peaks but lists one, and an unknown modification name.
            Assert.Throws<Exception>(() => ParserMSP.parseLibrarySpectrum(new[] { "Name: PEPXIDE/2" }));
            Assert.Throws<Exception>(() => ParserMSP.parseLibrarySpectrum(new[] { "Name: PEPTIDE/2", "Num peaks: 2", "300.1\t10" }));
            Assert.Throws<Exception>(() => ParserMSP.DecodeModifications("1/2,M,Unknownium", 10));
            // Nothing but a protein named SHIFT_P1 sets the Decoy flag here.
            var decoy = ParserMSP.parseLibrarySpectrum(new[] { "Name: PEPTIDE/2", "Comment: Parent=400.2 Protein=SHIFT_P1", "Num peaks: 1", "300.1\t10" });
            Assert.True(decoy.Decoy);
        }

        [Fact]
        public void MgfReadInFullAndByIdAndWrittenBack()
        {
            string dir = TestData.TempDir();
            var container = new TextSpectrumContainer();
            container.AddSpectrumFile(0, TestData.WriteMgf(dir));
            var all = StreamAll(container);
            // TestData writes eight query spectra, with ids from 0 in file order; id 3 is YLYEIAR.
            Assert.Equal(8, all.Count);
            Assert.Equal("query SESVVYADIK scan=1", all.First(t => t.Item1 == 0).Item2.Title);
            Assert.All(all, t => Assert.Equal(t.Item2.Peaks.Count, t.Item2.Masses.Count));

            var byId = container.FetchSpectraByID(new long[] { 3, 6 });
            Assert.Equal(new long[] { 3, 6 }, byId.Keys.OrderBy(k => k));
            Assert.Equal(TestData.PrecursorMZ("YLYEIAR", false), byId[3].PrecursorMZ, 4);

            var collector = new BlockingCollection<Tuple<long, Spectrum>>();
            // StreamSpectraByID closes the collector itself, unlike StreamAllSpectra, where
            // StreamAll has to call CompleteAdding.
            container.StreamSpectraByID(new long[] { 1, 2 }, collector);
            Assert.True(collector.IsAddingCompleted);
            Assert.Equal(new long[] { 1, 2 }, collector.Select(t => t.Item1).OrderBy(k => k));

            var spectrum = (AnnotatedSpectrum)byId[6];
            spectrum.SetSequence("FGMTDVSK");
            spectrum.Peptide[3].Modifications.Add(Modification.ModTable["Oxidation"]);
            // DebugWriter is process-wide, so it is initialised only once and is otherwise pointed
            // at this test's directory.
            if (!DebugWriter.IsInitialized()) DebugWriter.InitializeDebugWriter(dir); else DebugWriter.SetDirectory(dir);
            DebugWriter.Get().WriteMGFSpectra(new Spectrum[] { spectrum }, "dump");
            var reread = new TextSpectrumContainer();
            reread.AddSpectrumFile(1, Path.Combine(dir, "dump.mgf"));
            // Sequence, oxidation and peak count must all survive the MGF write and reread.
            var back = (AnnotatedSpectrum)StreamAll(reread).Single().Item2;
            Assert.Equal("FGMTDVSK", back.GetSequence());
            Assert.True(back.Peptide[3].HasModification(Modification.PSI_MOD.Oxidation));
            Assert.Equal(spectrum.Masses.Count, back.Masses.Count);
        }

        [Fact]
        public void MgfReaderSkipsIncompleteBlocksAndRejectsOtherFormats()
        {
            string dir = TestData.TempDir();
            string path = Path.Combine(dir, "bad.mgf");
            // Ids follow block order from 0. Block 0 has only two peaks and block 1 has no
            // PEPMASS. Block 3 gives a scan range and block 4 a negative charge. Only blocks 2 and
            // 4 come back, so of those two kinds of block only the negative-charge one is read.
            File.WriteAllText(path, "BEGIN IONS\nPEPMASS=500.1\nCHARGE=2+\n300.1 10\n400.1 20\nEND IONS\n" +
                "BEGIN IONS\nCHARGE=2+\n300.1 10\n400.1 20\n500.2 5\nEND IONS\n" +
                "BEGIN IONS\nPEPMASS=600.3 1200\nCHARGE=3+\nSCANS=MSMS:77\n300.1 10\n400.1 20\n500.2 5\nEND IONS\n" +
                "BEGIN IONS\nPEPMASS=650.3\nCHARGE=2+\nSCANS=80-84\n300.1 10\n400.1 20\n500.2 5\nEND IONS\n" +
                "BEGIN IONS\nPEPMASS=700.4\nCHARGE=2-\n300.1 10\n400.1 20\n500.2 5\nEND IONS\n");
            var container = new TextSpectrumContainer();
            container.AddSpectrumFile(0, path);
            var kept = StreamAll(container).Select(t => t.Item2).OrderBy(s => s.spectrumID).ToList();
            Assert.Equal(new long[] { 2, 4 }, kept.Select(s => s.spectrumID));
            Assert.Equal(77, kept[0].Scan);
            // The second PEPMASS field is not part of the m/z, and SCANS=MSMS:77 gives scan 77.
            Assert.Equal(600.3, kept[0].PrecursorMZ, 6);
            Assert.Equal((short)3, kept[0].Charge);
            Assert.Equal((short)2, kept[1].Charge);

            // Read one block at a time, every spectrum still comes through.
            using (var parser = new MSAna.Core.ParserMGF(TestData.WriteMgf(dir), 0, 0))
            {
                var batches = new List<AnnotatedSpectrum>();
                // Asking for one spectrum per call until the parser goes inactive must return
                // every spectrum in library order. The second word of each title is the sequence.
                while (parser.ParserIsActive())
                    batches.AddRange(parser.ParseSpectra(1, out _));
                Assert.Equal(TestData.Library.Select(l => l[0]), batches.Select(s => s.Title.Split(' ')[1]));
            }

            // A cancelled stream into a full collector stops quietly.
            var bounded = new BlockingCollection<Tuple<long, Spectrum>>(1);
            var cancel = new CancellationTokenSource();
            var streaming = Task.Run(() => container.StreamAllSpectra(bounded, cancel.Token));
            Thread.Sleep(200);
            cancel.Cancel();
            Assert.True(streaming.Wait(TimeSpan.FromSeconds(10)));

            string other = Path.Combine(dir, "peaks.txt");
            File.WriteAllText(other, "x");
            // A second file that is not MGF is refused with FileLoadException.
            Assert.Throws<FileLoadException>(() => container.AddSpectrumFile(1, other));
        }

        [Fact]
        public void SpectrumDatabaseIndexesLibraryAndCachesProcessedSpectra()
        {
            string dir = TestData.TempDir();
            string msp = TestData.WriteMsp(dir);
            // The same checks run against an in-memory database and a file-backed one.
            foreach (string dbFile in new[] { "", Path.Combine(dir, "lib") })
            {
                var db = LibraryDatabase(msp, out var lib, dbFile);
                Assert.Equal(8, db.GetSpectraIDs().Count);
                Assert.Equal(lib.GetSpectraIDs(), db.GetSpectraIDs());

                double mz = TestData.PrecursorMZ("AEFVEVTK", false);
                // Library ids count from 1 in file order, so id 3 is AEFVEVTK. Query 100 is only
                // 0.001 m/z off and inside 10 ppm. Query 101 has the exact m/z but charge 3, so
                // the charge must match too.
                var space = db.GetSearchSpace(new Dictionary<long, Tuple<double, short>> { { 100, Tuple.Create(mz + 0.001, (short)2) }, { 101, Tuple.Create(mz, (short)3) } }, Ppm10);
                Assert.Equal(3, space[100].Single().Item1);
                Assert.Empty(space[101]);

                var first = db.FetchProcessedSpectraByID(new long[] { 3, 7 }, Ppm20, 15, 5, 100, true);
                // Fetching processed spectra caches them, so ids 3 and 7 are cached and id 8,
                // never fetched, is not.
                Assert.Equal(2, db.CheckCachedSpectra(new long[] { 3, 7, 8 }).Item1.Count);
                var again = db.FetchProcessedSpectraByID(new long[] { 3, 7 }, Ppm20, 15, 5, 100, true);
                // The second fetch comes from the cache and must give the same peaks and
                // annotation.
                Assert.Equal(first[7].Masses, again[7].Masses);
                Assert.Equal("FGMTDVSK", ((AnnotatedSpectrum)again[7]).GetSequence());
                // Repeated ids and ids without cached data are left out.
                Assert.Equal(new long[] { 3 }, db.GetSpectrumData(new long[] { 3, 3, 99 }).Select(t => t.Item1));
                db.CloseConnection();
                // Closing leaves no files starting with lib_ beside the named database.
                Assert.Empty(Directory.GetFiles(dir, "lib_*"));
            }
        }

        [Fact]
        public void SpectrumDatabaseHandlesUnknownChargesAndFailingSources()
        {
            string dir = TestData.TempDir();
            var db = LibraryDatabase(TestData.WriteMsp(dir), out var lib);
            // Charges outside 1..20 have no search space: they are stored and find nothing.
            db.WriteSpectrumRecords(new[] { new SpectrumRecord { Id = 50, Mass = 500, Charge = 0, Sequence = "" }, new SpectrumRecord { Id = 51, Mass = 500, Charge = 25, Sequence = "" } }, false, false);
            var space = db.GetSearchSpace(new Dictionary<long, Tuple<double, short>> { { 1, Tuple.Create(500.0, (short)0) }, { 2, Tuple.Create(500.0, (short)25) } }, Ppm10);
            Assert.Empty(space[1]);
            Assert.Empty(space[2]);

            // Id 50 is in the database but not in the library index, so the source fails.
            Assert.True(EndsInTime(() => db.FetchProcessedSpectraByID(new long[] { 50 }, Ppm20, 15, 5, 100, true), out Exception error));
            // The accessor wraps the failure in its own AggregateException, inside the task's one
            // that EndsInTime already unwrapped, so two levels come off before
            // KeyNotFoundException.
            Assert.IsType<KeyNotFoundException>(((AggregateException)error.InnerException).InnerException);
        }

        [Fact]
        public void LibraryIndexFillsLookupsAndReadsAnyCulture()
        {
            string dir = TestData.TempDir();
            var lib = new TextBasedLibSpecAccessor(null);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // In de-DE the decimal separator is a comma, so reading the point-separated MSP values
            // must not depend on the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                lib.AddSpectrumLibraryFile(TestData.WriteMsp(dir));
                Assert.Equal(TestData.PrecursorMZ("AEFVEVTK", false), lib.GetMZMappingBasedOnID()[3], 3);
                Assert.Equal(TestData.PrecursorMZ("AEFVEVTK", false), lib.FetchSpectraByID(new long[] { 3 })[3].PrecursorMZ, 3);
            }
            finally
            {
                // Restoring the culture keeps it from leaking into other tests on this thread.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal((short)2, lib.GetChargeMappingBasedOnID()[8]);
            Assert.Equal("VNDMLGAK", lib.GetSequenceMappingBasedOnID()[8]);
            Assert.Equal(8, lib.GetSpectraMZ().Count);
            Assert.Equal(8, lib.GetIDandChargeMappingBasedOnMZ().Count);

            // A name without a charge is indexed with charge 0.
            string chargeless = Path.Combine(dir, "chargeless.msp");
            File.WriteAllText(chargeless, "Name: PEPTIDEK\nComment: Parent=465.2\nNum peaks: 1\n300.1\t10\n");
            Assert.Equal((short)0, lib.AddSpectrumLibraryFile(chargeless).Single().Charge);

            // A missing file is reported and an empty one yields nothing, without waiting.
            string empty = Path.Combine(dir, "empty.msp");
            File.WriteAllText(empty, "");
            // An empty library must return no records and raise no error.
            Assert.True(EndsInTime(() => Assert.Empty(lib.AddSpectrumLibraryFile(empty)), out Exception error));
            Assert.Null(error);
            Assert.True(EndsInTime(() => lib.AddSpectrumLibraryFile(Path.Combine(dir, "missing.msp")), out error));
            // AddSpectrumLibraryFile throws directly inside the task, so after one unwrap the
            // error is the FileNotFoundException itself.
            Assert.IsType<FileNotFoundException>(error);
        }

        [Fact]
        public void SpectrumDatabaseAddsModificationShiftsForOpenSearch()
        {
            string dir = TestData.TempDir();
            var lib = new TextBasedLibSpecAccessor(null);
            var db = new SQLiteSpectrumAccessor(lib, "");
            // With both flags true, shifted records are written for modifications, so a modified
            // precursor can find its unmodified library entry.
            db.WriteSpectrumRecords(lib.AddSpectrumLibraryFile(TestData.WriteMsp(dir)), true, true);
            double shifted = TestData.PrecursorMZ("VNDMLGAK", true);
            var space = db.GetSearchSpace(new Dictionary<long, Tuple<double, short>> { { 1, Tuple.Create(shifted, (short)2) } }, Ppm10);
            // The oxidised VNDMLGAK m/z finds library id 8 paired with the oxidation.
            Assert.Contains(space[1], c => c.Item1 == 8 && c.Item2 == Modification.PSI_MOD.Oxidation);
            // A path inside a folder that does not exist fails while the accessor is being built.
            Assert.Throws<IOException>(() => new SQLiteSpectrumAccessor(lib, Path.Combine(dir, "missing", "db")));
        }

        [Fact]
        public void SearchRanksEachQueryOwnPeptideFirst()
        {
            string dir = TestData.TempDir();
            var library = LibraryDatabase(TestData.WriteMsp(dir), out _);
            string mgf = TestData.WriteMgf(dir);
            // Each query has one unmatched peak more than its library spectrum.
            File.WriteAllText(mgf, File.ReadAllText(mgf).Replace("END IONS", "250.5 50.0\nEND IONS"));
            var results = Search(QueryDatabase(mgf), library);
            Assert.Equal(8, results.Count);
            foreach (var r in results)
            {
                // QuerySpectrumID is the query's stream id, from 0, so it indexes TestData.Library
                // directly.
                int query = int.Parse(r.QuerySpectrumID);
                Assert.Equal(TestData.Library[query][0], BestSequence(r));
                Assert.StartsWith("query " + TestData.Library[query][0], r.Title);
                int best = r.Scores[r.Scores.Keys.Max()][0];
                // AddScores index 2 holds the dot product of the best candidate.
                Assert.True(r.AddScores[best][2] > 0.95, "dot product " + r.AddScores[best][2]);
                // All library peaks are matched, out of all the query's peaks.
                Assert.Equal((int)r.AddScores[best][8], r.MatchedIons[best].Item1);
                Assert.Equal((int)r.AddScores[best][7], r.MatchedIons[best].Item2);
                // The extra 250.5 peak makes the query's peak count, index 7, exceed the matched
                // count, index 8.
                Assert.True(r.AddScores[best][7] > r.AddScores[best][8]);
            }
        }

        [Fact]
        public void SearchTablesAreBuiltWithoutConsoleOutput()
        {
            // A fresh copy of the engine, so its statistics tables are built here.
            var context = new AssemblyLoadContext("fresh", true);
            // Loading the same assembly file into a collectible context gives a separate copy
            // whose static constructor has not yet run.
            var engine = context.LoadFromAssemblyPath(typeof(global::MSAna.Core.MSAna).Assembly.Location);
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The static constructor is forced while Console.Out points at the StringWriter,
                // so anything it prints is captured.
                RuntimeHelpers.RunClassConstructor(engine.GetType("MSAna.Core.MSAna").TypeHandle);
            }
            finally
            {
                Console.SetOut(console);
                // The console is restored before unloading, so later tests write to the real
                // output even if the constructor throws.
                context.Unload();
            }
            Assert.Equal("", output.ToString());
        }

        [Fact]
        public void DecoyGeneratorsWriteOneDecoyPerTarget()
        {
            string dir = TestData.TempDir();
            var library = LibraryDatabase(TestData.WriteMsp(dir), out _);
            var ids = library.GetSpectraIDs();
            var targets = library.FetchSpectraByID(ids).Values.Cast<AnnotatedSpectrum>().ToList();
            var generators = new IDecoyLibraryGenerator[]
            {
                new SequenceDecoyGenerator(DecoyType.Shift, Ppm20, 1, true, new Tolerance(100, "DA")),
                new SequenceDecoyGenerator(DecoyType.Shuffle, Ppm20, 1, false, null),
                new SequenceDecoyGenerator(DecoyType.Reverse, Ppm20, 1, false, null),
                new SwapDecoyGenerator(true),
                new PrecursorSwapDecoyGenerator(true),
                new IonShiftDecoyGenerator(Ppm20),
            };
            // Identifiers must differ because they name the decoy files.
            Assert.Equal(generators.Length, generators.Select(g => g.GetDecoyFileIdentifier()).Distinct().Count());
            foreach (var generator in generators)
            {
                string path = Path.Combine(dir, "decoy" + generator.GetDecoyFileIdentifier() + ".msp");
                generator.CreateDecoyLibrary(path, library, ids);
                var decoys = new TextBasedLibSpecAccessor(null);
                var records = decoys.AddSpectrumLibraryFile(path);
                Assert.Equal(8, records.Count);
                var spectra = decoys.FetchSpectraByID(decoys.GetSpectraIDs()).Values.Cast<AnnotatedSpectrum>().ToList();
                Assert.All(spectra, s => Assert.True(s.Decoy));
                if (generator is SequenceDecoyGenerator || generator is IonShiftDecoyGenerator)
                {
                    // The sequence-based and ion-shift generators also write a CSV beside the MSP:
                    // nine lines for eight decoys.
                    Assert.Equal(9, File.ReadAllLines(path.Replace(".msp", ".csv")).Length);
                    foreach (var s in spectra)
                    {
                        Assert.DoesNotContain(s.GetSequence(), TestData.Library.Select(l => l[0]));
                        // Each decoy's uncharged mass must fit its new sequence: twice its
                        // charge-2 m/z minus two protons of 1.007276.
                        Assert.Equal(s.UnchargedPrecursor, TestData.PrecursorMZ(s.GetSequence(), s.Peptide.Any(p => p.HasModification())) * 2 - 2 * 1.007276, 2);
                    }
                }
                else
                {
                    // Swap partners lie more than 8 m/z apart, and the partner's peaks move by that much.
                    Assert.All(spectra, s => Assert.True(Math.Abs(s.Masses.Min - targets.Single(t => t.GetSequence() == s.GetSequence()).Masses.Min) > 8));
                }
            }
            // Swap pairs are written by parallel tasks; every run must write all of them.
            for (int run = 0; run < 5; run++)
            {
                string path = Path.Combine(dir, "swap" + run + ".msp");
                // Five runs give lost parallel writes a chance to show as a missing Name line.
                new SwapDecoyGenerator(false).CreateDecoyLibrary(path, library, ids);
                Assert.Equal(8, File.ReadLines(path).Count(l => l.StartsWith("Name:")));
            }
        }

        [Fact]
        public void DecoyGeneratorsRunAgainAndSkipWhatTheyCannotRearrange()
        {
            string dir = TestData.TempDir();
            // A two-residue peptide besides the eight, which no generator can rearrange or pair.
            string msp = TestData.WriteMsp(dir);
            File.AppendAllText(msp, "Name: GK/1\nComment: Parent=204.1343 Mods=0 Protein=sp|PROT8|TEST Scan=9\nNum peaks: 2\n58.0287\t50.0\n147.1128\t100.0\n\n");
            var library = LibraryDatabase(msp, out _);
            var ids = library.GetSpectraIDs();
            var generators = new IDecoyLibraryGenerator[]
            {
                new SequenceDecoyGenerator(DecoyType.Shift, Ppm20, 1, false, null),
                new SequenceDecoyGenerator(DecoyType.Reverse, Ppm20, 1, false, null),
                new SwapDecoyGenerator(false),
                new IonShiftDecoyGenerator(Ppm20),
            };
            foreach (var generator in generators)
            {
                string path = Path.Combine(dir, "again" + generator.GetDecoyFileIdentifier() + ".msp");
                // The same generator runs twice; each run writes the file anew.
                for (int run = 0; run < 2; run++)
                {
                    generator.CreateDecoyLibrary(path, library, ids);
                    // GK produces no decoy, so each run writes eight entries for the nine targets.
                    Assert.Equal(8, File.ReadLines(path).Count(l => l.StartsWith("Name:")));
                }
                // An empty id list must return promptly without error.
                Assert.True(EndsInTime(() => generator.CreateDecoyLibrary(path, library, new long[0]), out Exception error), generator.GetType().Name);
                Assert.Null(error);
                // That run also empties the file, even though the run before it wrote eight
                // entries.
                Assert.Empty(File.ReadLines(path));
            }
        }

        [Fact]
        public void ReverseDecoyKeepsTerminalResidues()
        {
            var target = new AnnotatedSpectrum();
            target.SetSequence("SESVVYADIK");
            // SESVVYADIK becomes SEAYVVSDIK: SE at the start and DIK at the end stay put, and the
            // stretch SVVYA between them is reversed to AYVVS.
            Assert.Equal("SEAYVVSDIK", ChemicalUtils.FormatPeptideSequence(SequenceDecoyGenerator.CreateShiftedSequence(target.Peptide, DecoyType.Reverse, 1)));
            // A shuffle may reorder residues but must keep the length.
            Assert.Equal("SESVVYADIK".Length, ChemicalUtils.FormatPeptideSequence(SequenceDecoyGenerator.CreateShiftedSequence(target.Peptide, DecoyType.Shuffle, 1)).Length);
            target.SetSequence("AAAAAAK");
            // For AAAAAAK the shift returns an empty sequence, the same result the generators skip
            // for GK.
            Assert.Empty(SequenceDecoyGenerator.CreateShiftedSequence(target.Peptide, DecoyType.Shift, 1));
            // Too short to rearrange.
            target.SetSequence("PEK");
            Assert.Empty(SequenceDecoyGenerator.CreateShiftedSequence(target.Peptide, DecoyType.Reverse, 1));
            target.SetSequence("GK");
            Assert.Empty(SequenceDecoyGenerator.CreateShiftedSequence(target.Peptide, DecoyType.Shift, 1));
        }
    }
}
