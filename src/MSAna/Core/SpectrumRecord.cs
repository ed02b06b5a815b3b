/*
 * Plain holder for one spectrum's id, mass, charge and sequence.
 */
namespace MSAna.Core
{
    public class SpectrumRecord
    {
        public long Id { get; set; }
        public double Mass { get; set; }
        public short Charge { get; set; }
        public string Sequence { get; set; }
    }
}
