namespace MSAna.Core
{
    /// <summary>
    /// This bytetype describes decoyvariant to generate.
    /// </summary>
    public enum DecoyType : byte
    {
        /// <summary>
        /// Describes the Shift decoy. The mass precisions of the peaks will be kept while shifting the hole spectrum by a certain value, e.g. 5 Da.
        /// </summary>
        Shift = 0,
        /// <summary>
        /// Describes the Shuffle decoy. Shuffling removes the information on peak positions for the precursor and fragment ions but keeps the precision of the mass values.
        /// </summary>
        Shuffle = 1,
        /// <summary>
        /// Describes the Reverse decoy. The Peaklist is kept but the intensities are reversed. The mass precisions of the peaks will be kept at its original positions.
        /// </summary>
        Reverse = 2
    }
}
