/*
 * Contract for writing a decoy library to a path from chosen spectrum IDs of an accessed library.
 */
using System;
using System.Collections.Generic;

namespace MSAna.Core
{
    public interface IDecoyLibraryGenerator
    {
        String GetDecoyFileIdentifier();
        void CreateDecoyLibrary(String pathToWrite, SQLiteSpectrumAccessor libraryDataAccess, IEnumerable<Int64> inputSpectraIDs);
    }
}
