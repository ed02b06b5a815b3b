/*
 * Describes one explanation of a spectrum peak: the ion type, the residue range it covers, its
 * charge, its count of C13 isotopes and a set of named neutral losses. Instances act as value
 * objects: Equals and GetHashCode compare every field, and the loss set is compared as a set, so
 * annotations can be deduplicated in hashed collections. They also produce a bracketed text label,
 * a theoretical m/z computed through IonMethods.GetMass, and a priority score for ranking
 * competing annotations of the same peak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using MSAna.Utils;

namespace MSAna.Core
{
    public class PeakAnnotation
    {
        public Ion Type { get; set; }
        /// <summary>
        /// FragmentStart and FragmentEnd are zero-based, inclusive indices into the peptide
        /// sequence, as GetTheoreticalMass uses them. Being bytes, they limit positions to 255.
        /// </summary>
        public byte FragmentStart { get; set; }
        public byte FragmentEnd { get; set; }
        public byte Charge { get; set; }
        public byte C13 { get; set; }
        /// <summary>
        /// Each loss is a label paired with a mass. The label is appended to ToString output, and
        /// the mass is added unchanged in GetTheoreticalMass.
        /// </summary>
        public HashSet<Tuple<string, double>> NeutralLosses { get; set; }

        public PeakAnnotation(Ion ion, byte start, byte end, byte charge, byte c13, IEnumerable<Tuple<string, double>> neutrallosses)
        {
            Type = ion;
            FragmentStart = start;
            FragmentEnd = end;
            Charge = charge;
            C13 = c13;
            if (neutrallosses == null)
                NeutralLosses = new HashSet<Tuple<string, double>>();
            else
                NeutralLosses = new HashSet<Tuple<string, double>>(neutrallosses);
        }

        public PeakAnnotation(Ion ion, byte start, byte end, byte charge, byte c13)
            : this(ion, start, end, charge, c13, null)
        {
        }

        /// <summary>
        /// Copies p and merges in the extra losses. A copy gets its own HashSet, so adding losses
        /// to it never changes p. newlosses must not be null.
        /// </summary>
        public PeakAnnotation(PeakAnnotation p, IEnumerable<Tuple<string, double>> newlosses)
        {
            Type = p.Type;
            FragmentStart = p.FragmentStart;
            FragmentEnd = p.FragmentEnd;
            Charge = p.Charge;
            C13 = p.C13;
            NeutralLosses = new HashSet<Tuple<string, double>>(p.NeutralLosses);
            foreach (var nl in newlosses)
            {
                NeutralLosses.Add(nl);
            }
        }

        public PeakAnnotation(PeakAnnotation p)
        {
            Type = p.Type;
            FragmentStart = p.FragmentStart;
            FragmentEnd = p.FragmentEnd;
            Charge = p.Charge;
            C13 = p.C13;
            NeutralLosses =new HashSet<Tuple<string, double>>(p.NeutralLosses);
        }

        /// <summary>
        /// The hash is a plain sum, so the order in which losses are enumerated does not matter.
        /// This keeps it consistent with the SetEquals comparison in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            hash += Type.GetHashCode();
            hash += FragmentEnd.GetHashCode();
            hash += FragmentStart.GetHashCode();
            hash += Charge.GetHashCode();
            hash += C13.GetHashCode();
            foreach (var l in NeutralLosses)
            {
                hash += l.GetHashCode();
            }
            return hash;
        }

        public override bool Equals(object obj)
        {
            // The type test also rejects null before the cast below.
            if (!(obj is PeakAnnotation))
                return false;
            if (obj == this)
                return true;
            var p=obj as PeakAnnotation;
            if (!Type.Equals(p.Type))
                return false;
            if (!FragmentEnd.Equals(p.FragmentEnd))
                return false;
            if (!FragmentStart.Equals(p.FragmentStart))
                return false;
            if (!Charge.Equals(p.Charge))
                return false;
            if (!C13.Equals(p.C13))
                return false;
            if (!NeutralLosses.SetEquals(p.NeutralLosses))
                return false;
            return true;
        }

        public override string ToString()
        {
            var sb=new StringBuilder();


            // Non-internal ions are labelled by End minus Start. For example, a b ion with start
            // 0, end 3, charge 2, one C13 and loss "-H2O" prints "[b3-H2O]2+ 1C13".
            var dist = FragmentEnd - FragmentStart;
            sb.Append("[");
            switch (Type)
            {
                case Ion.a: sb.Append("a" + dist); break;
                case Ion.b: sb.Append("b" + dist); break;
                case Ion.c: sb.Append("c" + dist); break;
                case Ion.x: sb.Append("x" + dist); break;
                case Ion.y: sb.Append("y" + dist); break;
                case Ion.z: sb.Append("z" + dist); break;
                case Ion.immonium:
                    if (dist == 0)
                        sb.Append("im" + FragmentStart);
                    else
                        sb.Append("im" + FragmentStart + ":" + FragmentEnd);
                    break;
                case Ion.intern:
                    sb.Append("i" + FragmentStart + ":" + FragmentEnd);
                    break;
                case Ion.precursor:
                    var k = Charge > 1 ? Charge.ToString() : "";
                    sb.Append("M+" + k + "H+");
                    break;
                case Ion.other: sb.Append("off" + FragmentStart); break;
                default: sb.Append("?"); break;
            }
            foreach (var nl in NeutralLosses)
            {
                sb.Append(nl.Item1);
            }
            sb.Append("]" + Charge + "+ ");
            var comment = C13 > 0 ? C13 + "C13" : "";
            sb.Append(comment);

            // Trim removes the trailing space left when C13 is 0.
            return sb.ToString().Trim();
        }

        public double GetTheoreticalMass(PeptideAcid[] sequence)
        {
            // Skip and Take select residues Start through End inclusive. For example, start 2 and
            // end 4 take residues 2, 3 and 4.
            var pepweight = Type.GetMass(sequence.Skip(FragmentStart).Take(FragmentEnd - FragmentStart + 1).ToArray());
            foreach (var nl in NeutralLosses)
            {
                pepweight += nl.Item2;
            }
            pepweight += C13 * ChemicalElement.AvailableE["i"].MonoMass;
            // For higher charges, the extra "p" masses are added before dividing by the charge.
            // For charge 2, this gives (M + p) / 2. Charges 0 and 1 return the singly charged
            // value.
            if (Charge > 1)
            {
                pepweight = (pepweight + (Charge - 1) * ChemicalElement.AvailableE["p"].MonoMass) / Charge;
            }
            return pepweight;
        }

        /// <summary>
        /// Higher scores mean a preferred annotation. For example, a y ion with -H2O scores 95, and
        /// an internal fragment starting at P with one unlisted loss scores 80 − 30 = 50. Types not
        /// listed here start from 0.
        /// </summary>
        public int GetAnnotationPriority(PeptideAcid[] sequence)
        {
            var prio = 0;

            switch (Type)
            {
                case Ion.b: prio += 100; break;
                case Ion.y: prio += 100; break;
                case Ion.precursor: prio += 99; break;
                case Ion.a: prio += 98; break;
                case Ion.c: prio += 98; break;
                case Ion.immonium: prio += 97; break;
                case Ion.intern:
                    // sequence must cover FragmentStart, or the indexer throws.
                    if (sequence[FragmentStart].AminoAcid.Code == 'P')
                        prio += 80;
                    else
                        prio += 70;
                    break;
                default:
                    break;
            }

            // The three common losses cost 5 each, and any other label costs 30.
            foreach (var l in NeutralLosses)
            {
                //neutral loss penalties
                if (l.Item1.Equals("-H2O"))
                    prio -= 5;
                else if (l.Item1.Equals("-NH3"))
                    prio -= 5;
                else if (l.Item1.Equals("-CO"))
                    prio -= 5;
                else
                    prio -= 30;
            }


            return prio;
        }
    }
}
