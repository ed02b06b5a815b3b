/*
 * Serves a spectral library to search code through ISpectrumLibraryDataAccessor. The m/z,
 * ID/charge and sequence indexes are built by the caller and passed in, and the getters hand back
 * copies of them. Spectra are read on demand from the library through SpectrumLibraryData and
 * converted with AnaLibrarySearch.GetSpectrumFromMassSpectrum.
 */
using MSAna.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.PD.DataAccess;

namespace ProteomeDiscoverer.AnaLibrarySearch
{
    /// <summary>
    /// library data accessor implementation with Retriever API
    /// </summary>
    public class PDLibSpecAccessor : ISpectrumLibraryDataAccessor
    {
        /// <summary>
        /// Shared by both fetch methods, which each request the first spectraNumber reference
        /// spectra of library.
        /// </summary>
        SpectrumLibraryData dataAccess = new SpectrumLibraryData();
        SpectrumLibrary library;
        private int spectraNumber = 0;  //total spectra number of the library
        SortedSet<double> libraryMZ;
        /// <summary>
        /// Maps each precursor m/z to the (spectrum ID, charge) pairs recorded at that m/z.
        /// </summary>
        SortedDictionary<double, List<Tuple<long, short>>> libraryMZtoIdChargeMap;
        SortedDictionary<string, List<long>> librarySequencetoIdMap;

        /// <summary>
        /// Stores the caller's collections by reference without copying them, so later changes the
        /// caller makes to them show through here.
        /// </summary>
        public PDLibSpecAccessor(SpectrumLibrary lib, SortedSet<double> libraryMZ, SortedDictionary<double, List<Tuple<long, short>>> libraryMZtoIdChargeMap, SortedDictionary<string, List<long>> librarySequencetoIdMap, int spectraNumber)
        {
            library = lib;
            this.spectraNumber = spectraNumber;
            this.libraryMZ = libraryMZ;
            this.libraryMZtoIdChargeMap = libraryMZtoIdChargeMap;
            this.librarySequencetoIdMap = librarySequencetoIdMap;
        }
        /// <summary>
        /// return a collection of IDs of all spectra in the library
        /// </summary>
        public HashSet<long> GetSpectraIDs()
        {
            // A HashSet collapses an ID that appears under several m/z keys into one entry.
            HashSet<long> rtn = new HashSet<long>();
            foreach (double mz in libraryMZtoIdChargeMap.Keys)
            {
                foreach (Tuple<long, short> idChargePair in libraryMZtoIdChargeMap[mz])
                {
                    rtn.Add(idChargePair.Item1);
                }
            }
            return rtn;
        }

        public SortedSet<double> GetSpectraMZ()
        {
            // Returns a new set so callers cannot alter the stored one.
            return new SortedSet<double>(this.libraryMZ);
        }

        public SortedDictionary<double, List<Tuple<long, short>>> GetIDandChargeMappingBasedOnMZ()
        {
            // Copies only the key/value pairs; the inner lists are the same objects as the stored
            // ones.
            return new SortedDictionary<double, List<Tuple<long, short>>>(this.libraryMZtoIdChargeMap);
        }
        
        public SortedDictionary<string, List<long>> GetIDMappingBasedOnSequence()
        {
            return new SortedDictionary<string, List<long>>(this.librarySequencetoIdMap);
        }

        /// <summary>
        /// query the result and return the collection
        /// </summary>
        public IDictionary<long, AnnotatedSpectrum> FetchSpectraByID(IEnumerable<long> IDs)
        {
            Dictionary<long, AnnotatedSpectrum> fetched = new Dictionary<long, AnnotatedSpectrum>();
            // Reads library spectra in order and converts only those whose IDs were requested.
            foreach(ReferenceMassSpectrum spectrum in dataAccess.GetFirstNReferenceSpectra(library, spectraNumber))
            {
                long id = spectrum.ReferenceSpectrumId;
                if(IDs.Contains(id))
                {
                    // Dictionary.Add throws if the same ReferenceSpectrumId occurs twice among the
                    // spectra read.
                    fetched.Add(id, AnaLibrarySearch.GetSpectrumFromMassSpectrum(spectrum.ReferenceSpectrumId, spectrum));
                    // Stops early once every requested ID is found. For example, IDs {5, 9}
                    // returns after both are seen. IDs {5, 5} counts 2 but can fill only one key,
                    // so the scan runs to the end.
                    if (fetched.Keys.Count().Equals(IDs.Count()))
                        return fetched;
                }
            }
            // Reached when some requested IDs were not found among the first spectraNumber
            // spectra; the result then holds only the matches.
            return fetched;            
        }

        public IDictionary<long, AnnotatedSpectrum> FetchAllSpectra()
        {
            Dictionary<long, AnnotatedSpectrum> fetched = new Dictionary<long, AnnotatedSpectrum>();
            // Converts every spectrum read, up to spectraNumber of them, keyed by its ID.
            foreach (ReferenceMassSpectrum spectrum in dataAccess.GetFirstNReferenceSpectra(library, spectraNumber))
            {
                long id = spectrum.ReferenceSpectrumId;
                fetched.Add(id, AnaLibrarySearch.GetSpectrumFromMassSpectrum(spectrum.ReferenceSpectrumId, spectrum));
            }
            return fetched;

        }

        public void StreamSpectraByID(IEnumerable<long> IDs, BlockingCollection<AnnotatedSpectrum> collector)
        {
            throw new NotImplementedException();
        }

        public HashSet<int> GetLibraryIDs()
        {
            throw new NotImplementedException();
        }

        public string GetLibraryByID(int ID)
        {
            throw new NotImplementedException();
        }

        public Dictionary<long, double> GetMZMappingBasedOnID()
        {
            throw new NotImplementedException();
        }

        public Dictionary<long, short> GetChargeMappingBasedOnID()
        {
            throw new NotImplementedException();
        }

        public Dictionary<long, string> GetSequenceMappingBasedOnID()
        {
            throw new NotImplementedException();
        }
    }    
}
