/*
 * Pairs a tolerance value with its unit, which the ChemicalUtils bound methods accept as "Da" or
 * "ppm" in any case.
 */
namespace MSAna.Utils
{
    public class Tolerance
    {
        public string Unit { get; set; }
        public double Value { get; set; }

        public Tolerance(double val, string unit) {
            this.Unit = unit;
            this.Value = val;
        }

    }
}
