/*
 * Holds a catalog of element masses keyed by symbol, with monoisotopic and average values. It has
 * two extra entries: "p", the proton mass that ChemicalUtils.CalculateUnchargedMass subtracts once
 * per charge, and "i", the spacing between isotope peaks. Equality compares only Name.
 */
using System.Collections.Generic;

namespace MSAna.Utils
{
    public class ChemicalElement
    {
        public readonly string Name;
        public readonly string FullName;
        public readonly double MonoMass;
        public readonly double AvgMass;

        /// <summary>
        /// Keys are case-sensitive: "P" is phosphorus and "p" is the proton. For "p" and "i" the
        /// monoisotopic and average masses are the same value.
        /// </summary>
        public static readonly Dictionary<string, ChemicalElement> AvailableE = new Dictionary<string, ChemicalElement> {
                    {"H", new ChemicalElement("H","Hydrogen", 1.007825, 1.00794)},
                    {"C", new ChemicalElement("C","Carbon", 12.0, 12.0107)},
                    {"N", new ChemicalElement("N","Nitrogen", 14.003074, 14.0067)},
                    {"O", new ChemicalElement("O","Oxygen", 15.994915, 15.9994)},
                    {"S", new ChemicalElement("S","Sulfur", 31.972072, 32.06)},
                    {"P", new ChemicalElement("P","Phosphor", 30.973763, 30.973763)},
                    {"p", new ChemicalElement("p","Proton", 1.007276466812, 1.007276466812)},
                    {"i", new ChemicalElement("i","C13IsotopeDiff", 1.0033550, 1.0033550)},
                };

        public ChemicalElement(string name, string fullName, double monoMass, double avgMass)
        {
            this.Name = name;
            this.FullName = fullName;
            this.MonoMass = monoMass;
            this.AvgMass = avgMass;
        }
        public override bool Equals(object obj)
        {
            // If parameter is null or not a chemical element, return false.
            if (!(obj is ChemicalElement))
            {
                return false;
            }

            // Optimization for a common success case.
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            // Return true if the fields match.
            // Note that the base class is not invoked because it is
            // System.Object, which defines Equals as reference equality.

            ChemicalElement that = obj as ChemicalElement;
            // Only Name decides equality; FullName and the masses are not compared.
            if (!this.Name.Equals(that.Name))
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return 0 + this.Name.GetHashCode() + this.FullName.GetHashCode() +
                                    this.MonoMass.GetHashCode() + this.AvgMass.GetHashCode();
        }

    }
}
