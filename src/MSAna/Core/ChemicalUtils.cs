/*
 * Computes theoretical masses and ranking scores for peak annotations. IonMethods sums the residue
 * and modification masses of a slice of the peptide, adjusts the sum for the ion type, then
 * applies neutral losses, the C13 shift and the charge. It also scores annotations so that
 * competing explanations of one peak can be ranked. PeakAnnotation holds one explanation, is
 * serialized with MessagePack, and passes its mass and priority requests to IonMethods with the
 * sequence the caller supplies.
 */
using MSAna.Utils;
using System;
using System.Linq;

namespace MSAna.Core
{

    /// <summary>
    /// The byte values follow declaration order from a = 0, and PeakAnnotation serializes Type, so
    /// reordering members changes the meaning of stored annotations.
    /// </summary>
    public enum Ion : byte
    {
        a = 0, b, c, x, y, z, internal_a, internal_b, precursor, immonium, sidechain
    }

    public enum MStype : byte
    {
        HCD = 0, CID
    }

    public static class IonMethods
    {

        private static readonly double H = ChemicalElement.AvailableE["H"].MonoMass;
        private static readonly double C = ChemicalElement.AvailableE["C"].MonoMass;
        private static readonly double N = ChemicalElement.AvailableE["N"].MonoMass;
        private static readonly double O = ChemicalElement.AvailableE["O"].MonoMass;
        private static readonly double p = ChemicalElement.AvailableE["p"].MonoMass;
        private static readonly double i = ChemicalElement.AvailableE["i"].MonoMass;

        /// <summary>
        /// These loss masses are stored as negative values, so adding one subtracts it.
        /// CalculateAnnotationPriority compares NeutralLosses values with them exactly.
        /// </summary>
        private static readonly double H2O = -1 * (2 * H + O);
        private static readonly double NH3 = -1 * (N + 3 * H);
        private static readonly double CO = -1 * (C + O);

        #region Ion Methods

        /// <summary>
        /// Returns an uncharged mass: each entry's residue mass plus its modification deltas, then
        /// an adjustment chosen by ion type. The caller passes only the fragment's residues, and
        /// CalculateTheoreticalMass does that slicing.
        /// </summary>
        public static double GetMass(this Ion ion, PeptideAcid[] sequence)
        {
            double residueMass = 0;
            foreach (var pa in sequence)
            {
                residueMass += AminoAcid.GetFromCode(pa.AminoCode).MonoMass;
                foreach (var mod in pa.Modifications)
                {
                    residueMass += mod.DeltaMonoMass;
                }
            }
            // For a residue sum of 500.0, b is 500.0, a is 500.0 - C - O, and y and precursor are
            // 500.0 + 2H + O. Sidechain and any value outside the enum give 0.
            switch (ion)
            {
                case Ion.a: return residueMass - C - O;
                case Ion.b: return residueMass;
                case Ion.c: return residueMass + N + 3 * H;
                case Ion.x: return residueMass + C + 2 * O;
                case Ion.y: return residueMass + 2 * H + O;
                case Ion.z: return residueMass - N - H + O;

                case Ion.precursor: return residueMass + 2 * H + O;

                case Ion.internal_a: return residueMass - C - O;
                case Ion.internal_b: return residueMass;

                case Ion.immonium: return residueMass - C - O;
                case Ion.sidechain: return 0;

                default: return 0;
            }
        }

        public static double CalculateTheoreticalMass(PeakAnnotation anno, PeptideAcid[] sequence)
        {
            // Skip and Take select FragmentStart through FragmentEnd inclusive, so start 2 and end
            // 4 give three entries.
            double theoMass = GetMass(anno.Type, sequence.Skip(anno.FragmentStart).Take(anno.FragmentEnd - anno.FragmentStart + 1).ToArray());
            foreach (var loss in anno.NeutralLosses)
            {
                theoMass += loss.Value;
            }
            theoMass += anno.C13 * i;
            // Charge 1 adds one p. Higher charges add Charge times p and then divide by Charge, so
            // a mass of 1000 at charge 2 gives (1000 + 2p) / 2.
            if (anno.Charge == 1)
            {
                theoMass += p;
            }
            else
            {
                theoMass = (theoMass + anno.Charge * p) / anno.Charge;
            }
            return theoMass;
        }

