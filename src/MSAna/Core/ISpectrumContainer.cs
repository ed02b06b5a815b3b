using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MSAna.Core
{
    /// <summary>
    /// Generic interface for a spectrum container for multiple spectra
    /// </summary>
    public interface ISpectrumContainer
    {
        /// <summary>
        /// Gets a dictionary of spectra by ID
        /// </summary>
        /// <param name="IDs">An Enumerable of the IDs of the requested spectra</param>
        /// <returns>A dictionary with spectrum IDs as keys and the corresponding spectrum as value</returns>
        IDictionary<Int64, Spectrum> FetchSpectraByID(IEnumerable<Int64> IDs);

        /// <summary>
        /// Gets the spectra for the corresponding IDs and stores them in the collector object
        /// </summary>
        /// <param name="IDs">The IDs of the requested spectra</param>
        /// <param name="collector">The collection receiving pairs of spectrum ID and spectrum</param>
        void StreamSpectraByID(IEnumerable<Int64> IDs, BlockingCollection<Tuple<Int64, Spectrum>> collector);
    }
}
