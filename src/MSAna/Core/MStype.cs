using System;
using System.Diagnostics.CodeAnalysis;

namespace MSAna.Core
{
    /// <summary>
    /// This defines the Fragmentation.Type of the measured data
    /// </summary>
    public enum MStype : byte
    {
        /// <summary>
        /// Higher energy collision dissociation
        /// </summary>
        HCD,// higher energy collision dissociation
        /// <summary>
        /// Collision-induced dissociation
        /// </summary>
        CID // collision-induced dissociation
    }
}