        /// <summary>
        /// A higher score marks a more likely explanation. The base score comes from the ion type:
        /// b and y get 100, precursor 99, a and c 98, immonium 97, internal ions 80 or 70, and x, z
        /// and sidechain get 0.
        /// </summary>
        public static int CalculateAnnotationPriority(PeakAnnotation anno, PeptideAcid[] sequence)
        {
            int score = 0;
            switch (anno.Type)
            {
                case Ion.b:
                    score += 100;
                    break;

                case Ion.y:
                    score += 100;
                    break;

                case Ion.precursor:
                    score += 99;
                    break;

                case Ion.a:
                    score += 98;
                    break;

                case Ion.c:
                    score += 98;
                    break;

                case Ion.immonium:
                    score += 97;
                    break;

                case Ion.internal_a:
                    //avoid ambiguity in common internal fragmenation sites
                    if (sequence[anno.FragmentStart].AminoCode == 'P')
                    {
                        score += 80;
                    }
                    else
                    {
                        score += 70;
                    }
                    break;

                case Ion.internal_b:
                    // As with internal_a, a fragment starting at 'P' scores 80 and any other start
                    // scores 70. FragmentStart must be a valid index into sequence.
                    if (sequence[anno.FragmentStart].AminoCode == 'P')
                    {
                        score += 80;
                    }
                    else
                    {
                        score += 70;
                    }
                    break;
            }

            // A loss equal to the water, ammonia or CO constant costs 5 points and any other loss
            // costs 30. A y ion with one water loss scores 95, and an internal_b ion starting at
            // proline with one other loss scores 50.
            foreach (var loss in anno.NeutralLosses)
            {
                //a super exotic type of fragment ion with a terrifyingly small probability to actually be detected as such
                if (loss.Value == H2O) score -= 5;
                else if (loss.Value == NH3) score -= 5;
                else if (loss.Value == CO) score -= 5;
                else score -= 30;
            }
            return score;
        }

        #endregion Ion Methods
    }

    /// <summary>
    /// The false argument keys members by their integer Key attributes, so keys 0 to 5 fix the
    /// serialized layout.
    /// </summary>
    [MessagePack.MessagePackObject(false)]
    public class PeakAnnotation
    {
        [MessagePack.Key(0)]
        public Ion Type { get; set; }

        /// <summary>
        /// FragmentStart and FragmentEnd are inclusive indexes into the sequence passed to the mass
        /// and priority methods.
        /// </summary>
        [MessagePack.Key(1)]
        public byte FragmentStart { get; set; }

        [MessagePack.Key(2)]
        public byte FragmentEnd { get; set; }

        [MessagePack.Key(3)]
        public byte Charge { get; set; }

        [MessagePack.Key(4)]
        public byte C13 { get; set; }

        /// <summary>
        /// Keyed by sequence position, with one loss per position. Each value is a mass added to
        /// the ion mass.
        /// </summary>
        [MessagePack.Key(5)]
        public System.Collections.Generic.Dictionary<byte, double> NeutralLosses { get; set; }

        public PeakAnnotation(Ion ion, byte start, byte end, byte charge, byte c13)
        {
            this.Type = ion;
            this.FragmentStart = start;
            this.FragmentEnd = end;
            this.Charge = charge;
            this.C13 = c13;
            this.NeutralLosses = new System.Collections.Generic.Dictionary<byte, double>(5);
        }

