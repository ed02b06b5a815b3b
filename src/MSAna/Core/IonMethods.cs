/*
 * Computes theoretical fragment masses for each ion type and turns user-facing ion selections into
 * lists of Ion values. GetMass sums the residue and modification masses of a residue slice and
 * then applies a fixed elemental correction for the requested ion type. It reads element masses
 * from ChemicalElement.AvailableE, so that table must contain the keys it looks up.
 * GetIonsFromList expands keyword strings and parses the rest as enum names.
 */
using MSAna.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSAna.Core
{
    public static class IonMethods
    {
        /// <summary>
        /// Builds the neutral slice mass from each residue's monoisotopic mass plus every
        /// modification delta, then adjusts it by ion type. For example, a b ion is the slice sum
        /// plus the "p" mass, while y and precursor both add two H, one O and "p". Ion.other and
        /// any unlisted value return 0.0, so callers see no mass rather than an error.
        /// </summary>
        public static double GetMass(this Ion ion, PeptideAcid[] sequence)
        {
            var pepweight = 0.0;
            foreach (var p in sequence)
            {
                pepweight += p.AminoAcid.MonoMass;
                foreach (var mod in p.Modifications)
                {
                    pepweight += mod.DeltaMonoMass;
                }
            }
            var H = ChemicalElement.AvailableE["H"].MonoMass;
            var C = ChemicalElement.AvailableE["C"].MonoMass;
            var N = ChemicalElement.AvailableE["N"].MonoMass;
            var O = ChemicalElement.AvailableE["O"].MonoMass;
            var p1 = ChemicalElement.AvailableE["p"].MonoMass;

            switch (ion)
            {
                case Ion.a: return pepweight - C - O + p1;
                case Ion.b: return pepweight + p1;
                case Ion.c: return pepweight + 3 * H + N + p1;
                case Ion.x: return pepweight + C + 2 * O + p1;
                case Ion.y: return pepweight + 2 * H + O + p1;
                case Ion.z: return pepweight + O - N;
                case Ion.immonium: return pepweight - C - O + H;
                case Ion.intern: return pepweight + p1;
                case Ion.precursor: return pepweight + 2 * H + O + p1;
                case Ion.other:
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Each string adds its Ion values in input order, and duplicates are kept. "all ions" adds
        /// every enum value, including other. "standard ions" adds nothing for fragmentation types
        /// other than HCD and CID. Parsing is case-sensitive, and strings that are not recognized
        /// are skipped without error.
        /// </summary>
        public static List<Ion> GetIonsFromList(IEnumerable<string> ionstrings, MStype fragmentation)
        {
            var result = new List<Ion>(ionstrings.Count());
            foreach (var ionstring in ionstrings)
            {
                if (string.Equals(ionstring, "all ions"))
                {
                    foreach (Ion anno in Enum.GetValues(typeof(Ion)))
                    {
                        result.Add(anno);
                    }
                }
                else if (string.Equals(ionstring, "standard ions"))
                {
                    switch (fragmentation)
                    {
                        case MStype.HCD:
                            result.Add(Ion.y);
                            result.Add(Ion.b);
                            result.Add(Ion.intern);
                            break;

                        case MStype.CID:
                            result.Add(Ion.y);
                            break;
                    }
                }
                else if (string.Equals(ionstring, "internal fragments"))
                {
                    result.Add(Ion.intern);
                }
                else
                {
                    if (Enum.TryParse<Ion>(ionstring, false, out Ion tmp))
                    {
                        result.Add(tmp);
                    }
                }
            }

            return result;
        }
    }

}
