/*
 * Drives the AnaLibrarySearch node the way its host does. Settings are chosen first, then
 * OnNodeInitialized runs. Query spectra arrive in deliveries through SendSpectra, and
 * AllSpectraSent ends the run. Afterwards matches, custom columns and log messages are read from
 * ProcessingServices. Each RunNode call builds its own work folder with library and scratch
 * subfolders, so one test can run several nodes. Best and Column select the top match for a
 * spectrum and one of its stored column values.
 */
using MSAna.Utils;
using ProteomeDiscoverer.AnaLibrarySearch;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.PD.DataAccess;
using Xunit;

namespace MSAna.Tests
{
    /// <summary>The node as the host stand-in drives it.</summary>
    public class NodeTests
    {
        /// <summary>
        /// Runs before every test, as xUnit creates a fresh instance each time.
        /// </summary>
        public NodeTests() { TestData.Init(); }

        /// <summary>
        /// DecoySearch is on unless choices turns it off. choices runs before OnNodeInitialized, so
        /// its settings apply at set-up. afterInitialized runs after set-up but before the first
        /// delivery. perDelivery sets the delivery size, so 8 spectra with perDelivery 1 arrive in
        /// eight calls.
        /// </summary>
        static AnaLibrarySearch RunNode(Action<AnaLibrarySearch> choices, IEnumerable<Tuple<string, bool>> queries = null, int perDelivery = 8, double precursorOffset = 0, Action afterInitialized = null)
        {
            string work = Path.Combine(TestData.TempDir(), "run");
            string library = Path.Combine(work, "library");
            Directory.CreateDirectory(library);
            Directory.CreateDirectory(Path.Combine(work, "scratch"));
            string msp = TestData.WriteMsp(library);
            var spectra = MassSpectrumCollection.ReadMgf(TestData.WriteMgf(TestData.TempDir(), queries, precursorOffset));

            var node = new AnaLibrarySearch { NodeScratchDirectory = Path.Combine(work, "scratch") };
            node.SpectralLibraries.Values = new[] { new SpectrumLibrary { ID = 1, LibraryName = "library", FilePath = msp } };
            node.DecoySearch.Value = true;
            choices(node);
            node.OnNodeInitialized();
            afterInitialized?.Invoke();
            for (int i = 0; i < spectra.Count; i += perDelivery)
            {
                var delivery = new MassSpectrumCollection();
                delivery.AddRange(spectra.Skip(i).Take(perDelivery));
                node.SendSpectra(delivery);
            }
            node.AllSpectraSent();
            return node;
        }

        static PeptideMatch Best(PeptideSpectrumMatchesCollection matches, int spectrumID)
        {
            // The lowest SearchEngineRank is the top match for that spectrum.
            return matches.Single(m => m.SpectrumID == spectrumID).Matches.OrderBy(p => p.SearchEngineRank).First();
        }

        static object Column(AnaLibrarySearch node, string table, string column, PeptideMatch psm)
        {
            // Custom columns are keyed by table name, then column name, then peptide id.
            return node.ProcessingServices.EntityDataStorageService.CustomColumns[table][column][psm.PeptideID];
        }

        [Fact]
        public void SetUpReadsUserSettingsAndHostModifications()
        {
            var shifted = TestData.Library.Select(l => Tuple.Create(l[0], l[1] != "0")).ToList();
            var node = RunNode(n =>
            {
                n.DecoySearch.Value = false;
                // The match reports this modification as ModificationID 2, at position 2, the M of
                // FGMTDVSK counted from 0.
                n.DynMod_1.Modification = n.ProcessingServices.AminoAcidModificationService.Modifications[1];
                n.DynMod_1.Acids = new[] { new AminoAcidDO { OneLetterCode = 'M' } };
            });
            var targets = node.ProcessingServices.PeptideSpectrumMatchService.TargetMatches;
            Assert.Equal(8, targets.Count);
            Assert.Empty(node.ProcessingServices.PeptideSpectrumMatchService.DecoyMatches);
            PeptideMatch oxidized = Best(targets, 7);
            Assert.Equal("FGMTDVSK", oxidized.Sequence);
            var mod = Assert.Single(oxidized.Modifications);
            Assert.Equal(2, mod.ModificationID);
            Assert.Equal(2, mod.Position);

            // A query 3.4 ppm off is found with the default 10 ppm, not with the user's 2 ppm, even
            // when another node with the default is set up in between.
            var query = new[] { Tuple.Create("AEFVEVTK", false) };
            Assert.NotEmpty(RunNode(n => { }, query, precursorOffset: 0.0015).ProcessingServices.PeptideSpectrumMatchService.TargetMatches);
            // A second default node is set up between this node's set-up and its search. The
            // user's 2 ppm must still apply, so the tolerance cannot live in state shared between
            // nodes.
            Assert.Empty(RunNode(n => n.PrecursorTolerance.Value.Tolerance = 2, query, precursorOffset: 0.0015,
                afterInitialized: () => RunNode(n => { }, query, precursorOffset: 0.0015)).ProcessingServices.PeptideSpectrumMatchService.TargetMatches);
        }

