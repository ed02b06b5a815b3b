/*
 * Declares read access to a spectrum library and to a query set. The members cover ID sets, sorted
 * precursor m/z values, mappings from ID to m/z, charge and sequence, and fetching spectra by ID
 * or in full.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MSAna.Core {
    public interface ISpectrumLibraryDataAccessor {
        HashSet<long> GetSpectraIDs();
        HashSet<int> GetLibraryIDs();
        string GetLibraryByID(int ID);
        SortedSet<double> GetSpectraMZ();
        Dictionary<long, double> GetMZMappingBasedOnID();
        Dictionary<long, short> GetChargeMappingBasedOnID();
        SortedDictionary<double, List<Tuple<long, short>>> GetIDandChargeMappingBasedOnMZ();
        SortedDictionary<string, List<long>> GetIDMappingBasedOnSequence();
        Dictionary<long, string> GetSequenceMappingBasedOnID();
        IDictionary<long, AnnotatedSpectrum> FetchSpectraByID(IEnumerable<long> IDs);
        IDictionary<long, AnnotatedSpectrum> FetchAllSpectra();
        /// <summary>
        /// Delivers spectra by adding them to the caller's collection instead of returning a map.
        /// In the ion-shift generator the caller, not this method, calls CompleteAdding once every
        /// loader task has finished.
        /// </summary>
        void StreamSpectraByID(IEnumerable<long> IDs, BlockingCollection<AnnotatedSpectrum> collector);
    }

    public interface ISpectrumQueryDataAccessor {
        
        HashSet<long> GetSpectraIDs();
        SortedSet<double> GetSpectraMZ();
        Dictionary<long, double> GetSpectrumDirectMappingMZ();
        Dictionary<long, short> GetSpectrumDirectMappingCharge();
        IDictionary<long, Spectrum> FetchSpectraByID(IEnumerable<long> IDs);
        IDictionary<long, Spectrum> FetchAllSpectra();
    }
}
