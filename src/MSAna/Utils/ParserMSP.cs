/*
 * Reads and writes spectra in the MSP text library format. parseLibrarySpectrum walks a spectrum's
 * lines: the sequence and charge come from Name, the precursor m/z, modifications, proteins and
 * scan from Comment tokens, and the peaks from tab-separated lines. It then checks the peak count
 * and flags decoys by protein prefix. writeLibrarySpectrum writes the same fields back in a form
 * the parser accepts. Modifications travel as a string of position, residue and name triples,
 * mapped to Unimod IDs through a fixed name table and resolved against AvailableModifications,
 * which must be initialized before any Mods token is parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MSAna.Core;

namespace MSAna.Utils
{
    public class ParserMSP
    {
        /// <summary>
        /// Parsing accepts either spelling for IDs 26, 27 and 28. When writing, EncodeModifications
        /// uses the last name that enumeration yields for an ID, and a modification whose ID is
        /// missing here is written with an empty name.
        /// </summary>
        private static readonly Dictionary<string, int> unimodIDfromMSP = new Dictionary<string, int>()
        {
            { "Acetyl", 1 },
            { "Carbamidomethyl", 4 },
            { "Phospho", 21 },
            { "Oxidation", 35 },
            { "Pyro-carbamidomethyl", 26 },
            { "Pyro-cmC", 26 },
            { "Glu->pyro-Glu", 27 },
            { "Pyro_glu", 27 },
            { "Gln->pyro-Glu", 28 },
            { "Pyro-glu", 28 },
            { "iTRAQ4plex", 214 }
        };

        /// <summary>
        /// Lines are handled in order and state carries between them. Name must come before
        /// Comment, because Parent needs the charge and Mods needs the peptide length. Num peaks
        /// may appear anywhere, because the count is checked only at the end.
        /// </summary>
        public static AnnotatedSpectrum parseLibrarySpectrum(IEnumerable<string> spectrumContents, long spectrumID = -1, int libraryID = -1)
        {
            AnnotatedSpectrum spectrum = new AnnotatedSpectrum();
            spectrum.spectrumID = spectrumID;
            spectrum.libraryID = libraryID;

            int nrpeaks = 0;
            int parsedpeaks = 0;
            foreach (string line in spectrumContents)
            {
                if (line.StartsWith("Name:"))
                {
                    // Splits after the five-character prefix, so "Name: AC(O)DEK/2" gives "
                    // AC(O)DEK" and "2". A name with no '/' or '_' has no second segment and
                    // throws IndexOutOfRangeException.
                    string[] segments = line.Substring(5).Split(new char[] { '/', '_' });

                    string[] stringsToRemove = new string[] { " ", ".", "(O)" };
                    char[] ambiguousAA = "BZXJ".ToCharArray();
                    string peptide = segments[0];
                    // The ambiguity check runs on the raw segment, before spaces, dots and "(O)"
                    // are stripped.
                    if (peptide.IndexOfAny(ambiguousAA) != -1)
                    {
                        throw new Exception("Cannot parse ambiguous amino acid sequence");
                    }

                    foreach (string stringToRemove in stringsToRemove)
                    {
                        peptide = peptide.Replace(stringToRemove, string.Empty);
                    }
                    spectrum.SetSequence(peptide);

                    short charge = 0;
                    // Uses the current culture, unlike the invariant parsing of the numbers below.
                    if (!short.TryParse(segments[1], out charge))
                    {
                        throw new Exception(string.Format("Cannot parse precursor charge in line '{0}'.", line));
                    }
                    spectrum.Charge = charge;
                }

                else if (line.StartsWith("MW:"))
                {
                    // Ignored, since the precursor mass is derived from Parent instead.
                    continue;
                }

                else if (line.StartsWith("Comment:"))
                {
                    // Tokens are split on single spaces, so a value containing a space breaks into
                    // separate tokens.
                    string[] segments = line.Substring(8).Split(new char[] { ' ' });
                    foreach (string segment in segments)
                    {
                        // Drops empty tokens from repeated spaces and other very short tokens.
                        // Unrecognized keys, including the Charge= that the writer emits, fall
                        // through all checks below and are ignored.
                        if (segment.Length <= 2)
                        {
                            continue;
                        }

                        if (segment.StartsWith("Parent="))
                        {
                            double precursormz = 0;
                            // Parsed with the invariant culture, as the file writes it.
                            if (!double.TryParse(segment.Substring(7), NumberStyles.Float, CultureInfo.InvariantCulture, out precursormz))
                            {
                                throw new Exception(string.Format("Cannot parse precursor m/z in line '{0}'.", line));
                            }
                            spectrum.PrecursorMZ = precursormz;

                            // Throws when no positive charge has been set yet, for example when
                            // the Name line comes after the Comment line.
                            if (spectrum.Charge > 0)
                            {
                                spectrum.UnchargedPrecursor = ChemicalUtils.CalculateUnchargedMass(spectrum.PrecursorMZ, spectrum.Charge, true);
                            }
                            else
                            {
                                throw new Exception("Could not calculate uncharged precursor ion.");
                            }

                            continue;
                        }

                        if (segment.StartsWith("Mods="))
                        {
                            string mods = segment.Substring(5);
                            try
                            {
                                foreach (Tuple<int, Modification> mod in DecodeModifications(mods, spectrum.Peptide.Length))
                                {
                                    // Decoded positions are 0-based residue indexes, and adding 1
                                    // skips the N-terminal entry at index 0. For example,
                                    // "1/2,C,Carbamidomethyl" gives Item1 = 2, which lands on
                                    // Peptide[3], the third residue.
                                    int position = mod.Item1 + 1;
                                    Modification modification = mod.Item2;

                                    // An N-terminal modification reported on the first residue
                                    // moves onto entry 0.
                                    if (position == 1 && modification.Position == Modification.ModPosition.NTerm)
                                    {
                                        spectrum.Peptide[0].Modifications.Add(modification);
                                    }
                                    else if (position == spectrum.Peptide.Length - 2 && modification.Position == Modification.ModPosition.CTerm)
                                    {
                                        // A C-terminal modification on the last residue goes on the
                                        // closing entry, the inverse of the position arithmetic in
                                        // EncodeModifications.
                                        spectrum.Peptide[spectrum.Peptide.Length - 1].Modifications.Add(modification);
                                    }
                                    else
                                    {
                                        spectrum.Peptide[position].Modifications.Add(modification);
                                    }
                                }

                                continue;
                            }
                            catch (Exception ex)
                            {
                                // Wraps any failure here, such as an uninitialized registry, an
                                // unknown name or an out-of-range index. The cause is kept as the
                                // inner exception.
                                throw new Exception(string.Format("Cannot parse modification information in comment at line '{0}'.", line), ex);
                            }
                        }

                        if (segment.StartsWith("Protein="))
                        {
                            // Several proteins are written joined with ';'.
                            spectrum.Proteins.UnionWith(segment.Substring(8).Split(';'));
                            continue;
                        }

                        if (segment.StartsWith("NISTProtein="))
                        {
                            // Skipped so that its "Protein=" text is not read as proteins.
                            continue;
                        }

                        if (segment.StartsWith("Scan="))
                        {
                            int scan;
                            // An unparsable scan is dropped silently and Scan keeps its earlier
                            // value, unlike the other fields, which throw.
                            if (int.TryParse(segment.Substring(5), out scan))
                            {
                                spectrum.Scan = scan;
                            }

                            continue;
                        }
                    }
                }

                else if (line.StartsWith("Num peaks:"))
                {
                    if (!int.TryParse(line.Substring(10), out nrpeaks))
                    {
                        throw new Exception(string.Format("Cannot parse peak number in line '{0}'.", line));
                    }
                }

                else
                {
                    // Any other line is tried as a peak. Lines without a tab, such as the blank
                    // separator line or unknown headers, are skipped without error and are not
                    // counted.
                    string[] peakLine = line.Split(new char[] { '\t' });
                    if (peakLine.Length >= 2)
                    {
                        double mass = 0;
                        double intensity = 0;
                        if (!double.TryParse(peakLine[0], NumberStyles.Float, CultureInfo.InvariantCulture, out mass))
                        {
                            throw new Exception(string.Format("Cannot parse peak m/z value in line '{0}'.", line));
                        }
                        if (!double.TryParse(peakLine[1], NumberStyles.Float, CultureInfo.InvariantCulture, out intensity))
                        {
                            throw new Exception(string.Format("Cannot parse peak intensity value in line '{0}'.", line));
                        }

                        // Peaks are binned by index. When two peaks fall in one bin, the higher
                        // intensity wins, but Masses keeps only the first mass seen for that bin.
                        int idx = ChemicalUtils.CalculateIndex(mass);
                        if (spectrum.Peaks.ContainsKey(idx))
                        {
                            if (spectrum.Peaks[idx] < intensity)
                            {
                                spectrum.Peaks[idx] = intensity;
                            }
                        }
                        else
                        {
                            spectrum.Masses.Add(mass);
                            spectrum.Peaks.Add(ChemicalUtils.CalculateIndex(mass), intensity);
                        }

                        // Counts every peak line, merged or not, so the check below compares
                        // lines, not bins.
                        parsedpeaks++;
                    }
                }
            }

            // Without a Num peaks line, nrpeaks stays 0, and any peak line then causes this
            // exception.
            if (parsedpeaks != nrpeaks)
            {
                throw new Exception(string.Format("Parsed {0} framgent ion peaks but expected {1}!", parsedpeaks, nrpeaks));
            }

            // Runs after all lines, because proteins come only from Comment tokens. One prefixed
            // protein is enough to mark the whole spectrum as a decoy.
            foreach (string proteinID in spectrum.Proteins)
            {
                if (proteinID.StartsWith("DECOY_") || proteinID.StartsWith("SHIFT_") || proteinID.StartsWith("SWAP_"))
                {
                    spectrum.Decoy = true;
                }
            }

            return spectrum;
        }

        public static void writeLibrarySpectrum(AnnotatedSpectrum spectrum, StreamWriter writer)
        {
            writer.WriteLine("Name: " + spectrum.GetSequence() + "/" + spectrum.Charge);
            // The parser skips MW on reading.
            writer.WriteLine("MW: " + (spectrum.PrecursorMZ * spectrum.Charge));

            string mod = EncodeModifications(spectrum.Peptide);

            string protein = "";
            foreach (string protid in spectrum.Proteins)
            {
                if (protein.Length > 0)
                {
                    protein = protein + ";";
                }
                protein += protid;
            }

            // Proteins are joined with ';', and the parser splits them again.
            writer.WriteLine("Comment: Charge=" + spectrum.Charge + " Parent=" + spectrum.PrecursorMZ.ToString(CultureInfo.InvariantCulture) + " Mods=" + mod + " Protein=" + protein + " Scan=" + spectrum.Scan);

            // Masses are written in ascending order. Each intensity is found again by recomputing
            // the bin, which matches for spectra built by the parser, since each Masses entry was
            // added with its bin.
            SortedSet<double> masses = spectrum.Masses;
            // The count equals the number of lines written below, so the parser's count check
            // passes on reading.
            writer.WriteLine("Num peaks: " + masses.Count);
            foreach (double mass in masses)
            {
                // Masses are rounded to four decimals and intensities to two, so a round trip
                // loses any finer precision.
                writer.WriteLine(mass.ToString("F4", CultureInfo.InvariantCulture) + "\t" + spectrum.Peaks[ChemicalUtils.CalculateIndex(mass)].ToString("F2", CultureInfo.InvariantCulture));
            }

            // The blank line separates spectra. The parser skips it because it has no tab.
            writer.WriteLine();
        }

        public static void writeLibrarySpectrum(AnnotatedSpectrum spectrum, string path)
        {
            // An existing file is left untouched without any error.
            if (!File.Exists(path))
            {
                using (StreamWriter writer = File.CreateText(path))
                {
                    writeLibrarySpectrum(spectrum, writer);
                }
            }
        }

        /// <summary>
        /// The format is a count followed by "/position,residue,name" groups, and "0" means none.
        /// The leading count is skipped and not checked against the number of groups.
        /// </summary>
        public static List<Tuple<int, Modification>> DecodeModifications(string modstring, int length)
        {
            List<Tuple<int, Modification>> modifications = new List<Tuple<int, Modification>>();

            if (modstring != "0")
            {
                string[] segments = modstring.Split(new char[] { '/' });
                for (int i = 1; i < segments.Length; i++)
                {
                    string[] infos = segments[i].Split(new char[] { ',' });
                    int position = 0;
                    // An unparsable position is silently treated as 0.
                    int.TryParse(infos[0], out position);
                    // A group with fewer than three comma fields throws IndexOutOfRangeException.
                    // The residue field is never read.
                    string modName = infos[2];
                    
                    int unimodID = 0;
                    if (unimodIDfromMSP.TryGetValue(modName, out unimodID))
                    {
                        // Searches all modifications, not only the allowed ones, and takes the
                        // first candidate in list order that fits. An Anywhere entry fits any
                        // position. If no candidate fits, for example an N-terminal-only
                        // modification at a middle residue, nothing is added and no error is
                        // raised.
                        foreach (Modification mod in AvailableModifications.GetModificationsByUnimod(unimodID, false))
                        {
                            if (mod.Position == Modification.ModPosition.Anywhere)
                            {
                                modifications.Add(new Tuple<int, Modification>(position, mod));
                                break;
                            }

                            if (position == 0 && mod.Position == Modification.ModPosition.NTerm)
                            {
                                modifications.Add(new Tuple<int, Modification>(position, mod));
                                break;
                            }

                            // length counts both terminal markers, so the last residue is at length - 3.
                            if (position == length - 3 && mod.Position == Modification.ModPosition.CTerm)
                            {
                                modifications.Add(new Tuple<int, Modification>(position, mod));
                                break;
                            }
                        }

                        continue;
                    }
                    else
                    {
                        throw new Exception(string.Format("Unknown modification identifier {0}.", modName));
                    }
                }
            }

            return modifications;
        }

        /// <summary>
        /// Maps array entries to MSP positions: entry 0 (N-terminal) gives 0, the last entry
        /// (C-terminal) gives i - 2, and any inner entry gives i - 1. In a nine-entry array, entry
        /// 8 gives 6, the last residue, which is the inverse of the decoding in
        /// parseLibrarySpectrum.
        /// </summary>
        public static string EncodeModifications(PeptideAcid[] sequence)
        {
            StringBuilder builder = new StringBuilder();
            int nrModifications = 0;
            for (int i = 0; i < sequence.Length; i++)
            {
                if (sequence[i].HasModification())
                {
                    int position = 0;

                    if (i == 0)
                    {
                        position = 0;
                    }
                    else if (i == sequence.Length - 1)
                    {
                        position = i - 2;
                    }
                    else
                    {
                        position = i - 1;
                    }

                    foreach (Modification modification in sequence[i].Modifications)
                    {
                        string modName = "";
                        foreach (KeyValuePair<string,int> kvp in unimodIDfromMSP)
                        {
                            if (kvp.Value == modification.Unimod)
                            {
                                modName = kvp.Key;
                            }
                        }

                        builder.Append("/");
                        builder.Append(position);
                        builder.Append(",");
                        // Terminal entries report their neighbouring residue: entry 0 reads
                        // sequence[1], and the last entry reads the final residue.
                        builder.Append(sequence[position + 1].AminoAcid.Code);
                        builder.Append(",");
                        builder.Append(modName);

                        nrModifications++;
                    }
                }
            }

            if (nrModifications < 1)
            {
                return "0";
            }
            else
            {
                // Prepends the count, for example "2/0,A,Acetyl/3,M,Oxidation".
                builder.Insert(0, nrModifications);
                return builder.ToString();
            }
        }
    }
}