        /// <summary>
        /// Gives charge 1 and no C13 shift.
        /// </summary>
        public PeakAnnotation(Ion ion, byte start, byte end)
        {
            this.Type = ion;
            this.FragmentStart = start;
            this.FragmentEnd = end;
            this.Charge = 1;
            this.C13 = 0;
            this.NeutralLosses = new System.Collections.Generic.Dictionary<byte, double>(5);
        }

        /// <summary>
        /// Copies the losses into a new dictionary, so a loss added to the copy does not appear in
        /// p.
        /// </summary>
        public PeakAnnotation(PeakAnnotation p)
        {
            this.Type = p.Type;
            this.FragmentStart = p.FragmentStart;
            this.FragmentEnd = p.FragmentEnd;
            this.Charge = p.Charge;
            this.C13 = p.C13;
            this.NeutralLosses = new System.Collections.Generic.Dictionary<byte, double>(p.NeutralLosses);
        }

        /// <summary>
        /// Adds to annotations a copy that carries loss.Item2 at position pos; loss.Item1 is not
        /// kept. If a loss already sits at pos, nothing is added, and this annotation itself never
        /// changes.
        /// </summary>
        public void TryAddWithNeutralLoss(
            System.Collections.Generic.ICollection<PeakAnnotation> annotations, Tuple<string, double> loss, byte pos)
        {
            if (this.NeutralLosses.ContainsKey(pos)) return;
            var aNewIonAllTogether = new PeakAnnotation(this);
            aNewIonAllTogether.NeutralLosses[pos] = loss.Item2;
            annotations.Add(aNewIonAllTogether);
        }

        /// <summary>
        /// Builds a label such as "[y3-18]+2|1C13": ion letter and length, rounded losses, charge,
        /// and the C13 count when it is above 0.
        /// </summary>
        public override string ToString()
        {
            var s = new System.Text.StringBuilder();
            // len is FragmentEnd minus FragmentStart, so start 0 and end 3 give "b3".
            var len = FragmentEnd - FragmentStart;

            s.Append("[");
            switch (Type)
            {
                case Ion.a:
                    s.Append("a" + len.ToString());
                    break;

                case Ion.b:
                    s.Append("b" + len.ToString());
                    break;

                case Ion.c:
                    s.Append("c" + len.ToString());
                    break;

                case Ion.x:
                    s.Append("x" + len.ToString());
                    break;

                case Ion.y:
                    s.Append("y" + len.ToString());
                    break;

                case Ion.z:
                    s.Append("z" + len.ToString());
                    break;

                case Ion.internal_a:
                    s.Append("i_a" + FragmentStart.ToString() + ":" + FragmentEnd.ToString());
                    break;

                case Ion.internal_b:
                    s.Append("i_b" + FragmentStart.ToString() + ":" + FragmentEnd.ToString());
                    break;

                case Ion.precursor:
                    // The precursor shows as "MH" at charge 1 and as "M2H" at charge 2.
                    var ch = Charge > 1 ? Charge.ToString() : "";
                    s.Append("M" + ch + "H");
                    break;

                case Ion.immonium:
                    s.Append("i" + FragmentStart.ToString());
                    break;

                case Ion.sidechain:
                    s.Append("s" + FragmentStart.ToString());
                    break;

                default:
                    s.Append("?");
                    break;
            }
            // Each loss is rounded to a whole number, and negative losses keep their minus sign,
            // so -18.0106 becomes "-18".
            foreach (var loss in NeutralLosses)
            {
                s.Append(Math.Round(loss.Value));
            }
            s.Append("]+" + Charge.ToString());
            var c13 = C13 > 0 ? "|" + C13.ToString() + "C13" : "";
            s.Append(c13);
            return s.ToString().Trim();
        }

        public double GetTheoreticalMass(PeptideAcid[] sequence)
        {
            return IonMethods.CalculateTheoreticalMass(this, sequence);
        }

        public int GetAnnotationPriority(PeptideAcid[] sequence)
        {
            return IonMethods.CalculateAnnotationPriority(this, sequence);
        }
    }
}
