// Stand-in for the Proteome Discoverer (Thermo) API: mass spectra as the host hands them to a node,
// and the host's reading of an MGF file into them. Not the host's code.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Thermo.Magellan.MassSpec
{
    public class Centroid
    {
        public double Position;
        public double Intensity;
    }

    public class SpectrumHeader
    {
        public int SpectrumID;
        public List<int> ScanNumbers = new List<int>();
    }

    public class PrecursorInfo
    {
        public short Charge;
        public List<Centroid> MonoisotopicPeakCentroids = new List<Centroid>();
    }

    public class MassSpectrum
    {
        public SpectrumHeader Header = new SpectrumHeader();
        public PrecursorInfo Precursor = new PrecursorInfo();
        public List<Centroid> PeakCentroids = new List<Centroid>();
    }

    public class ReferenceMassSpectrum : MassSpectrum
    {
        public long ReferenceSpectrumId;
        public string Sequence;
        public string Comment;
        public double MonoIsotopicMass;
        public short Charge;
    }

    public class MassSpectrumCollection : List<MassSpectrum>
    {
        /// <summary>
        /// Reads the BEGIN IONS blocks of an MGF file; spectrum IDs count from 1 and the scan is the
        /// block's SCANS value, else its ID.
        /// </summary>
        public static MassSpectrumCollection ReadMgf(string path)
        {
            var spectra = new MassSpectrumCollection();
            MassSpectrum current = null;
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line == "BEGIN IONS")
                {
                    current = new MassSpectrum();
                    current.Header.SpectrumID = spectra.Count + 1;
                }
                else if (line == "END IONS" && current != null)
                {
                    if (current.Header.ScanNumbers.Count == 0)
                        current.Header.ScanNumbers.Add(current.Header.SpectrumID);
                    spectra.Add(current);
                    current = null;
                }
                else if (current != null && line.StartsWith("PEPMASS="))
                    current.Precursor.MonoisotopicPeakCentroids.Add(new Centroid { Position = double.Parse(line.Substring(8).Split(' ')[0], CultureInfo.InvariantCulture) });
                else if (current != null && line.StartsWith("CHARGE="))
                    current.Precursor.Charge = short.Parse(line.Substring(7).TrimEnd('+'));
                else if (current != null && line.StartsWith("SCANS="))
                    current.Header.ScanNumbers.Add(int.Parse(line.Substring(6)));
                else if (current != null && line.Length > 0 && char.IsDigit(line[0]))
                {
                    string[] peak = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    current.PeakCentroids.Add(new Centroid { Position = double.Parse(peak[0], CultureInfo.InvariantCulture), Intensity = double.Parse(peak[1], CultureInfo.InvariantCulture) });
                }
            }
            return spectra;
        }
    }
}
