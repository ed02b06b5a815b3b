/*
 * Reads MGF text spectra from one file in batches, turning each BEGIN IONS … END IONS block into
 * an AnnotatedSpectrum with title, scan number, precursor m/z, charge, peak map, protein
 * accessions and an optional modified peptide sequence. ParseSpectra reads the shared StreamReader
 * line by line, so each call continues where the last one stopped, and ParserIsActive reports
 * whether lines remain. Every block begun takes the next spectrumIndex as its ID whether or not it
 * is kept; blocks that are malformed or lack a precursor or enough peaks are logged and dropped.
 * Mass deltas in sequence strings are matched against a static table of known modifications shared
 * by all instances.
 */
using MSAna.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MSAna.Core
{
    internal sealed class ParserMGF : ISpectrumParser
    {
        private static ILogger log = Logger.GetLogger();
        /// <summary>
        /// Opened in the constructor and read forward only; each ParseSpectra call resumes at the
        /// reader's current position, and Dispose closes it.
        /// </summary>
        private readonly StreamReader streamReader;

        /// <summary>
        /// Copied into libraryID of every spectrum this parser produces.
        /// </summary>
        private int fileIndex { get; }
        /// <summary>
        /// ID given to the next BEGIN IONS block; it starts at the constructor value and rises by
        /// one for each block begun, including blocks later dropped, so IDs follow block order in
        /// the file.
        /// </summary>
        public long spectrumIndex { get; set; }
        /// <summary>
        /// Known modifications keyed by mass delta; DecodePeptide picks candidates from here.
        /// </summary>
        private static readonly SortedDictionary<double, List<Modification>> modDictionary = AvailableModifications.GetAllModifications(false);
        /// <summary>
        /// Sorted copy of the keys so that a ±0.01 window can be taken with GetViewBetween.
        /// </summary>
        private static readonly SortedSet<double> modDeltas = new SortedSet<double>(modDictionary.Keys);

        /// <summary>
        /// The file is opened at once, so a missing or unreadable path throws from the StreamReader
        /// constructor.
        /// </summary>
        public ParserMGF(string file, int indexFile, long indexSpectrum)
        {
            streamReader = new StreamReader(file);
            fileIndex = indexFile;
            spectrumIndex = indexSpectrum;
        }

        public void Dispose()
        {
            streamReader.Dispose();
        }

        public bool ParserIsActive()
        {
            // Becomes false once the whole file has been consumed, which is what ends a caller's
            // batch loop.
            return streamReader != null && !streamReader.EndOfStream;
        }

        /// <summary>
        /// numberRead counts blocks begun, not spectra returned: with numberToRead 2 and a file
        /// whose second block lacks PEPMASS, the result holds one spectrum while numberRead is 2.
        /// readSpectrum means the current lines belong to a block; spectrum holds the block being
        /// filled and is set to null once it is kept.
        /// </summary>
        public List<AnnotatedSpectrum> ParseSpectra(int numberToRead, out int numberRead)
        {
            var data = new List<AnnotatedSpectrum>();
            var index = 0;
            var readSpectrum = false;
            // Reset per block. A block with neither a TITLE scan nor a SCANS line gets 0.
            var scanNr = 0;
            AnnotatedSpectrum spectrum = null;

            // Keyed by ChemicalUtils.CalculateIndex of the m/z; replaced for each new block and
            // handed to the spectrum when it is kept.
            var peaks = new Dictionary<int, double>();

            try
            {
                var line = "";
                // Checked before each read, so the call returns once the numberToRead-th block
                // has ended.
                while ((index < numberToRead || (readSpectrum && spectrum != null)) && (line = streamReader.ReadLine()) != null)
                {
                    // Lines outside a block are skipped unless they open one. After a kept block,
                    // readSpectrum stays true with spectrum null, so the next non-ignorable line
                    // that is not BEGIN IONS lands in the null check below.
                    if (readSpectrum || CheckStart(line, "BEGIN IONS"))
                    {
                        if (CheckStart(line, "BEGIN IONS"))
                        {
                            // A second BEGIN IONS before END IONS drops the open block; the log
                            // shows the scan number read for that dropped block.
                            if (spectrum != null && readSpectrum)
                            {
                                log.Debug(string.Format("Skipping spectrum at scan [{0}]. Spectrum block is incomplete.", scanNr));
                            }

                            readSpectrum = true;
                            scanNr = 0;
                            peaks = new Dictionary<int, double>();

                            spectrum = new AnnotatedSpectrum
                            {
                                libraryID = fileIndex,
                                spectrumID = spectrumIndex
                            };
                            // The ID and the block count advance here at the start, so dropped
                            // blocks use them up too.
                            spectrumIndex++;
                            index++;
                            continue;
                        }

                        // Tested before the null check, so ignorable lines neither reset nor
                        // abandon anything, and a line starting with an ignored prefix such as
                        // MASS or PRECURSOR never reaches the header handling below.
                        if (LineCanBeIgnored(line))
                            continue;

                        // Only reached when a kept block is followed by stray text before the next
                        // BEGIN IONS; clearing readSpectrum skips later lines until one opens a
                        // block.
                        if (spectrum == null)
                        {
                            readSpectrum = false;
                            log.Debug(string.Format("Skipping spectrum at scan [{0}]. Spectrum block is incomplete.", scanNr));
                            continue;
                        }

                        //title info scan, spectrum name / number
                        if (CheckStart(line, "TITLE"))
                        {
                            // The title is everything after the first '='; with no '=' IndexOf
                            // gives -1 and the whole line is kept.
                            int pos = line.IndexOf("=");
                            string title = line.Substring(pos + 1);
                            spectrum.Title = title;
                            if (line.ToUpper().Contains("SCAN"))
                            {
                                // Matches SCAN, one optional character, then ':', '=' or
                                // whitespace: 'TITLE=run scan=1234' gives 1234 and 'Scans: 55'
                                // gives 55. A digit run too long for int throws from int.Parse
                                // into the outer handler, which ends the whole call.
                                Match match = Regex.Match(line.ToUpper(),
                                  @"SCAN.?[:=\s]\s?([0-9]+)");
                                if (match.Success)
                                    scanNr = int.Parse(match.Groups[1].Value);
                            }
                        }
                        //ms precursor info
                        else if (CheckStart(line, "PEPMASS"))
                        {
                            // Unlike SEQ and SCANS, parse errors here and in CHARGE are not caught
                            // locally and abort the whole call through the outer handler.
                            spectrum.PrecursorMZ = ParsePrecursor(line);
                        }
                        //ms precursor charge state
                        else if (CheckStart(line, "CHARGE"))
                        {
                            spectrum.Charge = ParseCharge(line);
                        }
                        //scan, spectrum name / number
                        else if (CheckStart(line, "SCAN"))
                        {
                            // A SCANS line after TITLE overrides the scan number taken from the
                            // title. One that is no single number abandons the block.
                            try
                            {
                                scanNr = ParseScan(line);
                            }
                            catch (Exception e)
                            {
                                log.Debug(string.Format("Skipping spectrum at scan [{0}]. Issue while parsing scan number {1}.", scanNr, line));
                                log.Debug(e.ToString());
                                readSpectrum = false;
                            }
                        }
                        else if (CheckStart(line, "SEQ"))
                        {
                            try
                            {
                                // An unparsable sequence, or a delta that matches no known
                                // modification, throws here and abandons the block.
                                spectrum.Peptide = ParseModifiedSequence(line);
                            }
                            catch (Exception e)
                            {
                                log.Debug(string.Format("Skipping spectrum at scan [{0}]. Issue while parsing sequence string {1}.", scanNr, line));
                                log.Debug(e.ToString());
                                readSpectrum = false;
                            }
                        }
                        else if (CheckStart(line, "PROTEIN"))
                        {
                            // Appends to the accessions the spectrum already holds, so several
                            // PROTEIN lines accumulate.
                            ParseProteins(line, spectrum);
                        }
                        //end of spectrum
                        else if (CheckStart(line, "END IONS"))
                        {
                            // Zero means no PEPMASS line was seen or it parsed as zero.
                            if (spectrum.PrecursorMZ == 0)
                            {
                                log.Debug(string.Format("Skipping spectrum at scan [{0}]. No precursor information found.", scanNr));
                                readSpectrum = false;
                            }
                            else if (peaks.Count < 3)
                            {
                                // The count is of distinct peak indices, so peaks merged into one
                                // index count once.
                                log.Debug(string.Format("Skipping spectrum at scan [{0}]. Not enough peaks in spectrum", scanNr));
                                readSpectrum = false;
                            }
                            else
                            {
                                // A missing charge is only logged; the spectrum is still kept.
                                if (spectrum.Charge == 0)
                                {
                                    log.Debug(string.Format("Spectrum at scan [{0}] has no valid precursor charge state", scanNr));
                                }

                                spectrum.Scan = scanNr;
                                spectrum.Peaks = peaks;
                                spectrum.UpdateMasses();

                                data.Add(spectrum);
                                // Clearing spectrum ends the loop if the batch quota is already
                                // met, and keeps a following BEGIN IONS from being logged as
                                // incomplete.
                                spectrum = null;
                                peaks = new Dictionary<int, double>();
                            }
                        }
                        else
                        {
                            // Split on spaces first; only a line that gives one field is split
                            // again on tabs, so '100.5\t2000' is read as two columns.
                            var peakInfo = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (peakInfo.Length == 1)
                                peakInfo = line.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            // A third column is accepted and ignored.
                            if (peakInfo.Length == 2 ||
                                    peakInfo.Length == 3) //[mz, int] - If there are 3 columns then it's probably a .csv
                            {
                                double fragmentMz = 0, intensity = 0;

                                try
                                {
                                    // A bad m/z abandons the block; continue moves on, and the
                                    // following lines are then outside any block.
                                    fragmentMz = double.Parse(ReplaceDecimal(peakInfo[0]));
                                }
                                catch (Exception e)
                                {
                                    log.Debug(string.Format("Skipping spectrum at scan [{0}]. Issue while parsing fragment mass.", scanNr));
                                    log.Debug(e.ToString());
                                    readSpectrum = false;
                                    continue;
                                }

                                try
                                {
                                    intensity = double.Parse(ReplaceDecimal(peakInfo[1]));
                                }
                                catch (Exception e)
                                {
                                    log.Debug(string.Format("Skipping spectrum at scan [{0}]. Issue while parsing fragment intensity.", scanNr));
                                    log.Debug(e.ToString());
                                    readSpectrum = false;
                                    continue;
                                }

                                // Peaks mapping to the same index are merged, keeping the higher
                                // intensity: intensities 500 then 800 at one index leave 800.
                                var peakIndex = ChemicalUtils.CalculateIndex(fragmentMz);
                                if (peaks.ContainsKey(peakIndex))
                                {
                                    if (peaks[peakIndex] < intensity)
                                        peaks[peakIndex] = intensity;
                                }
                                else
                                    peaks.Add(peakIndex, intensity);
                            }
                            else
                            {
                                // Other lines containing '=' are treated as unknown headers and
                                // skipped; anything else abandons the block.
                                if (!line.Contains("="))
                                {
                                    log.Debug(string.Format("Skipping spectrum at scan [{0}]. Issue while parsing fragment peak information.", scanNr));
                                    readSpectrum = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception not handled inside the loop discards the whole batch, including
                // spectra already kept, and is rethrown, so numberRead is not set.
                log.Warn(string.Format("Error while parsing MGF spectrum file at scan [{0}]!", scanNr));
                data.Clear();
                throw;
            }

            numberRead = index;
            return data;
        }

        private static bool CheckStart(string line, string target)
        {
            // Case-insensitive prefix match, so 'begin ions' opens a block and 'SCAN' also matches
            // 'SCANS='.
            return line.StartsWith(target, StringComparison.OrdinalIgnoreCase);
        }

        private static string ReplaceDecimal(string text)
        {
            // Turns both ',' and '.' into the current culture's decimal separator so double.Parse
            // accepts either. Under a culture using ',', '445.12' becomes '445,12'; a value
            // holding both, such as '1,234.5', gets two separators and fails to parse.
            return text.Replace(",",
                Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                .Replace(".",
                Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }

        private static double ParsePrecursor(string line)
        {
            // Skips the 8 characters of 'PEPMASS=' and stops at the first space, else at the first
            // tab: 'PEPMASS=445.12 1200.5' gives 445.12 and drops the intensity.
            var index = line.IndexOf(" ", System.StringComparison.Ordinal);
            if (index == -1)
                index = line.IndexOf("\t", System.StringComparison.Ordinal);

            return double.Parse(ReplaceDecimal(index == -1 ?
                line.Substring(8) :
                line.Substring(8, index - 8)));
        }

        /// <summary>
        /// Skips the 7 characters of "CHARGE=" and keeps what precedes the first '+' or '-'. So
        /// "CHARGE=2+" and "CHARGE=2-" give 2, and "CHARGE=" gives 0.
        /// </summary>
        private static short ParseCharge(string line)
        {
            // The sign is searched for from the start of the line, so the first '+' or '-'
            // decides: 'CHARGE=2+ and 3+' gives 2. A non-numeric part makes short.Parse throw.
            var index = line.IndexOfAny(new[] { '+', '-' });
            string part = line.Substring(7);
            if (index != -1)
                part = line.Substring(7, index - 7);

            if (!string.IsNullOrEmpty(part))
                return short.Parse(part);
            else
                return 0;
        }

        private static int ParseScan(string line)
        {
            // Keeps the text after the first '=' and, if present, after 'MSMS:': 'SCANS=MSMS:
            // 1234' gives ' 1234', which int.Parse accepts with its leading space. A range such as
            // '10-12' throws, and the caller abandons the block.
            var index = line.IndexOf("=", System.StringComparison.Ordinal);
            string part = line.Substring(index + 1);
            if (part.Contains("MSMS:"))
            {
                var index2 = part.IndexOf("MSMS:", System.StringComparison.Ordinal);
                part = part.Substring(index2 + 5);
            }
            return int.Parse(part);
        }

        private static void ParseProteins(string line, AnnotatedSpectrum spectrum)
        {
            // Skips 'PROTEIN=' and splits on ';'. Pieces of two characters or fewer, measured
            // before trimming, are dropped, so the empty piece after a trailing ';' is skipped.
            foreach (string accession in line.Substring(8).Split(';'))
            {
                if (accession.Length > 2)
                {
                    spectrum.Proteins.Add(accession.Trim());
                }
            }
        }

        private static PeptideAcid[] ParseModifiedSequence(string line)
        {
            // Skips 'SEQ=' and stops at the first space; unlike PEPMASS, no tab is looked for.
            var index = line.IndexOf(" ", System.StringComparison.Ordinal);
            return DecodePeptide(SplitSequenceString(index == -1 ?
                line.Substring(4) :
                line.Substring(4, index - 4)));
        }

        private static List<string> SplitSequenceString(string seq)
        {
            var split = new List<string>();

            // Tokens start at each letter or at the closing '>' and carry the non-letter text
            // after them. 'PEPM+15.995K' becomes '<', 'P', 'E', 'P', 'M+15.995', 'K', '>', while a
            // leading delta stays on the first token: '+42.011PEP' starts with '<+42.011'.
            seq = "<" + seq + ">";
            string res = "";
            foreach (var letter in seq)
            {
                if (char.IsLetter(letter) || letter == '>')
                {
                    split.Add(res);
                    res = "";
                }
                res += letter;
            }

            // This always adds the final '>' token, since the wrapped string ends with it.
            if (res.Length > 0)
                split.Add(res);

            return split;
        }

        private static PeptideAcid[] DecodePeptide(List<string> sequence)
        {
            // One entry per token, so the terminal '<' and '>' tokens become entries of their own.
            PeptideAcid[] peptide = new PeptideAcid[sequence.Count()];

            for (int i = 0; i < sequence.Count(); i++)
            {
                string word = sequence[i];
                if (word.Length == 1)
                {
                    peptide[i] = new PeptideAcid(char.Parse(word));
                }
                else
                {
                    char acid = word[0];

                    // Everything after the first character is read as one or more signed deltas.
                    var deltas = ParseDeltas(word.Substring(1));
                    var mods = new List<Modification>();
                    foreach (var dmass in deltas)
                    {
                        // The window is inclusive: delta 15.995 looks at keys from 15.985 to
                        // 16.005.
                        var error = 0.01;
                        var potentialMods = modDeltas.GetViewBetween(dmass - error, dmass + error);

                        if (potentialMods.Count == 0)
                        {
                            // ParseSpectra catches this at the SEQ line and abandons the block.
                            throw new ArgumentOutOfRangeException($"No modification match for delta mass {dmass}");
                        }
                        else
                        {
                            // Among candidates that fit the site and position, the lowest Unimod
                            // number below 9999 wins; if none fits, the delta is dropped without
                            // error.
                            var tempUnimod = 9999;
                            Modification tempMod = null;
                            foreach (var dm in potentialMods)
                            {
                                foreach (var mod in modDictionary[dm])
                                {
                                    // C-terminal modifications are never chosen here.
                                    // N-terminal ones are chosen only on the first token,
                                    // which is always '<'.
                                    if (mod.CheckSite(AminoAcid.GetAA(acid)) && mod.Position != Modification.ModPosition.CTerm)
                                    {
                                        if (mod.Position != Modification.ModPosition.NTerm || i <= 0)
                                        {
                                            if (mod.Unimod < tempUnimod)
                                            {
                                                tempUnimod = mod.Unimod;
                                                tempMod = mod;
                                            }
                                        }
                                    }
                                }
                            }
                            if (tempMod != null)
                            {
                                mods.Add(tempMod);
                            }
                        }
                    }
                    peptide[i] = new PeptideAcid(acid, mods);
                }
            }

            return peptide;
        }

        /// <summary>
        /// Starts a new number at each '+' or '-' after the first character: '+15.995-0.984' gives
        /// 15.995 and -0.984. The first character is kept whatever it is, and a piece that is not a
        /// number throws.
        /// </summary>
        private static List<double> ParseDeltas(string text)
        {
            var deltas = new List<double>();

            string res = text[0].ToString();
            for (int i = 1; i < text.Length; i++)
            {
                if (text[i] == '+' || text[i] == '-')
                {
                    res = ReplaceDecimal(res);
                    deltas.Add(double.Parse(res));
                    res = "";
                }
                res += text[i];
            }

            if (res.Length > 0)
            {
                res = ReplaceDecimal(res);
                deltas.Add(double.Parse(res));
            }

            return deltas;
        }

        /// <summary>
        /// Drops blank lines, lines beginning with a comment character, and headers this parser
        /// does not use. Matching is by prefix, so any line starting with one of these words, such
        /// as COMMENT under COM, is dropped too.
        /// </summary>
        private static bool LineCanBeIgnored(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return true;
            if (CheckStart(line, "#"))
                return true;
            if (CheckStart(line, "!"))
                return true;
            if (CheckStart(line, ";"))
                return true;
            if (CheckStart(line, "/"))
                return true;
            if (CheckStart(line, "_"))
                return true;
            if (CheckStart(line, "MASS"))
                return true;
            if (CheckStart(line, "INSTRUMENT"))
                return true;
            if (CheckStart(line, "RTINSECONDS"))
                return true;
            if (CheckStart(line, "MSLEVEL"))
                return true;
            if (CheckStart(line, "COLLISION_ENERGY"))
                return true;
            if (CheckStart(line, "FILENAME"))
                return true;
            if (CheckStart(line, "SCORE"))
                return true;
            if (CheckStart(line, "FDR"))
                return true;
            if (CheckStart(line, "ACCESSION"))
                return true;
            if (CheckStart(line, "CLE"))
                return true;
            if (CheckStart(line, "COM"))
                return true;
            if (CheckStart(line, "CUTOUT"))
                return true;
            if (CheckStart(line, "COMP"))
                return true;
            if (CheckStart(line, "DB"))
                return true;
            if (CheckStart(line, "DECOY"))
                return true;
            if (CheckStart(line, "ERROR"))
                return true;
            if (CheckStart(line, "ETAG"))
                return true;
            if (CheckStart(line, "FORMAT"))
                return true;
            if (CheckStart(line, "FRAMES"))
                return true;
            if (CheckStart(line, "IT_MODS"))
                return true;
            if (CheckStart(line, "ITOL"))
                return true;
            if (CheckStart(line, "LIBRARY_SEARCH"))
                return true;
            if (CheckStart(line, "LOCUS"))
                return true;
            if (CheckStart(line, "MULTI_SITE_MODS"))
                return true;
            if (CheckStart(line, "PEP_ISOTOPE_ERROR"))
                return true;
            if (CheckStart(line, "PFA"))
                return true;
            if (CheckStart(line, "PROVENANCE"))
                return true;
            if (CheckStart(line, "PRECURSOR"))
                return true;
            if (CheckStart(line, "QUANTIFICATION"))
                return true;
            if (CheckStart(line, "RAWFILE"))
                return true;
            if (CheckStart(line, "RAWSCANS"))
                return true;
            if (CheckStart(line, "REPORT"))
                return true;
            if (CheckStart(line, "REPTYPE"))
                return true;
            if (CheckStart(line, "SEARCH"))
                return true;
            if (CheckStart(line, "TAG"))
                return true;
            if (CheckStart(line, "TAXONOMY"))
                return true;
            if (CheckStart(line, "USER"))
                return true;

            return false;
        }
    }
}
