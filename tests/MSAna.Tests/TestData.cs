/*
 * Builds small synthetic inputs for the tests and writes them to disk. Fragment masses for the
 * library peptides are computed from residue masses, then written twice: once as an MSP spectral
 * library, and once as MGF queries with jittered, scaled copies of the same peaks, so each query
 * has a matching library entry. Init sets the engine's process-wide culture, logger and
 * modification catalogue. TempDir hands each caller its own fresh folder to write into. ListLogger
 * keeps every log message in memory.
 */
using MSAna.Core;
using MSAna.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSAna.Tests
{
    /// <summary>
    /// Makes the small inputs the tests run on: an MSP library of eight peptides with b/y fragment
    /// peaks, and MGF queries made from the same peaks with ±0.002 m/z jitter, at five decimals.
    /// </summary>
    public static class TestData
    {
        /// <summary>Sequence and the MSP Mods field of each library peptide.</summary>
        public static readonly string[][] Library =
        {
            new[] { "SESVVYADIK", "0" },
            new[] { "LVNELTEFAK", "0" },
            new[] { "AEFVEVTK", "0" },
            new[] { "YLYEIAR", "0" },
            new[] { "HLVDEPQNLIK", "0" },
            new[] { "QTALVELLK", "0" },
            new[] { "FGMTDVSK", "1/2,M,Oxidation" },
            new[] { "VNDMLGAK", "0" },
        };

        /// <summary>
        /// Monoisotopic masses in daltons: proton, water (added once for the peptide termini on y
        /// ions and precursors), and the methionine oxidation shift.
        /// </summary>
        const double Proton = 1.007276;
        const double Water = 18.010565;
        const double Oxidation = 15.994915;

        /// <summary>
        /// Serialises Init, so two concurrent callers cannot both pass the IsInitialized checks.
        /// </summary>
        static readonly object gate = new object();

        /// <summary>
        /// The engine's process-wide logger and modification catalogue, set up once.
        /// </summary>
        public static void Init()
        {
            lock (gate)
            {
                // Both the default for new threads and the current thread's culture are set, so
                // parsing inside the engine reads '.' as the decimal separator whatever the
                // machine locale.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                // The IsInitialized checks make repeated Init calls no-ops, so the first
                // ListLogger installed stays in place for the whole run.
                if (!Logger.IsInitialized())
                    Logger.InitializeLogger(new ListLogger());
                if (!AvailableModifications.IsInitialized())
                    AvailableModifications.InitializeModifications(Modification.ModTable.Values, new[] { Modification.ModTable["Oxidation"] });
            }
        }

        public static string TempDir()
        {
            // The GUID in "N" format is 32 hex digits without dashes, which gives every call a
            // distinct directory.
            string dir = Path.Combine(Path.GetTempPath(), "msana_tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Residue masses with the oxidised methionine of the modified entry.</summary>
        static double[] Residues(string sequence, bool oxidizedM)
        {
            // The flag adds the oxidation shift to every M in the sequence; FGMTDVSK has exactly
            // one.
            return sequence.Select(c => AminoAcid.AvailableAA[c].MonoMass + (c == 'M' && oxidizedM ? Oxidation : 0)).ToArray();
        }

        public static double PrecursorMZ(string sequence, bool oxidizedM, int charge = 2)
        {
            // For charge 2 this is (residue sum + water + 2 × proton) / 2.
            return (Residues(sequence, oxidizedM).Sum() + Water + charge * Proton) / charge;
        }

        /// <summary>Singly charged b and y ions with intensities that differ from ion to ion.</summary>
        public static SortedDictionary<double, double> Fragments(string sequence, bool oxidizedM)
        {
            var res = Residues(sequence, oxidizedM);
            var peaks = new SortedDictionary<double, double>();
            // Each split point i gives b_i from the first i residues and y_(n−i) from the rest, so
            // a 10-residue peptide yields 9 b and 9 y ions, fewer if two masses are equal and one
            // key overwrites the other.
            for (int i = 1; i < res.Length; i++)
            {
                // For i = 1 the b intensity is 200 + 37 × 7 = 459 and the y intensity is 1000 − 53
                // × 5 = 735; for i = 2 they are 311 and 470.
                peaks[res.Take(i).Sum() + Proton] = 200 + 37 * ((i * 7) % 11);
                peaks[res.Skip(i).Sum() + Water + Proton] = 1000 - 53 * ((i * 5) % 13);
            }
            return peaks;
        }

        /// <summary>
        /// Writes the first count Library entries; count above 8 indexes past the array and throws.
        /// </summary>
        public static string WriteMsp(string dir, string name = "library.msp", int count = 8)
        {
            var sb = new StringBuilder();
            for (int n = 0; n < count; n++)
            {
                string seq = Library[n][0];
                // Mods "0" marks an unmodified entry.
                bool ox = Library[n][1] != "0";
                var peaks = Fragments(seq, ox);
                sb.AppendLine("Name: " + seq + "/2");
                // Scan is 1-based and matches the TITLE scan number of the default MGF queries in
                // WriteMgf.
                sb.AppendLine("Comment: Parent=" + PrecursorMZ(seq, ox).ToString("F5", CultureInfo.InvariantCulture) + " Mods=" + Library[n][1] + " Protein=sp|PROT" + n + "|TEST Scan=" + (n + 1));
                sb.AppendLine("Num peaks: " + peaks.Count);
                // Each peak line is the m/z at four decimals and the intensity at one decimal,
                // separated by a tab.
                foreach (var p in peaks)
                    sb.AppendLine(p.Key.ToString("F4", CultureInfo.InvariantCulture) + "\t" + p.Value.ToString("F1", CultureInfo.InvariantCulture));
                sb.AppendLine();
            }
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>One query per library peptide, or the given sequences, peaks jittered by ±0.002.</summary>
        public static string WriteMgf(string dir, IEnumerable<Tuple<string, bool>> queries = null, double precursorOffset = 0)
        {
            // Without a query list, every library peptide becomes a query, in library order.
            queries = queries ?? Library.Select(l => Tuple.Create(l[0], l[1] != "0"));
            var sb = new StringBuilder();
            int n = 0;
            foreach (var q in queries)
            {
                n++;
                sb.AppendLine("BEGIN IONS");
                sb.AppendLine("TITLE=query " + q.Item1 + " scan=" + n);
                // precursorOffset shifts the reported precursor m/z while leaving the fragment
                // peaks unchanged.
                sb.AppendLine("PEPMASS=" + (PrecursorMZ(q.Item1, q.Item2) + precursorOffset).ToString("F5", CultureInfo.InvariantCulture));
                sb.AppendLine("CHARGE=2+");
                int k = 0;
                foreach (var p in Fragments(q.Item1, q.Item2))
                {
                    // Peaks alternate +0.002 and −0.002 in ascending m/z order; intensities are
                    // all scaled by 0.9, so their relative pattern matches the library.
                    double jitter = (k++ % 2 == 0) ? 0.002 : -0.002;
                    sb.AppendLine((p.Key + jitter).ToString("F5", CultureInfo.InvariantCulture) + " " + (p.Value * 0.9).ToString("F1", CultureInfo.InvariantCulture));
                }
                sb.AppendLine("END IONS");
                sb.AppendLine();
            }
            // The fixed file name means a second call in the same directory replaces the earlier
            // file.
            string path = Path.Combine(dir, "queries.mgf");
            File.WriteAllText(path, sb.ToString());
            return path;
        }
    }

    /// <summary>
    /// Keeps messages of every level in one list, in arrival order and without a level tag;
    /// Progress keeps only the text and discards the fraction.
    /// </summary>
    public class ListLogger : ILogger
    {
        public readonly List<string> Messages = new List<string>();
        public void Debug(string msg) { lock (Messages) Messages.Add(msg); }
        public void Info(string msg) { lock (Messages) Messages.Add(msg); }
        public void Warn(string msg) { lock (Messages) Messages.Add(msg); }
        public void Error(string msg) { lock (Messages) Messages.Add(msg); }
        public void Temp(string msg) { lock (Messages) Messages.Add(msg); }
        public void Progress(string msg, double fraction) { lock (Messages) Messages.Add(msg); }
    }
}
