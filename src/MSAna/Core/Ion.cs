namespace MSAna.Core
{
    /// <summary>
    /// These are possible fragmentation ions
    /// </summary>
    public enum Ion : byte
    {
        /// <summary>
        /// n-cleavage
        /// </summary>
        a,
        /// <summary>
        /// n-cleavage
        /// </summary>
        b,
        /// <summary>
        /// n-cleavage
        /// </summary>
        c,
        /// <summary>
        /// c-cleavage
        /// </summary>
        x,
        /// <summary>
        /// c-cleavage
        /// </summary>
        y,
        /// <summary>
        /// c-cleavage
        /// </summary>
        z,
        /// <summary>
        /// The immonium Ion
        /// </summary>
        immonium,
        /// <summary>
        /// Internal Fragment (between two cleavage sites)
        /// </summary>
        intern,
        /// <summary>
        /// The precursor
        /// </summary>
        precursor,
        /// <summary>
        /// something else
        /// </summary>
        other
    }
}
