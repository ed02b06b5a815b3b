namespace MSAna.Utils
{
    /// <summary>
    /// Unit is compared case-insensitively against "DA" and "PPM" by the bound calculations.
    /// </summary>
    public class Tolerance
    {
        public string Unit { get; set; }
        public double Value { get; set; }

        public Tolerance(double val, string un) {
            this.Unit = un;
            this.Value = val;
        }

    }
}
