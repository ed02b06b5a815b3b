using MSAna.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.MassSpec;

namespace ProteomeDiscoverer.AnaLibrarySearch
{
    /// <summary>
    /// Query spectra sent by the host, kept in memory by spectrum ID for the query database.
    /// </summary>
    public class PDQuerySpecAccessor : ISpectrumContainer
    {
        private readonly Dictionary<long, AnnotatedSpectrum> spectra = new Dictionary<long, AnnotatedSpectrum>();

        /// <summary>
        /// Returns one record per spectrum, for the query database's header table.
        /// </summary>
        public List<SpectrumRecord> AddSpectra(MassSpectrumCollection spectrumCollection)
        {
            List<SpectrumRecord> records = new List<SpectrumRecord>();
            foreach (AnnotatedSpectrum spectrum in AnaLibrarySearch.GetSpectraFromMassSpectrumCollection(spectrumCollection))
            {
                spectra[spectrum.spectrumID] = spectrum;
                records.Add(new SpectrumRecord { Id = spectrum.spectrumID, Mass = spectrum.PrecursorMZ, Charge = spectrum.Charge, Sequence = spectrum.GetSequence() });
            }
            return records;
        }

        public IDictionary<long, Spectrum> FetchSpectraByID(IEnumerable<long> IDs)
        {
            return IDs.Where(spectra.ContainsKey).ToDictionary(id => id, id => (Spectrum)spectra[id]);
        }

        /// <summary>
        /// Adds the requested spectra to the collector, then completes it.
        /// </summary>
        public void StreamSpectraByID(IEnumerable<long> IDs, BlockingCollection<Tuple<long, Spectrum>> collector)
        {
            foreach (var entry in FetchSpectraByID(IDs))
            {
                collector.Add(new Tuple<long, Spectrum>(entry.Key, entry.Value));
            }
            collector.CompleteAdding();
        }
    }
}
