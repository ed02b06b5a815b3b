// Stand-in for the Proteome Discoverer (Thermo) API: spectrum libraries. Here a library file is an
// MSP text file. Not the host's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Thermo.Magellan.MassSpec;

namespace Thermo.PD.DataAccess
{
    public enum SpectrumLibraryFileType { HighCollisionalDissociation }

    public enum ExportLibraryFormat { NistMsp }

    public class SpectrumLibrary
    {
        public int ID;
        public string LibraryName;
        public string FilePath;

        public string GetFilePathForStandardLibraryFile(SpectrumLibraryFileType type)
        {
            return FilePath;
        }
    }

    public sealed class SpectrumLibraryConnection : IDisposable
    {
        public string FilePath;
        public void Dispose() { }
    }

    public static class SpectrumLibraryHelper
    {
        public static SpectrumLibraryConnection OpenSpectrumLibraryConnectionForRead(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Spectrum library not found.", path);
            return new SpectrumLibraryConnection { FilePath = path };
        }
    }

    /// <summary>Writes the library as MSP at FileBaseName + ".msp".</summary>
    public class SpectrumLibraryExporter
    {
        private readonly SpectrumLibraryConnection connection;

        public SpectrumLibraryExporter(SpectrumLibraryConnection connection, string baseName)
        {
            this.connection = connection;
            FileBaseName = baseName;
        }

        public ExportLibraryFormat ExportFormat { get; set; }
        public bool ExportInDecoyMode { get; set; }
        public string FileBaseName { get; set; }
        public bool ExportSpectrumIndexAsProtein { get; set; }
        public bool WriteAnnotations { get; set; }

        public void ExportAsMultipleFiles()
        {
            File.Copy(connection.FilePath, FileBaseName + ".msp", true);
        }
    }

    public class SpectrumLibraryData
    {
        /// <summary>
        /// The stand-in keeps no protein mapping between libraries and FASTA files, so it finds no
        /// proteins.
        /// </summary>
        public IEnumerable<Tuple<long, List<int>>> RetrieveProteinIdsForIdentifiedSpectra(SpectrumLibrary library, List<long> spectrumIndices, int fastaFileID)
        {
            return new List<Tuple<long, List<int>>>();
        }

        /// <summary>The first n entries of the library, numbered from 1 in file order.</summary>
        public IEnumerable<ReferenceMassSpectrum> GetFirstNReferenceSpectra(SpectrumLibrary library, int n)
        {
            var spectra = new List<ReferenceMassSpectrum>();
            ReferenceMassSpectrum current = null;
            foreach (string line in File.ReadLines(library.FilePath))
            {
                if (line.StartsWith("Name:"))
                {
                    if (spectra.Count == n)
                        break;
                    string[] name = line.Substring(5).Trim().Split('/');
                    current = new ReferenceMassSpectrum { ReferenceSpectrumId = spectra.Count + 1, Sequence = name[0], Charge = short.Parse(name[1]) };
                    spectra.Add(current);
                }
                else if (current != null && line.StartsWith("Comment:"))
                    current.Comment = line.Substring(8).Trim();
                else if (current != null && line.Contains('\t'))
                {
                    string[] peak = line.Split('\t');
                    current.PeakCentroids.Add(new Centroid { Position = double.Parse(peak[0], CultureInfo.InvariantCulture), Intensity = double.Parse(peak[1], CultureInfo.InvariantCulture) });
                }
            }
            return spectra;
        }
    }
}
