/*
 * Collects static helpers for mass arithmetic: converting masses to integer indices and back at a
 * resolution of 0.0001, tolerance windows in Da or ppm, neutral mass from m/z and charge, ppm
 * error, accession extraction and peptide formatting. The index conversions define the keys of
 * Spectrum.Peaks, so changing IndexScaleFactor changes every stored index.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MSAna.Utils
{
    public static class ChemicalUtils{
        /// <summary>
        /// Maps each residue code to one or more small-ion masses; 'J' and 'c' have no entry in
        /// AminoAcid.AvailableAA.
        /// </summary>
        public static readonly Dictionary<char, double[]> LowMassIons = new Dictionary<char, double[]>() { //Key is one letter code for residue
            {'A', new Double[]{44.05}},
            {'R', new Double[]{129.114}},
            {'N', new Double[] {87.0558, 70.0293}},
            {'D', new Double[] {88.0399, 70.0293}},
            {'C', new Double[] {76.0221}},
            {'E', new Double[] {102.0555, 84.0449 }},
            {'Q', new Double[] {101.0715, 56.05, 84.0449, 129.1028}},
            {'G', new Double[] {30.0344}},
            {'H', new Double[] {110.0718}},
            {'K', new Double[] {101.1079, 56.05, 84.0813}},
            {'M', new Double[] {104.0534}},
            {'F', new Double[] {120.0813, 91.0548}},
            {'P', new Double[] {70.0657}},
            {'S', new Double[] {60.0449}},
            {'T', new Double[] {74.0606}},
            {'W', new Double[] {159.0922, 77.0391, 117.0578, 130.0657, 132.0813}},
            {'Y', new Double[] {136.0762, 91.0548, 107.0497}},
            {'V', new Double[] {72.0813, 41.0391, 55.0548, 69.0704}},
            {'J', new Double[] {86.097, 44.05, 72.0449}},
            {'c', new Double[] {134.0276}}  //Carbamidomethyl-Cystein is starting ion!
        };

        private const double IndexScaleFactor = 10000;// results in absolute tolerance of 0.0001, environment for faster library searches

        /// <summary>
        /// Truncates toward zero, so 500.12349 gives index 5001234. The product is first rounded to
        /// six decimals, so floating-point error does not drop 100.0011 to 1000010. Masses above
        /// about 214748 overflow int.
        /// </summary>
        public static int CalculateIndex(double mass)
        {
            return (int) Math.Round(mass * IndexScaleFactor, 6);
        }

        public static double CalculateMass(int index)
        {
            // Uses floating-point division, e.g. 5001234 gives 500.1234.
            return index / IndexScaleFactor;
        }

        /// <summary>
        /// An extension on double. With "Da" the window is symmetric: 500 with 0.5 gives 499.5.
        /// With ppm the mass is divided by 1 + ppm/1e6, so 500 at 10 ppm gives about 499.995. The
        /// unit is matched ignoring case, and any other unit returns 0.
        /// </summary>
        public static double CalculateLowerBound(this double mass, Tolerance tol)
        {
            double boundary = 0;
            switch (tol.Unit.ToUpper())
            {
                case "DA":
                    boundary = mass - tol.Value;
                    break;
                case "PPM":
                    boundary = mass / ((tol.Value / 1000000) + 1);
                    break;
            }
            return boundary;
        }

        /// <summary>
        /// Mirrors CalculateLowerBound: 500 at 10 ppm gives 500 / 0.99999, about 500.005. Unknown
        /// units also return 0.
        /// </summary>
        public static double CalculateUpperBound(this double mass, Tolerance tol)
        {
            double boundary = 0;
            switch (tol.Unit.ToUpper())
            {
                case "DA":
                    boundary = mass + tol.Value;
                    break;
                case "PPM":
                    boundary = mass / ((-tol.Value/1000000)+1);
                    break;
            }
            return boundary;
        }

        /// <summary>
        /// Treats mass as m/z: it multiplies by charge and removes one proton mass per charge, e.g.
        /// 500.5 at charge 2 gives 1001 - 2.014553 = 998.985447. mono picks the monoisotopic or
        /// average proton value, which are identical in the table. Charge 0 returns 0.
        /// </summary>
        public static double CalculateUnchargedMass(double mass, int charge, bool mono)
        {
            if (mono)
            {
                return (mass * charge) - (charge * ChemicalElement.AvailableE["p"].MonoMass); //Add proton masses
            }
            return (mass * charge) - (charge * ChemicalElement.AvailableE["p"].AvgMass); //Add proton masses
        }

        /// <summary>
        /// Measures the error relative to theoMass: 500.005 against 500 gives 10. A theoMass of 0
        /// yields infinity or NaN.
        /// </summary>
        public static double CalculateAbsMassDiffInPPM(double expMass, double theoMass)
        {
            return (Math.Abs(expMass-theoMass)/theoMass)*1000000;
        }

        /// <summary>
        /// Returns the first capture group, e.g. "sp|P12345|ALBU_HUMAN" gives "P12345", because '|'
        /// falls outside [0-Z] and ends the group. Returns "ACCESSION" when nothing matches.
        /// </summary>
        public static string ExtractAccession(string fulltext)
        {
            var pattern = @"[a-z]*[a-z]*\|*([A-z]*_*[0-Z]+)\|*(.*)";
            var m = Regex.Match(fulltext, pattern);
            if (m.Success)
            {
                return m.Groups[1].Value;
            }
            return "ACCESSION";
        }

        /// <summary>
        /// Drops the first and last elements, the terminus markers that SetSequence adds, so
        /// "&lt;PEPTIDE&gt;" gives "PEPTIDE". An empty array gives ""; any other input must hold at
        /// least the two markers.
        /// </summary>
        public static string FormatPeptideSequence(PeptideAcid[] peptide)
        {
            if (peptide.Length < 1)
            { return ""; }
            char[] charr = new char[peptide.Length - 2];
            for (int i = 1; i < peptide.Length - 1; i++)
            {
                charr[i - 1] = peptide[i].AminoAcid.Code;
            }
            return new string(charr);
        }
    }
}
