/*
 * Indexes the spectra of spectral library files and reads them back on request. AddSpectrumFile
 * registers a file under a caller-chosen library index, lists its reference spectra with their
 * peptides, and gives each spectrum a container-wide ID. That ID is mapped in libraryIndex to the
 * pair (library index, reference spectrum ID). The fetch and stream methods group the requested
 * IDs by file, and ReadDiscovererReferenceSpectra then reads each file range by range. It builds
 * Spectrum objects in parallel and pushes them into a BlockingCollection keyed by container ID.
 * Files must be added before their spectra can be fetched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MSAna.Core;
using MSAna.Utils;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Processing.Parameter;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.Proteomics.Services.Interfaces;
using Thermo.Proteomics.Services;
using Thermo.PD.EntityDataFramework;

namespace MSAna.ProteomeDiscoverer
{
    public class PDSpectrumContainer : ISpectrumContainer
    {
        /// <summary>
        /// Maps library index to file path, filled only by AddSpectrumFile.
        /// </summary>
        private Dictionary<int, string> libraryFiles = new Dictionary<int, string>();
        /// <summary>
        /// Maps container spectrum ID to (library index, reference spectrum ID inside that file);
        /// every fetch is resolved through this map.
        /// </summary>
        private Dictionary<long, Tuple<int, long>> libraryIndex = new Dictionary<long, Tuple<int, long>>();
        private int fileNumber = 0;
        private long spectraNumber = 0;

        public List<SpectrumRecord> AddSpectrumFile(int libraryIndex, string libraryFile)
        {
            fileNumber++;
            // A library index that is already registered makes Add throw before the file is read.
            this.libraryFiles.Add(libraryIndex, libraryFile);
            List<SpectrumRecord> result = new List<SpectrumRecord>();
            try
            {
                List<long> spectrumIDs = GetAllSpectrumIDs(libraryFile);
                // Each tuple pairs peptide data (Item1) with the reference spectrum ID it belongs
                // to (Item2).
                foreach (var val in SpectrumLibraryHelper.ReadPeptidesForSpectra(libraryFile, spectrumIDs, true))
                {
                    SpectrumRecord spectrum = AddSpectrumToIndex(
                        libraryIndex,
                        val.Item2,
                        ChemicalUtils.ConvertChargedMass(val.Item1.TheoreticalMass, 1, (int)val.Item1.Charge, true),
                        val.Item1.Charge,
                        val.Item1.Sequence);
                    result.Add(spectrum);
                }
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // The rethrown exception carries only the file name, without its directory, and
                // keeps the original exception as the inner one.
                throw new System.IO.FileNotFoundException("Cannot find specified spectral library file", System.IO.Path.GetFileName(libraryFile), ex);
            }
            return result;
        }

        private static List<long> GetAllSpectrumIDs(string spectrumLibraryFilePath)
        {
            List<long> IDs = new List<long>();
            ArgumentHelper.AssertStringNotNullOrEmpty(spectrumLibraryFilePath, "spectrumLibraryFilePath");

            using (IEntityDataService eds = Thermo.Proteomics.Services.SpectrumLibraryHelper.OpenSpectrumLibraryConnectionForRead(spectrumLibraryFilePath))
            {
                // Only the ReferenceSpectrumID and Charge properties are requested, so the rest of
                // each consolidated spectrum is not loaded here.
                foreach (var val in eds.CreateEntityItemReader().ReadAll<ConsolidatedSpectrumInfo>(null, null, ReaderSettings.CreateForProperties("ReferenceSpectrumID", "Charge")))
                {
                    long id = val.ReferenceSpectrumID;
                    int charge = val.Charge;
                    IDs.Add(id);
                }
            }
            return IDs;
        }


        private SpectrumRecord AddSpectrumToIndex(int libraryID, long spectrumID, double precursorMZ, short precursorCharge, string sequence)
        {
            // IDs start at 1 and keep rising across all files. For example, a first file with 3
            // spectra gets IDs 1 to 3, and the next file's first spectrum gets 4.
            spectraNumber++;
            long ID = spectraNumber;

            var spectrum = new SpectrumRecord();
            spectrum.Id = ID;
            spectrum.Mass = precursorMZ;
            spectrum.Charge = precursorCharge;
            spectrum.Sequence = sequence;
            //Save mapping between ID and file and spectrum id in LibraryIndex
            this.libraryIndex.Add(ID, new Tuple<int, long>(libraryID, spectrumID));

            return spectrum;
        }

        /// <summary>
        /// Blocks until streaming has finished and then turns every collected pair into a
        /// dictionary keyed by container ID.
        /// </summary>
        public IDictionary<long, Spectrum> FetchSpectraByID(IEnumerable<long> IDs, CancellationToken token)
        {
            BlockingCollection<Tuple<long, Spectrum>> collector = new BlockingCollection<Tuple<long, Spectrum>>();

            StreamSpectraByID(IDs, collector, token);

            return collector.ToDictionary(x => x.Item1, x => x.Item2);
        }

        public void StreamSpectraByID(IEnumerable<long> IDs, BlockingCollection<Tuple<long, Spectrum>> collector, CancellationToken token)
        {
            // With no IDs requested, no library file is opened.
            if (IDs.Any() == false)
                return;

            // Per library index, this inverts the mapping to reference spectrum ID → container ID,
            // so that spectra read from the file can be labelled with the caller's IDs.
            Dictionary<int, Dictionary<long, long>> files = new Dictionary<int, Dictionary<long, long>>();

            // Distinct keeps a repeated request from making currentIDs.Add throw on a duplicate
            // key.
            foreach (long spectrumID in IDs.Distinct())
            {
                // An ID that was never issued by AddSpectrumFile throws KeyNotFoundException here.
                int fileID = libraryIndex[spectrumID].Item1;
                long originalID = libraryIndex[spectrumID].Item2;

                Dictionary<long, long> currentIDs = null;

                if (!files.TryGetValue(fileID, out currentIDs))
                {
                    currentIDs = files[fileID] = new Dictionary<long, long>();
                }

                currentIDs.Add(originalID, spectrumID);
            }

            // Each file is opened and read once, however many of its spectra were requested.
            foreach (int fileID in files.Keys)
            {
                ReadDiscovererReferenceSpectra(fileID, libraryFiles[fileID], files[fileID], collector, token);
            }
        }

        /// <summary>
        /// Does the same grouping as StreamSpectraByID but over every indexed ID. It also stops as
        /// soon as the collector is completed or the token is cancelled.
        /// </summary>
        public void StreamAllSpectra(BlockingCollection<Tuple<long, Spectrum>> collector, CancellationToken token)
        {
            Dictionary<int, Dictionary<long, long>> files = new Dictionary<int, Dictionary<long, long>>();

            foreach (long spectrumID in libraryIndex.Keys)
            {
                // Checked for each ID, so a cancellation also interrupts the grouping pass and not
                // just the reading.
                if (collector.IsAddingCompleted || token.IsCancellationRequested)
                    return;
                int fileID = libraryIndex[spectrumID].Item1;
                long originalID = libraryIndex[spectrumID].Item2;

                Dictionary<long, long> currentIDs = null;

                if (!files.TryGetValue(fileID, out currentIDs))
                {
                    currentIDs = files[fileID] = new Dictionary<long, long>();
                }

                currentIDs.Add(originalID, spectrumID);
            }

            foreach (int fileID in files.Keys)
            {
                if (collector.IsAddingCompleted || token.IsCancellationRequested)
                    return;
                ReadDiscovererReferenceSpectra(fileID, libraryFiles[fileID], files[fileID], collector, token);
            }
        }

        private void ReadDiscovererReferenceSpectra(int spectrumLibraryIndex, string spectrumLibraryFilePath, Dictionary<long, long> referenceSpectrumIDtoID, BlockingCollection<Tuple<long, Spectrum>> collector, CancellationToken token)
        {
            int countSpectra = 0;
            using (IEntityDataService eds = SpectrumLibraryHelper.OpenSpectrumLibraryConnectionForRead(spectrumLibraryFilePath))
            {
                // Splits the file's peptide-match count into reading ranges, with 2000 as the
                // range size. Each range is read and processed before the next one starts.
                var ranges = new EntityReaderRangeFactory(
                    eds.GetEntityItemCount<SpectralLibraryPeptideMatch>(),
                    2000
                    );

                // Loaded once per file and only read afterwards, so the parallel tasks can share
                // it. A duplicate ModificationID would make ToDictionary throw.
                var modificationDictionary =
                    eds.CreateEntityItemReader()
                    .ReadAll<Modification>()
                    .ToDictionary(m => m.ModificationID);

                foreach (var range in ranges)
                {
                    // Checked between ranges; a stop leaves the remaining ranges unread.
                    if (collector.IsAddingCompleted || token.IsCancellationRequested)
                        return;
                    Dictionary<int, IList<SpectralLibraryProtein>> peptidesAndProteins;
                    Dictionary<int, IList<HierarchicalEntity<Modification>>> peptidesAndModifications;
                    // Builds two tables for this range only, both keyed by peptide ID: the
                    // peptide's proteins and its modifications with their positions.
                    ReadDiscovererPeptidesProteinsAndModificationsIds(range, eds, out peptidesAndProteins, out peptidesAndModifications);

                    // A match is kept when any of its consolidated spectra was requested.
                    // Survivors are split into packages of 500 for the parallel loop.
                    var peptidePackages = eds.CreateEntityItemReader().ReadAllFlat<SpectralLibraryPeptideMatch, ConsolidatedSpectrumInfo>(null, null, null, range)
                                                    .Where(a => a.Item2.Any(c => referenceSpectrumIDtoID.ContainsKey(c.ReferenceSpectrumID)))
                                                    .ToList()
                                                    .Partition(500)
                                                    .Select(i => i.ToList())
                                                    .ToList();

                    // Caps the parallel tasks at the machine's processor count.
                    ParallelOptions parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = System.Environment.ProcessorCount
                    };

                    // Each package of up to 500 matches is handled by one task. The collector
                    // takes Adds from several tasks at once. An exception thrown inside reaches
                    // the caller wrapped in an AggregateException from Parallel.ForEach.
                    Parallel.ForEach(peptidePackages, parallelOptions, package =>
                    {
                        foreach (var val in package)
                        {
                            SpectralLibraryPeptideMatch peptide = val.Item1;
                            foreach (var consolidatedSpectrum in val.Item2)
                            {
                                try
                                {
                                    // Consolidated spectra of the match that were not requested are
                                    // skipped. Any exception is rethrown carrying only its message.
                                    long spectrumID;
                                    if (!referenceSpectrumIDtoID.TryGetValue((long)consolidatedSpectrum.ReferenceSpectrumID, out spectrumID))
                                        continue;
                                    int precursorCharge = peptide.Charge;
                                    // The peptide's theoretical mass is converted with the charge,
                                    // and the result is passed on as the precursor neutral mass.
                                    double precursorNeutralMass = ChemicalUtils.ConvertChargedMass(peptide.TheoreticalMass, 1, precursorCharge, true);
                                    int missedCleavges = peptide.MissedCleavages;
                                    string sequence = peptide.Sequence;
                                    IList<SpectralLibraryProtein> proteins;
                                    // A peptide missing from the table leaves proteins null, and
                                    // null is passed on.
                                    peptidesAndProteins.TryGetValue(peptide.ID, out proteins);

                                    List<SequenceModification> modificationsCollection =
                                        ConvertToSequenceDiscovererModifications(modificationDictionary, peptidesAndModifications, peptide);

                                    MassSpectrum spectra = consolidatedSpectrum.MassSpectrum;
                                    // Checked just before each Add. The return ends only this
                                    // task's package, and other packages stop when they reach
                                    // their own check.
                                    if (collector.IsAddingCompleted || token.IsCancellationRequested)
                                        return;
                                    collector.Add(
                                        new Tuple<long, Spectrum>(
                                            spectrumID,
                                            AnaLibrarySearch.GetSpectrumFromConsolidatedSpectrum(
                                                spectrumLibraryIndex,
                                                consolidatedSpectrum.ReferenceSpectrumID,
                                                spectrumID,
                                                precursorNeutralMass,
                                                precursorCharge,
                                                missedCleavges,
                                                sequence,
                                                consolidatedSpectrum,
                                                modificationsCollection,
                                                proteins)));
                                    Interlocked.Increment(ref countSpectra);
                                }
                                catch (InvalidOperationException) when (collector.IsAddingCompleted)
                                {
                                    // Completed between the check and the Add: stop quietly.
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception(ex.Message);
                                }
                            }
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Read original (PD) ID and modification IDs
        /// </summary>        
        private static void ReadDiscovererPeptidesProteinsAndModificationsIds(Tuple<int, int> range,
            IEntityDataService eds,
            out Dictionary<int, IList<SpectralLibraryProtein>> peptidesAndProteins,
            out Dictionary<int, IList<HierarchicalEntity<Modification>>> peptidesAndModifications)
        {
            // A peptide ID that appears twice within one range would make either Add throw.
            peptidesAndModifications = new Dictionary<int, IList<HierarchicalEntity<Modification>>>();
            peptidesAndProteins = new Dictionary<int, IList<SpectralLibraryProtein>>();

            // Each element is a peptide match (Item1) with its linked modifications (Item2) and
            // proteins (Item3), all carrying connection properties.
            foreach (var element in eds.CreateEntityItemReader().ReadAllFlatWithConnectionProperties
                <SpectralLibraryPeptideMatch, Modification, SpectralLibraryProtein>(
                    null, null, null, null, range))
            {
                peptidesAndModifications.Add(element.Item1.ID, element.Item2);
                // Proteins are reduced to their entity items. Modifications keep their connection
                // properties because the position is read from them later.
                peptidesAndProteins.Add(
                    element.Item1.ID,
                    element.Item3.Select(p => p.EntityItem).ToList());
            }
        }

        /// <summary>
        /// Get list of modifications of the given peptide
        /// </summary>
        private static List<SequenceModification> ConvertToSequenceDiscovererModifications(Dictionary<int, Modification> allModifications,
            Dictionary<int, IList<HierarchicalEntity<Modification>>> peptidesAndModifications,
            SpectralLibraryPeptideMatch peptide)
        {
            IList<HierarchicalEntity<Modification>> modifications;
            // Returns null, not an empty list, when the peptide has no entry in this range's
            // table.
            if (!peptidesAndModifications.TryGetValue(peptide.ID, out modifications))
            {
                return null;
            }

            // The position comes from each link's connection properties and the classification is
            // always Unknown. A ModificationID missing from allModifications throws
            // KeyNotFoundException.
            return modifications
                .Select(m => new SequenceModification(allModifications[m.EntityItem.ModificationID],
                    Modification.GetModificationPosition(m.ConnectionProperties), AminoAcidModificationClassificationType.Unknown))
                .ToList();
        }

        public HashSet<long> GetSpectraIDs()
        {
            // Returns a copy of the keys, so changes to the set do not touch the index.
            return new HashSet<long>(libraryIndex.Keys);
        }

        public HashSet<int> GetLibraryIDs()
        {
            // These are the library indexes as passed to AddSpectrumFile, not the count of files
            // added.
            return new HashSet<int>(libraryFiles.Keys);
        }

        public string GetLibraryByID(int ID)
        {
            if (libraryFiles.TryGetValue((int)ID, out string file))
            {
                return file;
            }

            // An unregistered ID yields an empty string rather than null or an exception.
            return "";
        }
    }
}
