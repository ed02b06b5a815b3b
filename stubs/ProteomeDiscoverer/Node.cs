// Stand-in for the Proteome Discoverer (Thermo) API: the processing-node base class, its services
// and the entity tables the node writes to. It keeps what the node persists in memory, where a host
// program can read it. Not the host's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Proteomics.FastaFileHandling;
using Thermo.PD.DataAccess;
using Thermo.PD.EntityDataFramework;
using Thermo.Proteomics.Processing;

namespace Thermo.Magellan.BL.Processing
{
    public enum MessageLevel { Debug, Info, Warning, Error }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface IProcessingNode { }

    public class ResultsArguments : EventArgs { }
}

namespace Thermo.Magellan.EntityDataFramework
{
    public enum GridVisibility { Visibility_high }

    public enum GridCellHAlign { Right }
}

namespace Thermo.PD.EntityDataFramework
{
    public enum PlotType { number_integer, category }

    public abstract class PeptideSpectrumMatch { }
    public class TargetPeptideSpectrumMatch : PeptideSpectrumMatch { }
    public class DecoyPeptideSpectrumMatch : PeptideSpectrumMatch { }

    /// <summary>A custom column of an entity table.</summary>
    public class NodeInstanceProperty<TEntity, TValue>
    {
        public string DisplayName;
    }
}

namespace Thermo.Proteomics.Processing
{
    public class AminoAcidModificationService
    {
        /// <summary>A small list of common modifications; IDs are the host's own.</summary>
        public List<AminoAcidModificationDO> Modifications = new List<AminoAcidModificationDO>
        {
            new AminoAcidModificationDO(1, "Carbamidomethyl", 4, 57.021464, AminoAcidModificationPositionType.Anyplace, "C"),
            new AminoAcidModificationDO(2, "Oxidation", 35, 15.994915, AminoAcidModificationPositionType.Anyplace, "M"),
            new AminoAcidModificationDO(3, "Phospho", 21, 79.966331, AminoAcidModificationPositionType.Anyplace, "STY"),
            new AminoAcidModificationDO(4, "Acetyl", 1, 42.010565, AminoAcidModificationPositionType.NterminalPeptide, ""),
        };

        public IEnumerable<AminoAcidModificationDO> GetAllModifications()
        {
            return Modifications;
        }
    }

    public class PeptideSpectrumMatchService
    {
        private int lastPeptideID;
        private long lastProteinID;

        public PeptideSpectrumMatchesCollection TargetMatches = new PeptideSpectrumMatchesCollection();
        public PeptideSpectrumMatchesCollection DecoyMatches = new PeptideSpectrumMatchesCollection();
        public Dictionary<long, FastaFileEntry> TargetProteins = new Dictionary<long, FastaFileEntry>();
        public Dictionary<long, FastaFileEntry> DecoyProteins = new Dictionary<long, FastaFileEntry>();
        public List<Tuple<FastaFile, int, IEnumerable<int>>> FastaProteinLinks = new List<Tuple<FastaFile, int, IEnumerable<int>>>();

        public PeptideMatch CreatePeptideMatch(string sequence, short totalIons, short matchedIons, short missedCleavages)
        {
            return new PeptideMatch { PeptideID = ++lastPeptideID, Sequence = sequence, TotalIons = totalIons, MatchedIons = matchedIons };
        }

        /// <summary>Rank 1 goes to the highest main score; DeltaScore is the drop from it relative to it.</summary>
        public void CalculateAndAssignRanksAndDeltaScores(string mainScore, PeptideSpectrumMatches matches)
        {
            var scores = matches.Matches.Select(m => m.Scores[mainScore]).Distinct().OrderByDescending(s => s).ToList();
            foreach (PeptideMatch match in matches.Matches)
            {
                double score = match.Scores[mainScore];
                match.Rank = scores.IndexOf(score) + 1;
                match.DeltaScore = scores[0] == 0 ? 0 : (scores[0] - score) / scores[0];
            }
        }

        /// <summary>The host's filter settings are not part of the stand-in; all matches stay.</summary>
        public void ApplyDeltaCnAndRankFilter(object node, PeptideSpectrumMatches matches) { }

        public Dictionary<T, long> PersistImportedTargetProteins<T>(object node, Dictionary<T, FastaFileEntry> proteins)
        {
            return Persist(proteins, TargetProteins);
        }

        public Dictionary<T, long> PersistImportedDecoyProteins<T>(object node, Dictionary<T, FastaFileEntry> proteins)
        {
            return Persist(proteins, DecoyProteins);
        }

        private Dictionary<T, long> Persist<T>(Dictionary<T, FastaFileEntry> proteins, Dictionary<long, FastaFileEntry> table)
        {
            var ids = new Dictionary<T, long>();
            foreach (var entry in proteins)
            {
                ids[entry.Key] = ++lastProteinID;
                table[lastProteinID] = entry.Value;
            }
            return ids;
        }

        public void TransferAndPersistConnectedTargetProteins(object node, IList<Tuple<int, IEnumerable<int>>> proteinToPeptides, FastaFile fasta)
        {
            foreach (var link in proteinToPeptides)
            {
                FastaProteinLinks.Add(Tuple.Create(fasta, link.Item1, link.Item2));
            }
        }
    }

    public class EntityDataStorageService
    {
        /// <summary>Entity type name, then column name, then peptide ID to value.</summary>
        public Dictionary<string, Dictionary<string, Dictionary<int, object>>> CustomColumns = new Dictionary<string, Dictionary<string, Dictionary<int, object>>>();