        [Theory]
        [InlineData("Shift Sequence", "_20PPM_SHIFT_S100DA_1")]
        [InlineData("Shuffle Sequence", "_20PPM_SHUFFLE_S100DA_1")]
        [InlineData("Reverse Sequence", "_20PPM_REVERSE_S100DA_1")]
        [InlineData("Swap Precursor", "_SWAP")]
        public void LibraryPreparationBuildsTargetAndDecoyLibraries(string method, string identifier)
        {
            var node = RunNode(n => n.DecoyMethod.Value = method);
            string libraryFolder = Path.GetDirectoryName(node.SpectralLibraries.Values.Single().FilePath);
            // Prepared libraries go into an AnaDB folder beside the library folder, split into
            // target and decoy subfolders.
            string anadb = Directory.GetParent(libraryFolder) + @"\AnaDB";
            Assert.True(File.Exists(Path.Combine(anadb, "library", "target", "library.msp")));
            string decoys = Path.Combine(anadb, "library", "decoy", "library" + identifier + ".msp");
            Assert.Equal(8, File.ReadLines(decoys).Count(l => l.StartsWith("Name:")));
            // No SQLite files may remain in scratch once the run is over.
            Assert.Empty(Directory.GetFiles(node.NodeScratchDirectory, "*.sqlite"));
            Assert.Equal(8, node.ProcessingServices.PeptideSpectrumMatchService.DecoyMatches.Count);
        }

        [Fact]
        public void SearchStoresRankedTargetAndDecoyMatchesInBatches()
        {
            var node = RunNode(n =>
            {
                // With three spectra per batch and one spectrum per delivery, batches fill across
                // deliveries: 8 spectra make batches of 3, 3 and 2.
                n.SpectraPerBatch.Value = 3;
                n.FastaFiles.Values = new[] { new FastaFile { ID = 1, FileName = "proteins.fasta" } };
            }, perDelivery: 1);
            var service = node.ProcessingServices.PeptideSpectrumMatchService;
            Assert.Equal(8, service.TargetMatches.Count);
            Assert.Equal(8, service.DecoyMatches.Count);
            for (int id = 1; id <= 8; id++)
            {
                PeptideMatch target = Best(service.TargetMatches, id);
                PeptideMatch decoy = Best(service.DecoyMatches, id);
                Assert.Equal(TestData.Library[id - 1][0], target.Sequence);
                Assert.True(target.Scores["AnaScore"] > decoy.Scores["AnaScore"]);
                Assert.True(target.Scores["Dot"] > 0.95);
                Assert.Equal(target.MatchedIons, target.Scores["matchedIons"]);
                Assert.Equal("library", Column(node, "TargetPeptideSpectrumMatch", "Library File", target));
                Assert.Equal(id, Column(node, "TargetPeptideSpectrumMatch", "Library Scan", target));
                Assert.Equal(false, Column(node, "TargetPeptideSpectrumMatch", "Synthetic", target));
                // Without a chosen method, decoys come from the library whose name carries the
                // shift identifier.
                Assert.Equal("library_20PPM_SHIFT_S100DA_1", Column(node, "DecoyPeptideSpectrumMatch", "Library File", decoy));
                string protein = service.TargetProteins[target.ProteinSequenceIDs.Single()].Header;
                // Each target protein header is built from the library's protein and the library
                // name; spectrum id 1 maps to PROT0.
                Assert.Equal(">PROT" + (id - 1) + " from spectral library library", protein);
                Assert.StartsWith(">DECOY_PROT", service.DecoyProteins[decoy.ProteinSequenceIDs.Single()].Header);
            }
        }

        [Fact]
        public void OpenSearchFindsModifiedPeptideAsSyntheticCandidate()
        {
            var node = RunNode(n =>
            {
                n.DecoySearch.Value = false;
                n.OpenSearch.Value = true;
                n.OpenSearchThreshold.Value = 0;
                n.DynMod_1.Modification = n.ProcessingServices.AminoAcidModificationService.Modifications[1];
                n.DynMod_1.Acids = new[] { new AminoAcidDO { OneLetterCode = 'M' } };
            }, new[] { Tuple.Create("VNDMLGAK", true) });
            PeptideMatch best = Best(node.ProcessingServices.PeptideSpectrumMatchService.TargetMatches, 1);
            Assert.Equal("VNDMLGAK", best.Sequence);
            // The candidate was built from a modification shift rather than read from the library,
            // which the Synthetic column marks.
            Assert.Equal(true, Column(node, "TargetPeptideSpectrumMatch", "Synthetic", best));
            var mod = Assert.Single(best.Modifications);
            Assert.Equal(2, mod.ModificationID);
            // Position 3 is the M of VNDMLGAK counted from 0.
            Assert.Equal(3, mod.Position);
        }

        [Fact]
        public void EngineMessagesAndProgressReachTheHost()
        {
            var node = RunNode(n => n.DecoySearch.Value = false, new[] { Tuple.Create("YLYEIAR", false) });
            Assert.Contains("Info: Starting MS Ana Spectral Library Search", node.MessageLog);
            Logger.GetLogger().Warn("engine warning");
            // Logger is shared, so messages sent after the run still reach the node's MessageLog;
            // progress 0.5 shows as 50.
            Logger.GetLogger().Progress("halfway", 0.5);
            Assert.Contains("Warning: engine warning", node.MessageLog);
            Assert.Contains(node.MessageLog, m => m.Contains("halfway") && m.Contains("50"));
        }
    }
}
