// Stand-in for the Proteome Discoverer (Thermo) API: modifications, peptide matches and protein
// entries, with only the members the search node uses. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.Proteomics
{
    public enum AminoAcidModificationPositionType { Anyplace, NterminalPeptide, CterminalPeptide }

    public class AminoAcidDO
    {
        public char OneLetterCode;
    }

    public class AminoAcidModificationTarget
    {
        public AminoAcidDO AminoAcid;
    }

    public class AminoAcidModificationDO
    {
        public int ID;
        public string Name;
        public int UnimodAccession;
        public double DeltaMonoisotopicMass;
        public AminoAcidModificationPositionType PositionType;
        public List<AminoAcidModificationTarget> ModificationTargets = new List<AminoAcidModificationTarget>();

        public AminoAcidModificationDO(int id, string name, int unimod, double delta, AminoAcidModificationPositionType position, string sites)
        {
            ID = id;
            Name = name;
            UnimodAccession = unimod;
            DeltaMonoisotopicMass = delta;
            PositionType = position;
            ModificationTargets = sites.Select(c => new AminoAcidModificationTarget { AminoAcid = new AminoAcidDO { OneLetterCode = c } }).ToList();
        }
    }

    public class PeptideModification
    {
        public PeptideModification(int modificationID, int position, bool isStatic)
        {
            ModificationID = modificationID;
            Position = position;
        }
        public int ModificationID { get; }
        public int Position { get; }
    }

    public class PeptideTerminalModification
    {
        public PeptideTerminalModification(int modificationID, AminoAcidModificationPositionType position)
        {
            ModificationID = modificationID;
            PositionType = position;
        }
        public int ModificationID { get; }
        public AminoAcidModificationPositionType PositionType { get; }
    }

    /// <summary>One peptide matched to a spectrum, with its scores, modifications and proteins.</summary>
    public class PeptideMatch
    {
        public int PeptideID;
        public string Sequence;
        public short TotalIons;
        public short MatchedIons;
        public int SearchEngineRank;
        public int Rank;
        public double DeltaScore;
        public Dictionary<string, double> Scores = new Dictionary<string, double>();
        public List<PeptideModification> Modifications = new List<PeptideModification>();
        public List<PeptideTerminalModification> TerminalModifications = new List<PeptideTerminalModification>();
        public List<int> ProteinIDs = new List<int>();
        public List<long> ProteinSequenceIDs = new List<long>();

        public void AddScore(string name, double value) { Scores[name] = value; }
        public void AddModification(PeptideModification modification) { Modifications.Add(modification); }
        public void AddTerminalModification(PeptideTerminalModification modification) { TerminalModifications.Add(modification); }
        public void AddProteinID(int id) { ProteinIDs.Add(id); }
        public void AddProteinSequenceIds(long id) { ProteinSequenceIDs.Add(id); }
    }

    /// <summary>The matches of one query spectrum.</summary>
    public class PeptideSpectrumMatches
    {
        public PeptideSpectrumMatches(int spectrumID, int candidates)
        {
            SpectrumID = spectrumID;
            Candidates = candidates;
        }
        public int SpectrumID { get; }
        public int Candidates { get; }
        public List<PeptideMatch> Matches { get; } = new List<PeptideMatch>();

        public void AddMatch(PeptideMatch match) { Matches.Add(match); }
    }

    public class PeptideSpectrumMatchesCollection : List<PeptideSpectrumMatches> { }

    public class FastaFile
    {
        public int ID;
        public string FileName;
    }
}

namespace Thermo.Magellan.Proteomics.FastaFileHandling
{
    public class FastaFileEntry
    {
        public FastaFileEntry(string header, string sequence)
        {
            Header = header;
            Sequence = sequence;
        }
        public string Header { get; }
        public string Sequence { get; }
    }
}

namespace Thermo.Magellan.Utilities
{
    public static class DictionaryExtensions
    {
        public static void AddAll<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            foreach (var entry in source)
            {
                target.Add(entry.Key, entry.Value);
            }
        }
    }
}