        public NodeInstanceProperty<TEntity, TValue> GetOrCreateNodeInstanceProperty<TEntity, TValue>(object nodeInfo, int workflowID, string displayName,
            GridVisibility visibility, string name, PlotType plotType, string format, GridCellHAlign alignment)
        {
            if (!CustomColumns.TryGetValue(typeof(TEntity).Name, out var columns))
                CustomColumns[typeof(TEntity).Name] = columns = new Dictionary<string, Dictionary<int, object>>();
            if (!columns.ContainsKey(displayName))
                columns[displayName] = new Dictionary<int, object>();
            return new NodeInstanceProperty<TEntity, TValue> { DisplayName = displayName };
        }

        public void UpdateItems<TEntity, TValue>(NodeInstanceProperty<TEntity, TValue> property, int workflowID, IDictionary<int, TValue> values)
        {
            var column = CustomColumns[typeof(TEntity).Name][property.DisplayName];
            foreach (var entry in values)
            {
                column[entry.Key] = entry.Value;
            }
        }
    }

    public class ProcessingServices
    {
        public AminoAcidModificationService AminoAcidModificationService { get; } = new AminoAcidModificationService();
        public PeptideSpectrumMatchService PeptideSpectrumMatchService { get; } = new PeptideSpectrumMatchService();
        public EntityDataStorageService EntityDataStorageService { get; } = new EntityDataStorageService();
    }
}

namespace Thermo.Magellan.PeptideIdentificationNodes
{
    public static class ProcessingNodeScores
    {
        public enum ScoreCategoryType { Main, Other }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ScoreAttribute : Attribute
    {
        public ScoreAttribute(string dataType, bool isMainScore, ProcessingNodeScores.ScoreCategoryType category)
        {
            IsMainScore = isMainScore;
        }
        public bool IsMainScore { get; }
        public string DisplayName { get; set; }
        public string Guid { get; set; }
        public string Description { get; set; }
        public bool IsValidationFeature { get; set; }
        public string FormatString { get; set; }
    }

    public class Score { }

    /// <summary>
    /// Base of a spectral-library search node. The host creates the node (every parameter then holds
    /// its attribute's DefaultValue), sets the user's choices, calls OnNodeInitialized, delivers
    /// spectra with SendSpectra and ends the input with AllSpectraSent.
    /// </summary>
    public abstract class SpectralLibrarySearchBase : IProcessingNode
    {
        public ProcessingServices ProcessingServices { get; set; } = new ProcessingServices();
        public string NodeScratchDirectory { get; set; }
        public int WorkflowID { get; set; } = 1;
        public object ProcessingNodeInfo { get; set; }
        public Stopwatch StopWatchTotalSearchTime { get; } = new Stopwatch();
        public BooleanParameter DecoySearch = new BooleanParameter();
        public List<string> MessageLog { get; } = new List<string>();
        protected Dictionary<int, Dictionary<int, long>> m_identifiedPeptidesToSpectra = new Dictionary<int, Dictionary<int, long>>();

        protected SpectralLibrarySearchBase()
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!typeof(Parameter).IsAssignableFrom(field.FieldType) || field.GetValue(this) != null)
                    continue;
                var parameter = (Parameter)Activator.CreateInstance(field.FieldType);
                string defaultValue = field.GetCustomAttribute<ParameterAttribute>()?.DefaultValue;
                if (defaultValue != null)
                    parameter.Parse(defaultValue);
                field.SetValue(this, parameter);
            }
        }

        /// <summary>The display name of the score marked as the main one.</summary>
        public string MainPsmScore
        {
            get { return GetType().GetFields().Select(f => f.GetCustomAttribute<ScoreAttribute>()).First(a => a != null && a.IsMainScore).DisplayName; }
        }

        public virtual void OnNodeInitialized() { }

        public abstract void InitializeParameters(IDictionary<string, Parameter> parameters);

        protected abstract void OnSpectraSentForSearch(IProcessingNode sender, MassSpectrumCollection spectraSent);

        protected abstract void OnAllSpectraSentForSearch(IProcessingNode sender, ResultsArguments eventArgs);

        public void SendSpectra(MassSpectrumCollection spectra)
        {
            OnSpectraSentForSearch(null, spectra);
        }

        public void AllSpectraSent()
        {
            OnAllSpectraSentForSearch(null, new ResultsArguments());
        }

        public void SendAndLogMessage(string message, bool writeToLog = true)
        {
            SendAndLogVerboseMessage(MessageLevel.Info, message);
        }

        public void SendAndLogErrorMessage(string message, bool writeToLog = true)
        {
            SendAndLogVerboseMessage(MessageLevel.Error, message);
        }

        public void SendAndLogVerboseMessage(MessageLevel level, string message)
        {
            lock (MessageLog)
                MessageLog.Add(level + ": " + message);
        }

        public void SendAndLogTemporaryMessage(string message)
        {
            SendAndLogVerboseMessage(MessageLevel.Info, message);
        }

        public void ReportSingleStepProgress(double fraction, string message)
        {
            SendAndLogVerboseMessage(MessageLevel.Info, string.Format("{0:P0} {1}", fraction, message));
        }

        public void PersistTargetPeptideSpectrumMatches(PeptideSpectrumMatchesCollection matches, object spectra, bool persistProteins, bool persistModifications)
        {
            ProcessingServices.PeptideSpectrumMatchService.TargetMatches.AddRange(matches);
        }

        public void PersistDecoyPeptideSpectrumMatches(PeptideSpectrumMatchesCollection matches, object spectra, bool persistProteins, bool persistModifications)
        {
            ProcessingServices.PeptideSpectrumMatchService.DecoyMatches.AddRange(matches);
        }

        /// <summary>The stand-in keeps no library-to-FASTA mapping files.</summary>
        public void CreateMappingFile(SpectrumLibrary library, FastaFile fasta) { }
    }
}
