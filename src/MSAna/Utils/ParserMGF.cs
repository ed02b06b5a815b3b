/*
 * Writes spectra as MGF text: header lines, one line per peak with an optional annotation label,
 * and a closing line. Only AnnotatedSpectrum instances are written. modifiedSequence builds the
 * SEQ header value, showing summed modification masses after residues.
 */
using MSAna.Core;
using System;
using System.IO;
using System.Text;

namespace MSAna.Utils
{
    public class ParserMGF
    {
        public static void writeSpectrum(Spectrum spectrum, StreamWriter writer)
        {
            // The type pattern also returns early when spectrum is null.
            if (!(spectrum is AnnotatedSpectrum annoSpec)) return;

            writer.WriteLine("BEGIN IONS");
            writer.WriteLine("TITLE=" + spectrum.Scan.ToString());
            writer.WriteLine("PEPMASS=" + spectrum.PrecursorMZ.ToString());
            writer.WriteLine("CHARGE=" + spectrum.Charge.ToString() + "+");
            writer.WriteLine("SCANS=" + spectrum.Scan.ToString());

            if (annoSpec.Peptide.Length != 0)
                writer.WriteLine("SEQ=" + modifiedSequence(annoSpec.Peptide));

            writer.WriteLine(annoSpec.Synthetic ? "SYNTH=1" : "SYNTH=0");
            writer.WriteLine(annoSpec.Decoy ? "DECOY=1" : "DECOY=0");

            foreach (var mass in spectrum.Masses)
            {
                var Mass = mass.ToString("F5");
                // Intensity and annotation are both looked up by the index that
                // ChemicalUtils.CalculateIndex gives for the mass. A peak without an annotation
                // gets only mass and intensity.
                var Intensity = spectrum.Peaks[ChemicalUtils.CalculateIndex(mass)].ToString("F2");
                var annotation = "";
                if (annoSpec.Annotations != null &&
                    annoSpec.Annotations.TryGetValue(ChemicalUtils.CalculateIndex(mass), out var anno))
                    annotation = anno.ToString();
                if (annotation.Length == 0)
                    writer.WriteLine(Mass + " " + Intensity);
                else
                    writer.WriteLine(Mass + " " + Intensity + " " + annotation);
            }

            writer.WriteLine("END IONS");
            writer.WriteLine(); //for some reason there has to be an empty line between two consecutive spectra
        }

        /// <summary>
        /// Writes only when path does not exist yet. An existing file is left untouched and nothing
        /// is written.
        /// </summary>
        public static void writeSpectrum(Spectrum spectrum, string path)
        {
            if (!File.Exists(path))
            {
                using (var file = File.CreateText(path))
                {
                    writeSpectrum(spectrum, file);
                }
            }
        }

        /// <summary>
        /// Codes '&lt;' and '&gt;' are left out, but their modifications still print. Each modified
        /// position adds a sign and three decimals of its summed deltas, so M with +15.9949 gives
        /// "M+15.995".
        /// </summary>
        public static string modifiedSequence(PeptideAcid[] sequence)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < sequence.Length; i++)
            {
                var c = sequence[i].AminoAcid.Code;
                switch (c)
                {
                    case '<':
                        break;

                    case '>':
                        break;

                    default:
                        builder.Append(c);
                        break;
                }

                if (sequence[i].HasModification())
                {
                    double mainDelta = 0;
                    foreach (var mod in sequence[i].Modifications)
                    {
                        mainDelta += mod.DeltaMonoMass;
                    }
                    if (mainDelta > 0) builder.Append("+");
                    else builder.Append("-");

                    builder.Append(Math.Abs(mainDelta).ToString("F3"));
                }
            }
            return builder.ToString();
        }
    }
}
