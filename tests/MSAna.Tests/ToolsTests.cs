/*
 * Unit tests for the helpers beneath the engine. They cover fragment annotation, peak picking and
 * culling, preprocessing, peak matching, scoring statistics, the settings hash and mass
 * arithmetic. LibrarySpectrum parses a single entry from a freshly written MSP library, so each
 * test starts from raw library peaks. The remaining tests build small inputs inline, with values
 * chosen so the expected results can be worked out by hand.
 */
using MSAna.Core;
using MSAna.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MSAna.Tests
{
    public class ToolsTests
    {
        static readonly Tolerance Ppm20 = new Tolerance(20, "PPM");

        public ToolsTests() { TestData.Init(); }

        static AnnotatedSpectrum LibrarySpectrum(int index)
        {
            // Finds the entry by its Name line, with the sequence at the given library index and
            // charge 2, and keeps lines up to the first blank one.
            var lines = File.ReadAllLines(TestData.WriteMsp(TestData.TempDir()))
                .SkipWhile(l => l != "Name: " + TestData.Library[index][0] + "/2").TakeWhile(l => l.Length > 0);
            return ParserMSP.parseLibrarySpectrum(lines);
        }

        [Fact]
        public void AnnotatorLabelsBAndYIonsAndBreaksThemDown()
        {
            AnnotatedSpectrum spectrum = LibrarySpectrum(6);
            var annotations = Annotator.GetAnnotatedSpectrumPeaks(spectrum, Ppm20, MStype.HCD, 2);
            // Every peak but b1: a b1 ion is a candidate only for R, H or K.
            Assert.Equal(spectrum.Peaks.Count - 1, annotations.Count);
            var breakdown = Annotator.GetAnnotationBreakdown(spectrum, annotations, false);
            Assert.Equal(annotations.Count, breakdown["Annotated"].Item1);
            // FGMTDVSK has eight residues, so y1 to y7 make 7 y ions and b2 to b7 make 6 b ions,
            // since b1 is left out.
            Assert.Equal(7, breakdown["y"].Item1);
            Assert.Equal(6, breakdown["b"].Item1);
            // Null annotations count as zero annotated peaks.
            Assert.Equal(0, Annotator.GetAnnotationBreakdown(spectrum, null, false)["Annotated"].Item1);
            Assert.Equal("[im3]1+", new PeakAnnotation(Ion.immonium, 3, 3, 1, 0).ToString());
            // Equal start and end print one position, while different ends print as start:end.
            Assert.Equal("[im3:4]1+", new PeakAnnotation(Ion.immonium, 3, 4, 1, 0).ToString());
        }

        [Fact]
        public void AnnotatorAppliesModificationRules()
        {
            var spectrum = new AnnotatedSpectrum { Charge = 1 };
            spectrum.SetSequence("CAPEPTIDEK");
            Func<Ion, int, bool> has = (ion, end) => Annotator.GetPossibleAnnotations(spectrum, MStype.HCD).Any(a => a.Type == ion && a.FragmentStart == 0 && a.FragmentEnd == end);
            // C is not R, H or K, so there is no b1, while a2 exists.
            Assert.True(has(Ion.a, 2));
            Assert.False(has(Ion.b, 1));
            // The lysine gives its side-chain ion.
            Assert.Contains(Annotator.GetPossibleAnnotations(spectrum, MStype.HCD), a => a.Type == Ion.other && a.FragmentStart == 10);
            // Site rules: Carbamyl fits any residue, but not a terminus.
            Assert.True(Modification.ModTable["Carbamyl"].CheckSite(AminoAcid.AvailableAA['K']));
            Assert.False(Modification.ModTable["Carbamyl"].CheckSite(AminoAcid.AvailableAA['<']));
            spectrum.Peptide[1].Modifications.Add(Modification.ModTable["Carbamidomethyl"]);
            // Index 0 is the terminus, so this is the C. With it modified, a2 disappears and a1
            // appears.
            Assert.False(has(Ion.a, 2));
            Assert.True(has(Ion.a, 1));
            var phospho = new Modification(21, "Phospho", 79.966331, Modification.ModPosition.Anywhere, new HashSet<Modification.ModSite> { Modification.ModSite.T });
            // Peptide[6] is the T of CAPEPTIDEK, which matches phospho's single site, and x ions
            // then appear.
            spectrum.Peptide[6].Modifications.Add(phospho);
            Assert.Contains(Annotator.GetPossibleAnnotations(spectrum, MStype.HCD), a => a.Type == Ion.x);
        }

        [Fact]
        public void ProcessingPicksCullsNormalisesAndBins()
        {
            AnnotatedSpectrum spectrum = LibrarySpectrum(0);
            int before = spectrum.Masses.Count;
            var picked = SpectrumProcessingTools.GetPickedMasses(spectrum.Masses, spectrum.Peaks, out var reachable, 2, 1, 100);
            Assert.Equal(2, picked.Count);
            Assert.True(picked[0].Count < picked[1].Count && picked[1].Count <= before);
            Assert.True(reachable[0] < reachable[1]);
            // Picked lists grow with each step, and asking only for the second step gives exactly
            // the second list from the first call.
            Assert.Equal(picked[1], SpectrumProcessingTools.GetPickedMasses(spectrum.Masses, spectrum.Peaks, out _, 2, 2, 100).Single());

            double precursor = spectrum.PrecursorMZ;
            // At charge 2 a water loss lies 18.010565 / 2 below the precursor.
            var withPrecursor = new SortedSet<double>(spectrum.Masses) { precursor, precursor - 18.010565 / 2 };
            // The low-mass ions go too: b1 of S lies on the marker ion of D at 88.04.
            Assert.Equal(spectrum.Masses.Where(m => m > 100), SpectrumProcessingTools.GetCulledMasses(withPrecursor, precursor, 2, Ppm20));

            var processed = SpectrumProcessingTools.preprocessSpectrum(spectrum, Ppm20, 15, 5, 100, true);
            // Intensities are scaled so the largest is 1000. The binned View tops out at 65535,
            // the ushort maximum, and has BINCOUNT bins.
            Assert.Equal(1000, processed.Peaks.Values.Max(), 6);
            Assert.Equal(65535, processed.View.Max());
            Assert.Equal(Spectrum.BINCOUNT, processed.View.Length);
        }

        [Fact]
        public void PeakMatchingTakesNearestPeakOnEitherSide()
        {
            var library = new SortedSet<double> { 300.0, 400.0, 500.0 };
            var query = new SortedSet<double> { 299.998, 400.002, 499.997, 650.0 };
            var libPeaks = library.ToDictionary(ChemicalUtils.CalculateIndex, m => 10.0);
            var queryPeaks = query.ToDictionary(ChemicalUtils.CalculateIndex, m => 5.0);
            // 299.998 is 6.7 ppm from 300, 400.002 is 5 ppm and 499.997 is 6 ppm, all inside 20
            // ppm. 650.0 has no partner, so its library entry is 0.
            var libVector = SpectrumProcessingTools.PerformPeakMatching(query, library, queryPeaks, libPeaks, out var queryVector, out var queryMasses, out _, Ppm20, false);
            Assert.Equal(new double[] { 5, 5, 5, 5 }, queryVector);
            Assert.Equal(new double[] { 10, 10, 10, 0 }, libVector);
            Assert.Equal(new[] { 299.998, 400.002, 499.997 }, queryMasses.Take(3));
            // 499.997 is 0.003 Da from 500, inside 0.01 Da; with zero tolerance nothing matches.
            Assert.Equal(new[] { 499.997 }, SpectrumProcessingTools.MatchPeak(query, 500.0, new Tolerance(0.01, "DA")));
            Assert.Empty(SpectrumProcessingTools.MatchPeak(query, 500.0, new Tolerance(0, "DA")));
        }

        [Fact]
        public void StatisticsGiveExpectedProbabilities()
        {
            // Proportional vectors give exactly 1.
            Assert.Equal(1.0, StatisticalUtils.CalculateDotProduct(new double[] { 1, 2, 0 }, new double[] { 2, 4, 0 }, false), 9);
            // With the flag set, [1, 0] and [2, 7] still give 1, so the 7 opposite a zero does not
            // lower the result.
            Assert.Equal(1.0, StatisticalUtils.CalculateDotProduct(new double[] { 1, 0 }, new double[] { 2, 7 }, true), 9);
            Assert.Equal(0.5, StatisticalUtils.NormalCDF(0), 6);
            // Two of three drawn from ten with three possible hits: (3*7 + 1) / 120.
            Assert.Equal(22.0 / 120, StatisticalUtils.CalculateHypergeometricPValue(10, 3, 3, 2), 9);
            double concordant = StatisticalUtils.CalculateKendallTauPValue(new[] { 1, 2, 3, 4, 5 }, new[] { 1, 2, 3, 4, 5 }, true);
            double reversed = StatisticalUtils.CalculateKendallTauPValue(new[] { 1, 2, 3, 4, 5 }, new[] { 5, 4, 3, 2, 1 }, true);
            Assert.True(concordant < reversed);
            Assert.Equal(1.0, StatisticalUtils.CalculateKendallTauB(new[] { 1, 2, 3 }, new[] { 1, 2, 3 }), 9);
            var masses = new SortedSet<double> { 300, 400, 500 };
            // Zero matches give a p-value of 1, while three of three give one below 1e-6.
            Assert.Equal(1, StatisticalUtils.CalculateAnaAmandaPValue(masses, masses, 0, Ppm20));
            Assert.True(StatisticalUtils.CalculateAnaAmandaPValue(masses, masses, 3, Ppm20) < 1e-6);
            // Windows covering 99 % of the range make one hit in 200 all but certain, although
            // the chance of exactly one is below the smallest double.
            var trials = new SortedSet<double>(Enumerable.Range(0, 200).Select(i => 100 + 5.0 * i));
            var dense = new SortedSet<double>(Enumerable.Range(0, 1000).Select(i => 99.5 + 1.0 / 0.99 * i));
            Assert.True(StatisticalUtils.CalculateAnaAmandaPValue(trials, dense, 1, new Tolerance(0.5, "DA")) > 0.5);
        }

        [Fact]
        public void SettingsFingerprintFollowsTheSettings()
        {
            var a = new SearchParameters();
            var b = new SearchParameters();
            // The hash has a fixed length of 32, is equal for equal settings and changes when a
            // tolerance changes.
            Assert.Equal(32, a.GetCryptoHash().Length);
            Assert.Equal(a.GetCryptoHash(), b.GetCryptoHash());
            b.PrecursorMassTolerance = new Tolerance(10, "Da");
            Assert.NotEqual(a.GetCryptoHash(), b.GetCryptoHash());
            Assert.Equal(new[] { Ion.y, Ion.b, Ion.intern }, a.ScoringIons);
            Assert.Equal(Enum.GetValues(typeof(Ion)).Length, a.AnnotationIons.Length);
        }

        [Fact]
        public void ChemistryHelpersComputeMassesAndBounds()
        {
            var peptide = new AnnotatedSpectrum();
            peptide.SetSequence("GK");
            var residues = peptide.Peptide.Skip(1).Take(2).ToArray();
            // y of GK is G plus K residue plus water plus a proton. b1 is the G residue plus a
            // proton.
            Assert.Equal(57.021464 + 128.094963 + 18.010565 + 1.007276, Ion.y.GetMass(residues), 3);
            Assert.Equal(57.021464 + 1.007276, Ion.b.GetMass(residues.Take(1).ToArray()), 3);
            Assert.Equal(0.0, Ion.other.GetMass(residues));
            // Unknown names are dropped, the rest keep their order, and "internal fragments" maps
            // to intern.
            Assert.Equal(new[] { Ion.y, Ion.intern, Ion.b }, IonMethods.GetIonsFromList(new[] { "y", "internal fragments", "b", "nonsense" }, MStype.CID));
            Assert.Equal(new[] { Ion.y }, IonMethods.GetIonsFromList(new[] { "standard ions" }, MStype.CID));

            // 10 ppm of 1000 is 0.01, so the lower bound is 999.99. An unknown unit such as mmu
            // gives 0.
            Assert.Equal(999.99, 1000.0.CalculateLowerBound(new Tolerance(10, "ppm")), 2);
            Assert.Equal(1000.5, 1000.0.CalculateUpperBound(new Tolerance(0.5, "Da")), 9);
            Assert.Equal(0, 1000.0.CalculateUpperBound(new Tolerance(0.5, "mmu")));
            // (500.5 - 1.007276) * 2 = 998.985.
            Assert.Equal(998.985, ChemicalUtils.CalculateUnchargedMass(500.5, 2, true), 3);
            // The index is the mass times 10^4 with the rest cut off: 500.12349 gives 5001234.
            Assert.Equal(5001234, ChemicalUtils.CalculateIndex(500.12349));
            // A pipe-separated header yields its middle field, and a plain name is returned
            // unchanged.
            Assert.Equal("P12345", ChemicalUtils.ExtractAccession("sp|P12345|NAME_HUMAN"));
            Assert.Equal("DECOY_LIBP1", ChemicalUtils.ExtractAccession("DECOY_LIBP1"));

            var list = new SortedList<double, int> { { 1.0, 0 }, { 2.0, 0 }, { 4.0, 0 } };
            Assert.Equal(1, list.BinarySearch(2.0));
            // A missing key gives the complement of its insertion point: 3.0 would go at index 2,
            // hence ~2.
            Assert.Equal(~2, list.BinarySearch(3.0));
            var descending = new SortedList<double, int>(Comparer<double>.Create((x, y) => y.CompareTo(x))) { { 1.0, 0 }, { 2.0, 0 }, { 4.0, 0 } };
            // The search follows the list's own comparer, so in descending order 4.0 is at index
            // 0.
            Assert.Equal(0, descending.BinarySearch(4.0));
        }
    }
}
