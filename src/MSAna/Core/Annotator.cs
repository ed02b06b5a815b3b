/*
 * Builds candidate fragment-ion annotations for a peptide spectrum, matches them to observed
 * peaks, and summarizes the matched peaks by ion category. GetAnnotatedSpectrumPeaks passes the
 * output of GetPossibleAnnotations into MatchAnnotationsToPeaks. That step matches in rounds: each
 * newly matched annotation is expanded into isotopic and neutral-loss variants, which are matched
 * in the next round until nothing new appears. The result maps a peak index to one chosen
 * annotation, and GetAnnotationBreakdown turns it into per-category counts and intensity
 * fractions. GetFannedIons is the common helper that copies an annotation across charge and C13
 * combinations, and the only shared state is the static mass table, which the methods only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MSAna.Utils;

namespace MSAna.Core
{
    /// <summary>
    /// Has only static members, so it is used without instances and holds no per-call state.
    /// </summary>
    public class Annotator
    {
        /// <summary>
        /// Each of these fields holds the MonoMass of the ChemicalElement entry whose key equals
        /// the field's own name, for example H from "H" and p from "p". They are read once when the
        /// type initializes.
        /// </summary>
        private static readonly double H = ChemicalElement.AvailableE["H"].MonoMass;
        private static readonly double C = ChemicalElement.AvailableE["C"].MonoMass;
        private static readonly double N = ChemicalElement.AvailableE["N"].MonoMass;
        private static readonly double O = ChemicalElement.AvailableE["O"].MonoMass;
        private static readonly double S = ChemicalElement.AvailableE["S"].MonoMass;
        private static readonly double P = ChemicalElement.AvailableE["P"].MonoMass;
        private static readonly double p = ChemicalElement.AvailableE["p"].MonoMass;

        /// <summary>
        /// Maps a formula key to a label with a leading minus and a negative mass, for example
        /// "H2O" gives ("-H2O", -(2·H + O)). The sign is negative here, unlike the side-chain
        /// tuples in GetPossibleAnnotations, which put positive masses in the same loss slot. Every
        /// key looked up by the matching code must exist in this table.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, double>> NeutralLosses = new Dictionary<string, Tuple<string, double>> {
            { "CO", new Tuple<string, double>("-CO", -1 * (C + O)) },
            { "CO2", new Tuple<string, double>("-CO2", -1 * (C + O * 2)) },
            { "NH3", new Tuple<string, double>("-NH3", -1 * (N + H * 3)) },
            { "H2O", new Tuple<string, double>("-H2O", -1 * (H * 2 + O)) },
            { "H3PO4", new Tuple<string, double>("-H3PO4", -1 * (H * 3 + P + O * 4)) },
            { "HPO3", new Tuple<string, double>("-HPO3", -1 * (H + P + O * 3)) },
            { "CH4SO", new Tuple<string, double>("-CH4SO", -1 * (C + H * 4 + S + O)) },
            { "C3H8SO", new Tuple<string, double>("-C3H8SO", -1 * (C * 3 + H * 8 + S + O)) },
            { "C3H6SO", new Tuple<string, double>("-C3H6SO", -1 * (C * 3 + H * 6 + S + O)) },
            { "CH2S", new Tuple<string, double>("-CH2S", -1 * (C + H * 2 + S)) },
            { "C2H4O2", new Tuple<string, double>("-C2H4O2", -1 * (C * 2 + H * 4 + O * 2)) },
            { "C2H4", new Tuple<string, double>("-C2H4", -1 * (C * 2 + H * 4)) },
            { "C2H5N", new Tuple<string, double>("-C2H5N", -1 * (C * 2 + H * 5 + N)) },
            { "C4H9N", new Tuple<string, double>("-C4H9N", -1 * (C * 4 + H * 9 + N)) },
            { "C4H11N", new Tuple<string, double>("-C4H11N", -1 * (C * 4 + H * 11 + N)) },
            { "C3H9N", new Tuple<string, double>("-C3H9N", -1 * (C * 3 + H * 9 + N)) },
            { "C3H6", new Tuple<string, double>("-C3H6", -1 * (C * 3 + H * 6)) },
            { "C4H8", new Tuple<string, double>("-C4H8", -1 * (C * 4 + H * 8)) },
            { "C2H4S", new Tuple<string, double>("-C2H4S", -1 * (C * 2 + H * 4 + S)) },
            { "C3H6S", new Tuple<string, double>("-C3H6S", -1 * (C * 3 + H * 6 + S)) },
            { "CH3NO", new Tuple<string, double>("-CH3NO", -1 * (C + H * 3 + N + O)) },
            { "C2H5NO", new Tuple<string, double>("-C2H5NO", -1 * (C * 2 + H * 5 + N + O)) },
            { "C3H5NO", new Tuple<string, double>("-C3H5NO", -1 * (C * 3 + H * 5 + N + O)) },
            { "CH2N2", new Tuple<string, double>("-CH2N2", -1 * (C + H * 2 + N * 2)) },
            { "C3H9N3", new Tuple<string, double>("-C3H9N3", -1 * (C * 3 + H * 9 + N * 3)) },
            { "CH4O", new Tuple<string, double>("-CH4O", -1 * (C + H * 4 + O)) },
            { "C2H4O", new Tuple<string, double>("-C2H4O", -1 * (C * 2 + H * 4 + O)) },
            { "C8H7N", new Tuple<string, double>("-C8H7N", -1 * (C * 8 + H * 7 + N)) },
            { "C9H9N", new Tuple<string, double>("-C9H9N", -1 * (C * 9 + H * 9 + N)) }
        };

        /// <summary>
        /// Only the candidate step reads massanalyzer, and only the matching step reads tolerance
        /// and maxC13. The returned dictionary has one annotation per matched peak index.
        /// </summary>
        public static Dictionary<int, PeakAnnotation> GetAnnotatedSpectrumPeaks(AnnotatedSpectrum spectrum, Tolerance tolerance, MStype massanalyzer, byte maxC13)
        {
            HashSet<PeakAnnotation> possibleAnnotations = GetPossibleAnnotations(spectrum, massanalyzer);
            return MatchAnnotationsToPeaks(spectrum, possibleAnnotations, tolerance, maxC13);
        }

        /// <summary>
        /// Returns one entry per category: Item1 is a peak count and Item2 is the summed intensity
        /// as a fraction of total ion current. "Scan/Precursor" is the exception and holds the scan
        /// number and precursor m/z instead. "Total" holds the number of peaks considered and their
        /// summed intensity.
        /// </summary>
        public static Dictionary<string, Tuple<int, double>> GetAnnotationBreakdown(Spectrum spectrum, Dictionary<int, PeakAnnotation> annotations, bool performPeakPicking)
        {
            int scan = spectrum.Scan;
            Dictionary<int, double> peaks = null;
            // Starts as a single 0.0 so that "Total" can be filled from ticPeaked.Last() before
            // any peaks are read. That is also the value a null-annotation call returns.
            List<double> ticPeaked = new List<double>() { 0.0 };
            int totalPeaks = 0;

            Dictionary<string, Tuple<int, double>> result = new Dictionary<string, Tuple<int, double>>() {
                { "Scan/Precursor", new Tuple<int, double>(scan,spectrum.PrecursorMZ) },
                { "a", new Tuple<int, double>(0,0.0) },
                { "b", new Tuple<int, double>(0,0.0) },
                { "c", new Tuple<int, double>(0,0.0) },
                { "x", new Tuple<int, double>(0,0.0) },
                { "y", new Tuple<int, double>(0,0.0) },
                { "z", new Tuple<int, double>(0,0.0) },
                { "Im", new Tuple<int, double>(0,0.0) },
                { "iIn", new Tuple<int, double>(0,0.0) },
                { "In", new Tuple<int, double>(0,0.0) },
                { "Pre", new Tuple<int, double>(0,0.0) },
                { "Side", new Tuple<int, double>(0,0.0) },
                { "NL", new Tuple<int, double>(0,0.0) },
                { "Annotated", new Tuple<int, double>(0,0.0) },
                { "Total", new Tuple<int, double>(totalPeaks,ticPeaked.Last()) }
            };

            // With no annotations, every category stays at (0, 0.0), including "Total", because
            // peaks are never read.
            if (annotations == null) return result;

            if (performPeakPicking)
            {
                // GetPickedMasses returns a sequence of mass sets and fills ticPeaked through the
                // out parameter. Only the last set is used here, and only the last ticPeaked entry
                // is used below as the normalizer.
                SortedSet<double> pickedMoverZ = SpectrumProcessingTools.GetPickedMasses(spectrum.Masses, spectrum.Peaks, out ticPeaked, 10, 1, 100).Last();
                peaks = new Dictionary<int, double>();
                foreach (double mover in pickedMoverZ)
                {
                    // Peaks are keyed by the integer index from CalculateIndex, the same key
                    // MatchAnnotationsToPeaks uses for annotations. A picked mass with no entry in
                    // spectrum.Peaks is dropped.
                    int mz = Utils.ChemicalUtils.CalculateIndex(mover);
                    double intensity = 0;
                    if (spectrum.Peaks.TryGetValue(mz, out intensity))
                        peaks.Add(mz, intensity);
                }
            }
            else
            {
                // Without picking, peaks refers to the spectrum's own dictionary. ticPeaked is
                // reset to one element holding the sum of all intensities, so ticPeaked.Last() is
                // the total either way.
                peaks = spectrum.Peaks;
                ticPeaked = new List<double>() { 0.0 };
                foreach (KeyValuePair<int, double> peak in peaks)
                    ticPeaked[0] += peak.Value;
            }

            // Total counts every considered peak, annotated or not, so "Annotated" divided by
            // "Total" gives the annotated share.
            totalPeaks = peaks.Count;
            result["Total"] = new Tuple<int, double>(totalPeaks, ticPeaked.Last());

            int annotatedPeaks = 0;
            double annotationIntensity = 0;
            // Each dictionary entry is one peak index, so a peak is counted at most once and in
            // exactly one category.
            foreach (KeyValuePair<int, PeakAnnotation> annoPeak in annotations)
            {
                string key = "";
                Ion t = annoPeak.Value.Type;
                double intensity = 0;

                // An annotation whose peak is not in peaks, for example one removed by peak
                // picking, adds nothing to any category.
                if (peaks.TryGetValue(annoPeak.Key, out intensity))
                {
                    // For example, a peak of intensity 50 in a total of 1000 adds 0.05 to its
                    // category and to "Annotated".
                    intensity = intensity / ticPeaked.Last();   //intensity is normalized on the Sum of all peaks (peak-picked or just normal peaks)
                    annotatedPeaks++;   //at least one ion annotates a peak --> 
                    annotationIntensity += intensity;   //intensity is tacked onto the peak counter...

                    // Neutral losses take precedence over the ion type, so a y ion carrying a
                    // water loss is counted under "NL" and not under "y".
                    if (annoPeak.Value.NeutralLosses.Count > 0)
                    { key = "NL"; }
                    else
                    {
                        switch (t)
                        {
                            case Ion.a: key = "a"; break;
                            case Ion.b: key = "b"; break;
                            case Ion.c: key = "c"; break;
                            case Ion.x: key = "x"; break;
                            case Ion.y: key = "y"; break;
                            case Ion.z: key = "z"; break;
                            // An immonium annotation spanning several residues counts as an
                            // internal immonium "iIn", and a single-residue one as "Im". For
                            // example, [3,3] gives "Im" and [2,4] gives "iIn";
                            // GetPossibleAnnotations creates such spans over [j,i].
                            case Ion.immonium: key = ((annoPeak.Value.FragmentEnd - annoPeak.Value.FragmentStart) > 0) ? "iIn" : "Im"; break;
                            case Ion.intern: key = "In"; break;
                            case Ion.other: key = "Side"; break;
                            case Ion.precursor: key = "Pre"; break;
                            default: key = ""; break;
                        }
                    }

                    //edit output scan list here for the annotated spectra...
                    result[key] = new Tuple<int, double>(result[key].Item1 + 1, result[key].Item2 + intensity);
                    // "Annotated" is rewritten on every match, so after the loop it holds the final
                    // running values; "Total" is set once before the loop.
                    result["Annotated"] = new Tuple<int, double>(annotatedPeaks, annotationIntensity);
                }
            }

            return result;
        }

        /// <summary>
        /// Matches in rounds. Each round matches the current annotations to peaks by mass within
        /// tolerance, keeps one annotation per peak index, and then builds isotopic and
        /// neutral-loss variants only from annotations that claimed a new index. Those variants
        /// become the next round's input.
        /// </summary>
        public static Dictionary<int, PeakAnnotation> MatchAnnotationsToPeaks(AnnotatedSpectrum spectrum, IEnumerable<PeakAnnotation> annotations, Tolerance tolerance, byte maxC13)
        {
            // The capacity is only an initial size hint taken from the first-round candidate
            // count.
            Dictionary<int, PeakAnnotation> matchedAnnotations = new Dictionary<int, PeakAnnotation>(annotations.Count());

            SortedSet<double> masses = spectrum.Masses;
            PeptideAcid[] acids = spectrum.Peptide;

            bool repeat = true;

            //nch=<1,index1...,2,index2...,3,index3...>
            byte[] nch = new byte[maxC13];
            // Despite its name, nch holds C13 counts 1..maxC13 and is passed as the c13s argument
            // of GetFannedIons. For example, maxC13 = 2 gives {1,2}. maxC13 = 0 leaves it empty,
            // so no isotopic variants are made.
            for (byte i = 0; i < maxC13; i++)
                nch[i] = (byte)(i + 1);


            // Every round that produces variants must first add a new key to matchedAnnotations.
            // Keys come from a finite set of peak masses, so the loop ends; a round in which
            // nothing new matches yields no variants and stops it.
            while (repeat)
            {
                HashSet<PeakAnnotation> peakAnnotations = new HashSet<PeakAnnotation>();

                // In the first round these are the candidates from the caller; in later rounds
                // they are the previous round's variants.
                foreach (PeakAnnotation annotation in annotations)
                {
                    //Calculated Mass from peakAnnotation + IsotopicOffset
                    double calculatedMass = annotation.GetTheoreticalMass(acids);
                    // The annotation's mass, including its charge, C13 count and losses as
                    // computed by GetTheoreticalMass, is matched against the observed masses. Only
                    // the first returned match decides the peak index.
                    List<double> matchingMasses = SpectrumProcessingTools.MatchPeak(masses, calculatedMass, tolerance);
                    int count = matchingMasses.Count();
                    if (count > 0)
                    {
                        int idx = ChemicalUtils.CalculateIndex(matchingMasses[0]);
                        PeakAnnotation value = null;
                        // When an index is already taken, a higher-priority annotation replaces
                        // the old one. It is not added to peakAnnotations, so a replacement is
                        // never expanded into variants.
                        if (matchedAnnotations.TryGetValue(idx, out value))
                        {
                            if (annotation.GetAnnotationPriority(acids) > value.GetAnnotationPriority(acids))
                                matchedAnnotations[idx] = annotation;       //since the HashSet class provides unique elements, there also can't be elements/annotations with the same AnnotationPriority
                        }
                        else
                        {
                            matchedAnnotations.Add(idx, annotation);
                            // Only first-time matches are recorded here, and only these are
                            // expanded below.
                            peakAnnotations.Add(annotation);
                        }
                    }
                }

                // Because this is a HashSet, variants that are equal under PeakAnnotation's
                // equality are kept once. For example, two D residues in one range both add the
                // same H2O variant.
                HashSet<PeakAnnotation> fannedAnnotations = new HashSet<PeakAnnotation>();

                foreach (PeakAnnotation peakAnnotation in peakAnnotations)      //only the newly annotated peaks are investigated
                {
                    byte fragmentStart = peakAnnotation.FragmentStart;
                    byte fragmentEnd = peakAnnotation.FragmentEnd;

                    // Adds isotopic copies of the matched annotation with its own charge and C13
                    // counts 1..maxC13. The copies keep whatever losses the annotation already
                    // carries.
                    fannedAnnotations.UnionWith(Annotator.GetFannedIons(peakAnnotation, new byte[] { peakAnnotation.Charge }, nch));
                    int nlcount = peakAnnotation.NeutralLosses.Count();
                    // Once an annotation carries three losses it gets only isotopic variants. This
                    // bounds how long loss chains grow over the rounds, since each variant is
                    // built from an already matched annotation.
                    if (nlcount < 3)
                    {
                        // Precursor and internal annotations get a CO loss whatever residues they
                        // contain.
                        if (peakAnnotation.Type == Ion.precursor || peakAnnotation.Type == Ion.intern)
                            fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CO"] }));
                        else if (peakAnnotation.Type == Ion.immonium)
                        {
                            // Only the residue at fragmentStart is checked here. A K immonium ion
                            // with no losses yet gets an NH3 variant.
                            if (acids[fragmentStart].AminoAcid.Code == 'K' && nlcount == 0)
                                fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["NH3"] }));
                        }

                        // Each residue in the inclusive range [fragmentStart, fragmentEnd] adds
                        // its own losses. A fragment containing both K and R therefore gets
                        // variants for both.
                        for (byte i = fragmentStart; i <= fragmentEnd; i++)
                        {
                            AminoAcid aa = acids[i].AminoAcid;

                            //if not modified
                            if (!acids[i].HasModification())
                            {
                                // The '<' and '>' entries add NH3 or H2O only to an annotation
                                // that has no losses yet, so these losses are never stacked.
                                if (aa.Code == '<' && nlcount == 0)
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["NH3"] }));
                                else if (aa.Code == '>' && nlcount == 0)
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["H2O"] }));
                                else if (aa.Code == 'C')
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CH2S"] }));
                                else if (aa.Code == 'D')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H4O2"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["H2O"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CO2"] }));
                                }
                                else if (aa.Code == 'E')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H4O2"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["H2O"] }));
                                }
                                else if (aa.Code == 'I')
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H4"] }));
                                else if (aa.Code == 'K')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H5N"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C4H9N"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C4H11N"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H9N"] }));
                                }
                                else if (aa.Code == 'L')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H6"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C4H8"] }));
                                }
                                else if (aa.Code == 'M')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H4S"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H6S"] }));
                                }
                                else if (aa.Code == 'N')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["NH3"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CH3NO"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H5NO"] }));
                                }
                                else if (aa.Code == 'Q')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["NH3"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CH3NO"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H5NO"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H5NO"] }));
                                }
                                else if (aa.Code == 'R')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["NH3"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CH2N2"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H9N3"] }));
                                }
                                else if (aa.Code == 'S')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["H2O"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CH4O"] }));
                                }
                                else if (aa.Code == 'T')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["H2O"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C2H4O"] }));
                                }
                                else if (aa.Code == 'V')
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H6"] }));
                                else if (aa.Code == 'W')
                                {
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C8H7N"] }));
                                    fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C9H9N"] }));
                                }
                            }
                            //else if modified --> Ignores possible second modification possibilities....  
                            else
                            {
                                // For a modified residue only phosphorylation and oxidation lead
                                // to losses, and both checks can apply to the same residue. Any
                                // other modification adds nothing, and a modified residue never
                                // gets its unmodified side-chain losses.
                                if (acids[i].HasModification(Modification.PSI_MOD.Phospho))
                                {
                                    //will cause h3po4-h3po4 for two "phosphorylated amino acids"!
                                    if (aa.Code == 'S' || aa.Code == 'T' || aa.Code == 'Y')
                                    {
                                        // Phosphorylated S, T or Y gives two alternative variants,
                                        // one losing H3PO4 and one losing HPO3.
                                        fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["H3PO4"] }));
                                        fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["HPO3"] }));
                                    }
                                }
                                if (acids[i].HasModification(Modification.PSI_MOD.Oxidation))
                                {
                                    //will cause CH4SO-CH4SO for two "Methioninsulfoxide-Modified" Met
                                    if (aa.Code == 'M')
                                    {
                                        // Oxidized M gives three alternative variants, one for
                                        // each listed loss.
                                        fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["CH4SO"] }));
                                        fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H6SO"] }));
                                        fannedAnnotations.Add(new PeakAnnotation(peakAnnotation, new Tuple<string, double>[] { NeutralLosses["C3H8SO"] }));
                                    }
                                }
                            }
                        }
                    }
                }

                // The next round matches only these new variants; earlier matches stay in
                // matchedAnnotations.
                annotations = fannedAnnotations;
                repeat = annotations.Count() > 0;
            }
            return matchedAnnotations;
        }

        /// <summary>
        /// The result is always "&lt;&gt;"; the spectrum argument is not read.
        /// </summary>
        public static string GetEncodedSequence(AnnotatedSpectrum spectrum)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('<');
            sb.Append('>');

            return sb.ToString();
        }

        /// <summary>
        /// Builds candidates at charges 1..spectrum.Charge, all with C13 = 0. These cover the
        /// precursor, a, b, y, x, c and internal ions, plus immonium and side-chain ions for HCD.
        /// acids[2] is read unconditionally near the end, so the residue array must have at least
        /// three entries or indexing throws.
        /// </summary>
        public static HashSet<PeakAnnotation> GetPossibleAnnotations(AnnotatedSpectrum spectrum, MStype massanalyzer)
        {
            HashSet<PeakAnnotation> result = new HashSet<PeakAnnotation>();

            PeptideAcid[] acids = spectrum.Peptide;

            // For example, spectrum.Charge = 3 gives {1,2,3}. A charge of 0 gives an empty array,
            // and then GetFannedIons returns nothing for every candidate.
            byte[] nch = new byte[spectrum.Charge];
            for (byte i = 0; i < spectrum.Charge; i++)
                nch[i] = (byte)(i + 1);

            // A new byte array is zero-filled, so every candidate here is monoisotopic. Isotopic
            // variants appear only after a match, in MatchAnnotationsToPeaks.
            byte[] c13 = new byte[1];

            // Both flags test for HCD. Other analyzers get neither immonium nor side-chain
            // candidates.
            bool higherEnergyDC = (massanalyzer == MStype.HCD);

            bool Fragmentation = (massanalyzer == MStype.HCD);

            for (byte i = 0; i < acids.Count(); i++)
            {
                AminoAcid aa = acids[i].AminoAcid;
                // The '<' and '>' entries never produce immonium or side-chain ions.
                if (aa.Code.Equals('<') || aa.Code.Equals('>')) continue;

                if (higherEnergyDC)
                {
                    // A modified residue gets immonium candidates only when it is phosphorylated
                    // S, T or Y. It then gets two of them, one with an H3PO4 loss and one without.
                    if (acids[i].HasModification())
                    {
                        if (acids[i].HasModification(Modification.PSI_MOD.Phospho) && (aa.Code == 'S' || aa.Code == 'T' || aa.Code == 'Y'))
                        {
                            result.UnionWith(Annotator.GetFannedIons(new PeakAnnotation(Ion.immonium, i, i, 1, 0, new Tuple<string, double>[] { NeutralLosses["H3PO4"] }), nch, c13));
                            result.UnionWith(Annotator.GetFannedIons(new PeakAnnotation(Ion.immonium, i, i, 1, 0, null), nch, c13));
                        }
                    }
                    else
                    {
                        result.UnionWith(Annotator.GetFannedIons(new PeakAnnotation(Ion.immonium, i, i, 1, 0, null), nch, c13));
                    }
                }
                if (Fragmentation)
                {
                    if (aa.Code == 'R')
                    {
                        // The side-chain mass, including p, goes in the neutral-loss slot with a
                        // positive sign, unlike the negative entries in NeutralLosses.
                        Tuple<string, double> sideChain = new Tuple<string, double>("C5H9N3+H+ sidechain from Arginine", C * 5 + H * 9 + N * 3 + p);

                        result.UnionWith(Annotator.GetFannedIons(new PeakAnnotation(Ion.other, i, i, 1, 0, new Tuple<string, double>[] { sideChain }), nch, c13));
                    }
                    else if (aa.Code == 'K')
                    {
                        Tuple<string, double> sideChain = new Tuple<string, double>("C5H9N+H+ sidechain from Lysine", C * 5 + H * 9 + N + p);

                        result.UnionWith(Annotator.GetFannedIons(new PeakAnnotation(Ion.other, i, i, 1, 0, new Tuple<string, double>[] { sideChain }), nch, c13));
                    }
                    else if (aa.Code == 'W')
                    {
                        // W gets two side-chain candidates, which differ by two hydrogens.
                        Tuple<string, double> sideChain = new Tuple<string, double>("C9H7N+H+ sidechain from Tryptophan", H * 7 + C * 9 + N + p);

                        result.UnionWith(Annotator.GetFannedIons(new PeakAnnotation(Ion.other, i, i, 1, 0, new Tuple<string, double>[] { sideChain }), nch, c13));

                        sideChain = new Tuple<string, double>("C9H9N+H+ sidechain from Tryptophan", H * 9 + C * 9 + N + p);

                        result.UnionWith(Annotator.GetFannedIons(new PeakAnnotation(Ion.other, i, i, 1, 0, new Tuple<string, double>[] { sideChain }), nch, c13));
                    }
                }
            }

            // The precursor spans every entry, from index 0 to acids.Length - 1, including the
            // first and last entries that the residue loop skips.
            result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.precursor, 0, (byte)(acids.Length - 1), 1, 0), nch, c13));

            // i runs from 1 to acids.Length - 3. For example, Length 8 gives i = 1..5, and Length
            // 3 or less skips the loop.
            for (byte i = 1; i < (acids.Length - 2); i++)
            {
                // The a ion [0,1] is added only when acids[1] is modified.
                if (i == 1)
                {
                    if (acids[1].HasModification())
                        result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.a, 0, i, 1, 0), nch, c13));

                }
                else if (i == 2)
                {
                    // The a ion [0,2] is skipped when either acids[1] or acids[2] is a C carrying
                    // the C3H5NS modification. Every larger i always gets an a ion.
                    if (!(acids[1].HasModification(Modification.PSI_MOD.C3H5NS) && acids[1].AminoAcid.Code == 'C') && !(acids[2].HasModification(Modification.PSI_MOD.C3H5NS) && acids[2].AminoAcid.Code == 'C'))
                        result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.a, 0, i, 1, 0), nch, c13));
                }
                else
                    result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.a, 0, i, 1, 0), nch, c13));

                // b-Ion [0,i]
                if (i == 1)
                {
                    // The b ion [0,1] is added for R, H or K at index 1, or for M, S or A carrying
                    // C3H5NS. From i = 2 on, b ions are always added.
                    if (acids[1].AminoAcid.Code == 'R' || acids[1].AminoAcid.Code == 'H' || acids[1].AminoAcid.Code == 'K')
                        result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.b, 0, i, 1, 0), nch, c13));

                    if (acids[1].HasModification(Modification.PSI_MOD.C3H5NS) && (acids[1].AminoAcid.Code == 'M' || acids[1].AminoAcid.Code == 'S' || acids[1].AminoAcid.Code == 'A'))
                        result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.b, 0, i, 1, 0), nch, c13));
                }
                else
                    result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.b, 0, i, 1, 0), nch, c13));

                //internal fragments and internal immonium ions [j,i]
                if (i > 2)
                {
                    // Each span [j,i] with 2 ≤ j < i gives both an internal fragment and an
                    // internal immonium ion. For example, i = 4 gives [2,4] and [3,4].
                    for (byte j = 2; j < i; j++)
                    {
                        //internal fragment
                        result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.intern, j, i, 1, 0), nch, c13));

                        //internal immonium ion
                        result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.immonium, j, i, 1, 0), nch, c13));
                    }
                }
            }

            //y-Ion
            for (byte i = 2; i < (acids.Length - 1); i++)
            {
                // ysub is a copy of acids[i..end] used only for the phospho check below. The y ion
                // spans [i, Length-1]; for example, Length 8 gives i = 2..6.
                PeptideAcid[] ysub = new PeptideAcid[acids.Length - i];
                Array.Copy(acids, i, ysub, 0, acids.Length - i);

                result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.y, i, (byte)(acids.Length - 1), 1, 0), nch, c13));

                //x-Ion
                bool hasPhospho = false;
                foreach (PeptideAcid pa in ysub)
                {
                    if (pa.HasModification(Modification.PSI_MOD.Phospho))
                    {
                        hasPhospho = true;
                        break;
                    }
                }
                // An x ion over the same range is added only when some entry in that range is
                // phosphorylated.
                if (hasPhospho) result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.x, i, (byte)(acids.Length - 1), 1, 0), nch, c13));
            }

            // c-Ion
            if (acids[2].AminoAcid.Code.Equals('Q') || acids[2].AminoAcid.Code.Equals('N'))
                result.UnionWith(GetFannedIons(new PeakAnnotation(Ion.c, 0, 1, 1, 0), nch, c13));

            // Shrinks the set's capacity to its count before it is returned.
            result.TrimExcess();

            return result;
        }

        #region Neutral Losses

        /// <summary>
        /// Returns one copy of the annotation for each pair of charge and C13 count, with the
        /// charge in the outer loop. For example, charges {1,2} and c13s {0} give the copies (1,0)
        /// and (2,0).
        /// </summary>
        public static PeakAnnotation[] GetFannedIons(PeakAnnotation annotation, byte[] charges, byte[] c13s)
        {
            // The array holds exactly charges.Length × c13s.Length entries. If either input is
            // empty, the result is an empty array.
            PeakAnnotation[] annotations = new PeakAnnotation[charges.Length * c13s.Length];

            byte num = 0;
            foreach (byte nch in charges)
            {
                foreach (byte nc13 in c13s)
                {
                    // Each slot gets its own copy before Charge and C13 are set, so the copies do
                    // not share those values with the original or with each other.
                    annotations[num] = new PeakAnnotation(annotation);

                    annotations[num].Charge = nch;
                    annotations[num].C13 = nc13;

                    num++;
                }
            }

            return annotations;
        }

        #endregion
    }
}
