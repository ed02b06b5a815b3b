using MSAna.Utils;

namespace MSAna.Core
{
    /// <summary>
    /// Monoisotopic masses of fragment ions, built from residue masses plus their modification
    /// deltas.
    /// </summary>
    public static class IonMethods
    {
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

            // Offsets are added to the summed residues; "p" is added once for the single charge,
            // so results are singly charged. z and immonium omit it.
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
                // Unknown ion types yield 0.0.
                case Ion.other:
                default:
                    return 0.0;
            }
        }
    }

}
