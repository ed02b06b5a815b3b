/*
 * Runs a spectral library search inside a host workflow. Incoming spectra are preprocessed into a
 * bounded queue, searched in batches against SQLite target and decoy libraries, and written back
 * as peptide matches, proteins and per-match fields. The first OnSpectraSentForSearch call fetches
 * services, creates the queue and starts the library task and the search loop, and every call adds
 * an input task. Each batch fills a query database, waits for the libraries, searches the target
 * and, if enabled, the decoy, and hands results to one commit task at a time.
 * OnAllSpectraSentForSearch closes the queue after the input tasks end; AbortNode or CleanupNode
 * release shared resources.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.Reporting.Interfaces;
using Thermo.Magellan.DataAccess;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.PeptideIdentificationNodes;
using Thermo.Magellan.Processing.Parameters;
using Thermo.Magellan.Processing.Parameters.Attributes;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Processing.Workflows.Legal;
using Thermo.Magellan.Processing.Workflows.ProcessingNodeScores;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;
using Thermo.PD.DataAccess;
using Thermo.PD.EntityDataFramework;
using Tolerance = MSAna.Utils.Tolerance;
using PD = Thermo.Magellan.BL.DomainObjects;
using Thermo.Proteomics.Services;
using Thermo.Proteomics.Services.Interfaces;
using Thermo.Proteomics.Services.Interfaces.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using MSAna.Core;
using MSAna.Utils;
using Thermo.Magellan.EntityDataFramework;

namespace MSAna.ProteomeDiscoverer
{
    /// <summary>
    /// The data contracts declare that the node takes MS/MS spectra and emits scored peptide
    /// matches and proteins, both with decoys. This fits the separate target and decoy persist
    /// calls in CommitResults. Export lets MEF composition find the class as a
    /// SpectralLibrarySearchBase. StartNode reads MainVersion and MinorVersion back through
    /// ProcessingNodeInfo and prints them as "v1.2".
    /// </summary>
    [ProcessingNode("7F0E22C5-A54C-448C-9B41-6D9D7F83489D", Description = "Perform a spectral library search.", Category = "Spectral Library Search",
        DisplayName = "MS Ana",
        MainVersion = 1, MinorVersion = 2, Visible = true)]
    [ProcessingNodeAppearance(ImageSmallSource = "logo_16.png", ImageLargeSource = "logo_32.png")]
    [LegalInformation(LegalNotice = "(C) 2021 Example Authors \r\n        Example Institute")]
    [ConnectionPointDataContract("IncomingSpectra",
        "http://thermo.magellan.com/owl/DataTypes/MSnSpectra")]
    [ConnectionPointDataContract("OutgoingIdentifications",
        "http://thermo.magellan.com/owl/DataTypes/Psms",
        DataTypeAttributes = new string[]
            {"http://thermo.magellan.com/owl/DataTypes/ScoredWithNativeScore", "http://thermo.magellan.com/owl/DataTypes/WithDecoys"})]
    [ConnectionPointDataContract("OutgoingIdentifications",
        "http://thermo.magellan.com/owl/DataTypes/Proteins",
        DataTypeAttributes = new string[]
            {"http://thermo.magellan.com/owl/DataTypes/WithDecoys"})]
    [ConfigurationSettingsDisplay("Processing Workflow Nodes", new string[] { "MS Ana" },
        ContextHelpId = "ConfigSettings\\MSAnaNode", Position = 4)]
    [Export(typeof(SpectralLibrarySearchBase))]
    public class AnaLibrarySearch : SpectralLibrarySearchBase
    {
        #region Parameters

        // Its Values feed the SpectrumLibraries field, the cache folder name, the build loop in
        // OpenLibraries and the per-library protein step in CommitResults. The first selected
        // library also decides where the cache root folder lives, because OpenLibraries derives
        // that folder from this library's file path.
        [SpectrumLibraryParameter(Category = "1. Input Data", DisplayName = "Spectrum Library", IsMultiSelect = true, Description = "Select spectrum libraries to search against.", ValueRequired = true, Position = 1, IsAdvanced = false)]
        public SpectrumLibraryParameter SpectralLibraries;

        // This setting is optional. When nothing is selected, CommitProteins returns at its
        // null-or-empty check before it creates any mapping file, so no proteins are written for
        // either target or decoy matches. Peptide matches and custom fields are still written.
        [FastaFileParameter(Category = "1. Input Data", DisplayName = "Protein Database", IsMultiSelect = false, Description = "Select a protein database to map the identified peptides to proteins.", ValueRequired = false, Position = 2, IsAdvanced = false)]
        public FastaFileParameter FastaFiles;

        // The value goes into SearchParameters as decoyType, and OpenLibraries also compares it as
        // literal text in its switch. A value that matches no case there falls back to Shift.
        // Renaming a selection string here without also changing that switch therefore changes the
        // decoy method without any error.
        [StringSelectionParameter(Category = "2. Decoy Generation", DisplayName = "Decoy Method", Description = "Select method for the generation of decoy spectrum libraries:\n\nRandom Sequence\nShuffle peptide sequence randomly (except terminals) and move annotated peaks accordingly.\nSESVVYADIK -- target\nSVDIESVYAK -- decoy\n\nReverse Sequence\nReverse peptide sequence (except terminals) and move annotated peaks accordingly.\nSESVVYADIK -- target\nSIDAYVVSEK -- decoy\n\nShift Sequence\nShift peptide sequence by a set number of amino acids (except terminals) and move annotated peaks accordingly.\nSESVVYADIK -- target\nSIESVVYADK -- decoy\n", SelectionValues = new string[] { "Random Sequence", "Reverse Sequence", "Shift Sequence" }, DefaultValue = "Random Sequence", ValueRequired = true, IntendedPurpose = "PeptideValidation", Position = 1)]
        public SimpleSelectionParameter<string> DecoyMethod;

        // Every decoy decision in this class tests the inherited DecoySearch or this flag:
        // creating the decoy database, building it with a generator, indexing it, loading it from
        // the cache and searching it in TargetDecoySearch. With both false, decoyDatabaseAccessor
        // stays null and only target matches are committed.
        [BooleanParameter(Category = "2. Decoy Generation", DisplayName = "Force Decoy", Description = "Force decoy library spectrum search.\n\nIf True, decoy search will be performed even when no analysis nodes for target-decoy search are in the workflow. Use this if you want to export the results and perform your own target-decoy FDR calculations.", DefaultValue = "false", IntendedPurpose = "PeptideValidation", IsHidden = true, Position = 2)]
        public BooleanParameter ForceDecoySearch;

        // Passed to SearchParameters as decoyCorrThreshold, in the range 0 to 1.
        // SequenceDecoyGenerator receives the whole parameters object, so this value reaches it
        // from there and is not passed on its own.
        [DoubleParameter(Category = "2. Decoy Generation", DisplayName = "Correlation Threshold", Description = "Maximum kendall-tau correlation allowed between target and decoy sequence.", ValueRequired = true, DefaultValue = "0.5", MinimumValue = "0.0", MaximumValue = "1", IsHidden = true, Position = 3)]
        public DoubleParameter CorrelationThreshold;

        // OnNodeInitialized uses this value twice. A tolerance of exactly 0 sets noModification to
        // true, and the same value and unit become shadowingTolerance. With the default of 0 Da,
        // noModification is true and the shadowing tolerance is zero.
        [MassToleranceParameter(Category = "2. Decoy Generation", DisplayName = "Peak Shadowing", Description = "Handle unannotated peaks during decoy generation by moving them together with the shifted peaks in their vicinity.", Subset = "Da", ValueRequired = true, DefaultValue = "0 DA", MinimumValue = "0 Da", MaximumValue = "500 Da", IntendedPurpose = "PeptideValidation", IsHidden = true, Position = 4)]
        public MassToleranceParameter ShadowingWindow;

        // Passed as decoyIndex. Like the other decoy settings it is part of the SearchParameters
        // object, whose GetCryptoHash result forms the last part of the cache folder name.
        [IntegerParameter(Category = "2. Decoy Generation", DisplayName = "Library Index", Description = "Library index for decoy generation. Changing the index will produce different libraries when using randomized sequences or shifted sequences. Using the same index will always produce the same decoys for a given target library.", ValueRequired = true, DefaultValue = "1", MinimumValue = "1", MaximumValue = "10", IntendedPurpose = "PeptideValidation", IsHidden = true, Position = 5)]
        public IntegerParameter ShiftNumber;

        // The chosen names go through IonMethods.GetIonsFromList with the parsed fragmentation
        // type, and the resulting array becomes annotationIons. These names do not drive the ion
        // series toggles; only the scoring list does that, through SetIonsSeriesParameters.
        [StringSelectionParameter(Category = "3. Spectrum Annotation", DisplayName = "Annotation Ion Series", Description = "Pick fragment ion series to be annotated during spectrum processing.", SelectionValues = new string[] { "y", "b", "a", "x", "c", "z", "precursor", "internal_a", "internal_b", "immonium", "sidechain", "all ions" }, DefaultValue = "all ions", Sorted = false, HideSelectionIfPossible = true, IsAdvancedSelection = false, IsMultiSelect = true, ValueRequired = true, IsHidden = true, Position = 1)]
        public SelectionParameter<string> SeriesAnnotation;

        // Passed unchanged as annotationNeutralLoss. It allows 0 to 5 losses on one fragment.
        [IntegerParameter(Category = "3. Spectrum Annotation", DisplayName = "Annotation Max Neutral Losses", Description = "Maximum number of neutral losses on one fragment ion during annotation.", DefaultValue = "3", MinimumValue = "0", MaximumValue = "5", ValueRequired = true, IsHidden = true, Position = 2)]
        public IntegerParameter AnnotationNeutralLoss;

        // Passed unchanged as annotationIsotope. It allows 0 to 5 extra C13 isotopes.
        [IntegerParameter(Category = "3. Spectrum Annotation", DisplayName = "Annotation Max C13", Description = "Maximum number of C13 isotopes used for fragment ions during annotation.", DefaultValue = "2", MinimumValue = "0", MaximumValue = "5", ValueRequired = true, IsHidden = true, Position = 3)]
        public IntegerParameter AnnotationIsotope;

        // OnNodeInitialized parses this value once into an MStype. That one value is used for both
        // GetIonsFromList calls and for annotationType, so switching between HCD and CID can
        // change the annotation ion list and the scoring ion list together.
        [StringSelectionParameter(Category = "3. Spectrum Annotation", DisplayName = "Annotation Fragmentation Type", Description = "Choose fragmentation type that will be used during annotation of spectra. Influences which types of ions can be annotated.", SelectionValues = new string[] { "HCD", "CID" }, DefaultValue = "HCD", ValueRequired = true, Position = 4)]
        public SimpleSelectionParameter<string> AnnotationFragmentation;

        // Passed as peaksPerSpectrum. preprocessSpectrum receives it through the parameters object
        // for every query spectrum that AddInputSpectra queues.
        [IntegerParameter(Category = "4. Spectrum Preprocessing", DisplayName = "Peak Picking Depth", Description = "Peak picking depth for spectra in peaks per 100 m/z.", DefaultValue = "15", MinimumValue = "1", MaximumValue = "50", Position = 1)]
        public IntegerParameter PeaksPerQuerySpectrum;

        // This flag and the two below go into SearchParameters unchanged, as removePrecursor,
        // removeSmallIons and removeUnannotated.
        [BooleanParameter(Category = "4. Spectrum Preprocessing", DisplayName = "Remove Precursor Ions", Description = "Define whether to remove fragment ion peaks corresponding to the precursor and its neutral losses from the spectra.", ValueRequired = true, DefaultValue = "true", IsHidden = true, Position = 2)]
        public BooleanParameter RemovePrecursor;

        [BooleanParameter(Category = "4. Spectrum Preprocessing", DisplayName = "Remove Small Ions", Description = "Define whether to remove fragment ion peaks of unspecific compounds.", ValueRequired = true, DefaultValue = "true", IsHidden = true, Position = 3)]
        public BooleanParameter RemoveSmallIons;

        [BooleanParameter(Category = "4. Spectrum Preprocessing", DisplayName = "Remove Unannotated Peaks", Description = "Define whether to remove all library spectrum fragment ions that cannot be annotated.", ValueRequired = true, DefaultValue = "false", IsHidden = true, Position = 4)]
        public BooleanParameter RemoveUnannotated;

        // The chosen text is passed as-is as peakTransformation. It is not mapped to an enum in
        // this class.
        [StringSelectionParameter(Category = "4. Spectrum Preprocessing", DisplayName = "Peak Transformation", Description = "Choose transformation to be applied to all fragment ion peaks.", SelectionValues = new string[] { "Scale to Highest", "Normalize Sum" }, DefaultValue = "Normalize Sum", ValueRequired = true, IsHidden = true, Position = 5)]
        public SimpleSelectionParameter<string> PeakTransformation;

        // OnNodeInitialized turns this into a Tolerance built from the numeric value and the
        // upper-cased ToString() of the unit, so the unit reaches the search as text rather than
        // as the host's unit type.
        [MassToleranceParameter(Category = "5. Spectrum Matching", DisplayName = "Precursor Tolerance", Description = "Mass tolerance used for finding peptide candidates.", Subset = "Da|ppm", ValueRequired = true, DefaultValue = "10 ppm", MinimumValue = "0.01 Da | 0.01 ppm", MaximumValue = "1000.0 Da | 1000.0 ppm", IntendedPurpose = "PrecursorMassTolerance", Position = 1)]
        public MassToleranceParameter PrecursorTolerance;

        // Converted the same way as the precursor tolerance. SetIonsSeriesParameters also passes
        // it, with the selected libraries, to SetIonSeriesParameterForUsedLibrary.
        [MassToleranceParameter(Category = "5. Spectrum Matching", DisplayName = "Fragment Tolerance", Description = "Mass tolerance used for matching fragment ion peaks.", Subset = "Da|ppm", ValueRequired = true, DefaultValue = "20 ppm", MinimumValue = "0.001 Da | 0.001 ppm", MaximumValue = "1000.0 Da | 1000.0 ppm", IntendedPurpose = "FragmentMassTolerance", Position = 2)]
        public MassToleranceParameter FragmentTolerance;

        // Turned into parameters.ScoringIons with the same fragmentation type as the annotation
        // list. SetIonsSeriesParameters then switches on the hidden ion series toggles for each a,
        // b, c, x, y or z ion in that array.
        [StringSelectionParameter(Category = "5. Spectrum Matching", DisplayName = "Scoring Ion Series", Description = "Pick which fragment ion series will be used in the scoring function. Select 'standard' got use a sensible default depending on the fragmentation type. (Default for HCD is y-ions and b-ions.)", SelectionValues = new string[] { "standard ions", "all ions", "y", "b", "a", "x", "c", "z", "internal fragments" }, DefaultValue = "standard ions", Sorted = false, HideSelectionIfPossible = true, IsAdvancedSelection = false, IsMultiSelect = true, ValueRequired = true, Position = 3)]
        public SelectionParameter<string> SeriesScoring;

        // CommitResults reads this for each query result. Ranks count distinct scores, not hits.
        // With a value of 3, every hit that shares one of the three best scores is kept, which can
        // be more than three matches for one spectrum.
        [IntegerParameter(Category = "5. Spectrum Matching", DisplayName = "Show Ranks", Description = "Display only the top hits until this rank for each spectrum.", ValueRequired = true, DefaultValue = "10", MinimumValue = "1", MaximumValue = "50", Position = 4)]
        public IntegerParameter ShowTopRanks;

        // Only target results are exported, in CommitResults, after that batch's matches and
        // proteins have been persisted. Decoy commits skip the export even when this is true.
        [BooleanParameter(Category = "5. Spectrum Matching", DisplayName = "Create Mirror Plots", Description = "Write the identified library spectra to the result file. Allows for the display of mirror plots in Proteome Discoverer.", ValueRequired = true, DefaultValue = "false", Position = 5)]
        public BooleanParameter WriteSpectra;

        // This flag and the next two settings go straight into SearchParameters as openSearch,
        // openSearchLimitMods and openSearchSimilarityThreshold. Nothing else in this class reads
        // them.
        [BooleanParameter(Category = "6. Additional Modification Search", DisplayName = "Augmented Search", Description = "Perform search looking for modifications that are not part of the library.", ValueRequired = true, DefaultValue = "false", IsHidden = true, Position = 1)]
        public BooleanParameter OpenSearch;

        [BooleanParameter(Category = "6. Additional Modification Search", DisplayName = "Limit Modifications", Description = "Limit the modifications that are allowed during open modification search.", ValueRequired = true, DefaultValue = "true", IsHidden = true, Position = 2)]
        public BooleanParameter OpenSearchAllowedModifications;

        [DoubleParameter(Category = "6. Additional Modification Search", DisplayName = "Modification Similarity Filter", Description = "Minimum spectral similarity value required to perform augmented search (Normalized dot product).", ValueRequired = true, DefaultValue = "0.5", MinimumValue = "0.0", MaximumValue = "1", IsHidden = true, Position = 3)]
        public DoubleParameter OpenSearchThreshold;

        // ParseDynamicModifications reads the twenty residue slots and then the two terminal ones,
        // in that fixed order. A slot's Acids keep only the target residues listed there. A slot
        // whose modification is null or has ID -1 adds nothing.
        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "1. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 4)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_1;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "2. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 5)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_2;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "3. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 6)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_3;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "4. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 7, IsAdvanced = false)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_4;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "5. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 8, IsAdvanced = false)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_5;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "6. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 9, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_6;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "7. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 10, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_7;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "8. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 11, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_8;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "9. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 12, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_9;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "10. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 13, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_10;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "11. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 14, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_11;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "12. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 15, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_12;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "13. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 16, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_13;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "14. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 17, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_14;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "15. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 18, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_15;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "16. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 19, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_16;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "17. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 20, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_17;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "18. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 21, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_18;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "19. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 22, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_19;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "20. Dynamic Modification", Description = "Select any dynamic modification.", ModificationType = ModificationType.Dynamic, IsMultiSelect = true, IntendedPurpose = "DynamicModification", IsHidden = true, Position = 23, IsAdvanced = true)]
        [ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_20;

        // ParseDynamicModifications reads this slot next to last. A selected modification typed
        // any-N-terminus takes the NTerm branch of AddModificationToSearch, and it enters
        // uniModNterm only when its Unimod number is not there already.
        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "Dynamic Peptide N-Terminal Modification", Description = "Select any dynamic peptide n-terminal dynamic modification.", ModificationType = ModificationType.Dynamic, PositionType = AminoAcidModificationPositionType.Any_N_Terminus, IntendedPurpose = "DynamicTerminalModification", Subset = "Any_N_Terminus", IsHidden = true, Position = 24)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynNMod;

        // ParseDynamicModifications reads this slot last. A C-terminal entry still enters the
        // dynamic list, although DecodePeptide in the MGF parser never picks C-terminal
        // modifications when it reads sequences.
        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "Dynamic Peptide C-Terminal Modification", Description = "Select any dynamic peptide c-terminal dynamic modification.", ModificationType = ModificationType.Dynamic, PositionType = AminoAcidModificationPositionType.Any_C_Terminus, IntendedPurpose = "DynamicTerminalModification", Subset = "Any_C_Terminus", IsHidden = true, Position = 25)]
        [ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
        public ModificationParameter DynCMod;

        // The static slots go through the same AddModificationToSearch path as the dynamic ones.
        // As a result, their Unimod numbers can still enter the maps that CommitResults uses to
        // translate results.
        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "1. Static Modification", Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ", ModificationType = ModificationType.Static, IsMultiSelect = true, IntendedPurpose = "StaticModification", IsHidden = true, Position = 26)]
        [ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_1;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "2. Static Modification", Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ", ModificationType = ModificationType.Static, IsMultiSelect = true, IntendedPurpose = "StaticModification", IsHidden = true, Position = 27)]
        [ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_2;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "3. Static Modification", Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ", ModificationType = ModificationType.Static, IsMultiSelect = true, IntendedPurpose = "StaticModification", IsHidden = true, Position = 28)]
        [ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_3;

        // Handled like the other static slots. The parameter limits choices to any-N-terminus
        // modifications, which take the NTerm branch of AddModificationToSearch.
        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "Static Peptide N-Terminal Modification", Description = "Select any known or suspected peptide n-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ", ModificationType = ModificationType.Static, PositionType = AminoAcidModificationPositionType.Any_N_Terminus, IntendedPurpose = "StaticTerminalModification", Subset = "Any_N_Terminus", IsHidden = true, Position = 29)]
        [ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatNMod;

        [ModificationParameter(Category = "6. Additional Modification Search", DisplayName = "Static Peptide C-Terminal Modification", Description = "Select any known or suspected c-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ", ModificationType = ModificationType.Static, Subset = "Any_C_Terminus", PositionType = AminoAcidModificationPositionType.Any_C_Terminus, IntendedPurpose = "StaticTerminalModification", IsHidden = true, Position = 30)]
        [ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatCMod;

        // The six plain toggles and four neutral-loss toggles below are hidden.
        // SetIonsSeriesParameters only ever sets them to true, so a series that is not among the
        // scoring ions keeps its default of false.
        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use A ions", Description = "Use A ions for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/A_Ions", IsHidden = true, Position = 1)]
        public BooleanParameter UseIonsA;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use B ions", Description = "Use B ions for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/B_Ions", IsHidden = true, Position = 2)]
        public BooleanParameter UseIonsB;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use C ions", Description = "Use C ions for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/C_Ions", IsHidden = true, Position = 3)]
        public BooleanParameter UseIonsC;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use X ions", Description = "Use X ions for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/X_Ions", IsHidden = true, Position = 4)]
        public BooleanParameter UseIonsX;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use Y ions", Description = "Use Y ions for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/Y_Ions", IsHidden = true, Position = 5)]
        public BooleanParameter UseIonsY;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use Z ions", Description = "Use Z ions for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/Z_Ions", IsHidden = true, Position = 6)]
        public BooleanParameter UseIonsZ;

        // Neutral-loss toggles exist only for A, B, Y and Z. A scoring list with c or x ions sets
        // the plain C or X toggle and nothing more.
        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use A ions", Description = "Use A ions with neutral losses for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/A_IonsWithNeutralLosses", IsHidden = true, Position = 7)]
        public BooleanParameter UseNLIonsA;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use B ions", Description = "Use B ions with neutral losses for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/B_IonsWithNeutralLosses", IsHidden = true, Position = 8)]
        public BooleanParameter UseNLIonsB;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use Y ions", Description = "Use Y ions with neutral losses for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/Y_IonsWithNeutralLosses", IsHidden = true, Position = 9)]
        public BooleanParameter UseNLIonsY;

        [BooleanParameter(Category = "7. Ion Series", DisplayName = "Use Z ions", Description = "Use Z ions with neutral losses for match validation.", DefaultValue = "false", IntendedPurpose = "FragmentIonSeriesToggle", PurposeDetails = "IonSeriesPurpose/Z_IonsWithNeutralLosses", IsHidden = true, Position = 10)]
        public BooleanParameter UseNLIonsZ;

        // Becomes maximumBatchSize. It sets how many spectra one TargetDecoySearch takes and,
        // multiplied by 20, the capacity of the input queue. At the minimum of 1,000, the queue
        // holds 20,000 spectra.
        [IntegerParameter(Category = "1. Input File Settings", DisplayName = "Spectra per Batch", Description = "Maximum number of query spectra that will be searched simultaneously. (Lower in case of limited memory)", ValueRequired = true, DefaultValue = "10000", MinimumValue = "1000", MaximumValue = "50000", IsHidden = true, IsConfig = true, Position = 99)]
        public IntegerParameter SpectraPerBatch;

        // TargetDecoySearch uses this to choose between an in-memory query database and a file
        // named msana_query in the node scratch folder. In both cases the query database is
        // terminated at the end of each batch.
        [BooleanParameter(Category = "2. Performance Settings", DisplayName = "In-Memory Query Database", Description = "Stores pre-processed query spectra in RAM. (Lower in case of limited memory)", DefaultValue = "true", IntendedPurpose = "PeptideValidation", IsHidden = true, IsConfig = true, Position = 99)]
        public BooleanParameter ForceInMemory;

        // Stored as raw text in usedPercantageCores. GetRatio converts it each time it is needed:
        // once per search in PerformSearch, and once per commit for the thread limit of the
        // parallel loop.
        [StringSelectionParameter(Category = "2. Performance Settings", DisplayName = "Percentage of available CPUs used", Description = "The maximum percentage of cores that the MS Ana Search Engine can use. (Lower if system becomes unresponsive during search)", ValueRequired = true, SelectionValues = new string[] { "100%", "75%", "50%", "25%" }, DefaultValue = "100%", IsHidden = true, IsConfig = true, Position = 999)]
        public SimpleSelectionParameter<string> PercentageOfCoresUsed;

        [StringParameter(Category = "Protein Scoring", DisplayName = "Default Protein Score", Description = "Specifies the guid of the protein scorer.", DefaultValue = "2860570C-B55F-4553-8C2F-4229C6C8FCE4", IntendedPurpose = "ProteinValidation", PurposeDetails = "ProteinValidationPurpose/DefaultProteinScore", IsAdvanced = true, IsHidden = true)]
        public StringParameter ProteinScoreGuid;

        #endregion Parameters

        #region Scores

        // CommitResults fills this with the raw score that keys each group of hits. It sets this
        // score and the next nine through nameof, so renaming one of these fields changes the key
        // it writes. The anno_ scores further down are written through built strings instead.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", true, ScoreCategoryType.HigherIsBetter, DisplayName = "Ana Score", Guid = "39021040-96B9-4EFF-B909-D41BD840C44C", Description = "The main score of the MS Ana scoring function.", IsValidationFeature = true, FormatString = "F2")]
        public Score AnaScore;

        // Filled from result.pA for each hit.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Probabilistic Score (Matching)", Guid = "45DEB29C-B605-4C4D-8B58-10C4BD15463C", Description = "Probabilistic score to match this many peaks by chance", IsValidationFeature = true, FormatString = "F4")]
        public Score pMatch;

        // Filled from result.pKT for each hit.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Probabilistic Score (Relative Ranks)", Guid = "44913389-8FBF-4AD5-871F-FE4C70BEC19C", Description = "Probabilistic score to match relative peak ranks this well by chance", IsValidationFeature = true, FormatString = "F4")]
        public Score pRanks_relative;

        // Filled from result.pLOT for each hit.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Probabilistic Score (Total Ranks)", Guid = "52A3C6EC-5354-49AF-94DE-B83E40F7DFB4", Description = "Probabilistic score to match total peaks ranks this well by chance", IsValidationFeature = true, FormatString = "F4")]
        public Score pRanks_total;

        // Filled from result.rInt for each hit.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Quantitative Score", Guid = "A2CD7D6B-4314-4D2A-AD7C-8039A7F21739", Description = "Quantitative score of matched intensity annotated with relevant ion series", IsValidationFeature = true, FormatString = "F4")]
        public Score qIntensity;

        // Filled from result.MatchedQueryIntensity for each hit.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Matched Query Intensity", Guid = "4E47096A-533E-4AA9-8860-05FF2498C23F", Description = "Percentage of matched intensity in the query spectrum", IsValidationFeature = true, FormatString = "P")]
        public Score matchIntensityQ;

        // Filled from result.MatchedLibraryIntensity for each hit.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Matched Library Intensity", Guid = "B70A421A-F6BF-47E0-B7CD-508889A49326", Description = "Percentage of matched intensity in the library spectrum", IsValidationFeature = true, FormatString = "P")]
        public Score matchIntensityL;

        // Filled from result.MatchedPeaks, the same count that CreatePeptideMatch receives cast to
        // short.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Matched Peaks", Guid = "2EECD683-F6C7-4555-8EDA-7B1323087DB7", Description = "Number of matched fragment ion peaks", IsValidationFeature = true, FormatString = "F0")]
        public Score matchedPeaks;

        // Filled from result.QueryPeaks, the query peak count after preprocessing.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Query Peaks", Guid = "F27601BC-0B41-46AD-A683-1074A76FEE30", Description = "Number of query peaks after pre-processing", IsValidationFeature = true, FormatString = "F0")]
        public Score peaksQuery;

        // Filled from result.LibraryPeaks, which CreatePeptideMatch also receives cast to short.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Library Peaks", Guid = "6BF1D1A7-3557-4CA1-BE25-8928F3583408", Description = "Number of library peaks after pre-processing", IsValidationFeature = true, FormatString = "F0")]
        public Score peaksLibrary;

        // Written under the key "score". The ratio comes from AnnoScoresRatios["score"], the
        // matched ratio from "score_match", and the two counts from AnnoScoresNumbers under the
        // same two keys.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Scoring Ions", Guid = "F5A91E22-8FA3-48A3-8B06-B4D1B179B76F", Description = "Percentage of library spectrum intensity with any scoring annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_score_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Scoring Ions Matched", Guid = "37A94619-2683-479B-8A3D-68EF3A0C9528", Description = "Percentage of matched library spectrum intensity with any scoring annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_score_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Scoring Ions", Guid = "5E528153-0518-4615-9C68-5CCF2C289EF6", Description = "Number of library spectrum peaks with any scoring annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_score_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Scoring Ions Matched", Guid = "25C598D4-949B-445F-AF9E-F6E109A4D7CA", Description = "Number of matched library spectrum peaks with any scoring annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_score_num_matched;

        // Written under the key "total", the first key the CommitResults ion loop visits.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Total Ions", Guid = "9F8D9FE0-90D1-461B-9F72-76F74EB6E151", Description = "Percentage of library spectrum intensity with any annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_total_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Total Ions Matched", Guid = "972FE81A-50A2-4D68-944C-86AF08C1167E", Description = "Percentage of matched library spectrum intensity with any annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_total_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Total Ions", Guid = "42DEEC5A-B099-4E8D-BA31-0966A79D4820", Description = "Number of library spectrum peaks with any annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_total_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Total Ions Matched", Guid = "343955D1-D184-486A-8896-78C8B0C6B246", Description = "Number of matched library spectrum peaks with any annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_total_num_matched;

        // Written under the key "y"; the b, a, z, c and x fields below follow the same four-field
        // pattern, each under its one-letter key.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Y Ions", Guid = "0CB30F89-0A48-484A-8885-60295D3DE324", Description = "Percentage of library spectrum intensity with y-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_y_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Y Ions Matched", Guid = "010743B3-576F-4160-AB50-D708E1BCD3BC", Description = "Percentage of matched library spectrum intensity with y-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_y_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Y Ions", Guid = "DAFEED47-B6C3-4BB1-94B3-387EC8FE20EB", Description = "Number of library spectrum peaks with y-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_y_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Y Ions Matched", Guid = "41B3A7CE-8F6C-4070-B212-1F50598391D9", Description = "Number of matched library spectrum peaks with y-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_y_num_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "B Ions", Guid = "BC87A6E0-55F7-4A70-B3E2-499EF6601537", Description = "Percentage of library spectrum intensity with b-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_b_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "B Ions Matched", Guid = "9B9A3A63-3111-4D1E-BD74-F13A7D5E8FB4", Description = "Percentage of matched library spectrum intensity with b-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_b_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# B Ions", Guid = "19AE4AFC-3477-4565-B102-18594B1F8DD4", Description = "Number of library spectrum peaks with b-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_b_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# B Ions Matched", Guid = "6381D2F6-A05C-411A-9211-DFE1489B867E", Description = "Number of matched library spectrum peaks with b-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_b_num_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "A Ions", Guid = "1BEBB268-632E-422F-B270-B7E00908A781", Description = "Percentage of library spectrum intensity with a-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_a_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "A Ions Matched", Guid = "26CA0F73-EFAE-4E94-885B-7C5CBB89D6B1", Description = "Percentage of matched library spectrum intensity with a-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_a_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# A Ions", Guid = "518BB5AD-E968-405C-BA86-9C895B67DC2E", Description = "Number of library spectrum peaks with a-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_a_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# A Ions Matched", Guid = "E29190B8-B8E8-4198-A911-D0330D6D1672", Description = "Number of matched library spectrum peaks with a-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_a_num_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Z Ions", Guid = "A5E143C1-2770-45B3-8E06-9ED24348B834", Description = "Percentage of library spectrum intensity with z-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_z_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Z Ions Matched", Guid = "75571245-D03F-4A65-9D0D-67264D9D34BC", Description = "Percentage of matched library spectrum intensity with z-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_z_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Z Ions", Guid = "FDFAC2AB-B10D-41E3-956B-735936B01551", Description = "Number of library spectrum peaks with z-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_z_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Z Ions Matched", Guid = "0CD9E498-227A-49C7-A050-CA0E9C09677C", Description = "Number of matched library spectrum peaks with z-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_z_num_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "C Ions", Guid = "065A4D35-6BCF-4C64-8459-1BD0893DD7F9", Description = "Percentage of library spectrum intensity with c-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_c_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "C Ions Matched", Guid = "ED5CDA8E-6739-493E-A4A7-A57ADA53885E", Description = "Percentage of matched library spectrum intensity with c-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_c_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# C Ions", Guid = "A00C1689-3C11-406E-BB9D-C73639FA4576", Description = "Number of library spectrum peaks with c-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_c_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# C Ions Matched", Guid = "92E3B560-1CDF-445B-A7AC-3AC3184265FD", Description = "Number of matched library spectrum peaks with c-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_c_num_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "X Ions", Guid = "B2A78955-FC0F-41B5-A8C2-86DACE0710A2", Description = "Percentage of library spectrum intensity with x-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_x_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "X Ions Matched", Guid = "BF884158-6293-40DD-8B72-3B5460869B11", Description = "Percentage of matched library spectrum intensity with x-ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_x_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# X Ions", Guid = "7AA31531-C691-48FD-94C3-828C37F6D082", Description = "Number of library spectrum peaks with x-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_x_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# X Ions Matched", Guid = "62CCB286-30FB-4DA9-9830-B958ADA5E499", Description = "Number of matched library spectrum peaks with x-ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_x_num_matched;

        // Written under the key "internal".
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Internal Ions", Guid = "4C8A7E43-3CB7-40B7-9F96-1C072D43BF34", Description = "Percentage of library spectrum intensity with internal fragment annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_internal_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Internal Ions Matched", Guid = "4547A1CF-306C-491E-8B13-1A3503972116", Description = "Percentage of matched library spectrum intensity with internal fragment annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_internal_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Internal Ions", Guid = "904BCCA0-C90B-4256-8616-99BE85209D01", Description = "Number of library spectrum peaks with internal fragment annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_internal_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Internal Ions Matched", Guid = "85E8C8BD-CEEB-4204-AAC5-629F35C84C73", Description = "Number of matched library spectrum peaks with internal fragment annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_internal_num_matched;

        // Written under the key "precursor".
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Precursor Ions", Guid = "D94B794F-32F7-468F-8FB8-29F1C50B25C3", Description = "Percentage of library spectrum intensity with precursor ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_precursor_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Precursor Ions Matched", Guid = "91587A83-FDFB-4178-9566-A25B62805D37", Description = "Percentage of matched library spectrum intensity with precursor ion annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_precursor_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Precursor Ions", Guid = "3A8BB68F-E29A-4462-BD0A-088195C4D2A7", Description = "Number of library spectrum peaks with precursor ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_precursor_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Precursor Ions Matched", Guid = "987F79C1-EC2A-4309-933A-F942863966AA", Description = "Number of matched library spectrum peaks with precursor ion annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_precursor_num_matched;

        // Written under the key "other", the last key in the CommitResults ion loop.
        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Other Ions", Guid = "0A4C90F6-46D6-4F3D-B0C0-A91D7A7C1B4D", Description = "Percentage of library spectrum intensity with other annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_other_int;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "Other Ions Matched", Guid = "3FB41E9B-A4A0-4A92-BA6B-8B8B95C6A09B", Description = "Percentage of matched library spectrum intensity with other annotation", IsValidationFeature = true, FormatString = "P")]
        public Score anno_other_int_matched;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Other Ions", Guid = "FF4A7C6D-739E-4E79-B5C7-0A744C8398E5", Description = "Number of library spectrum peaks with other annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_other_num;

        [Score("http://thermo.magellan.com/owl/DataTypes/Psms", false, ScoreCategoryType.HigherIsBetter, DisplayName = "# Other Ions Matched", Guid = "430F33D2-03D1-4D89-AB26-7E0019A34E66", Description = "Number of matched library spectrum peaks with other annotation", IsValidationFeature = true, FormatString = "F0")]
        public Score anno_other_num_matched;

        #endregion Scores

        // This lock object is static, so the lock in OpenLibraries is shared by every instance of
        // this node in the process, not only by one workflow.
        public static object blockLibraryImporterThread = new object();

        // Built in OnNodeInitialized and only read after that: by query preprocessing, the decoy
        // generator, each MSAna search and the cache folder name.
        private SearchParameters parameters;
        // Maps a library ID to its name. OpenLibraries fills it only when it builds new databases;
        // otherwise GetPDLibraryName adds entries as hits become matches. The mirror plot export
        // iterates this map, so it covers only libraries that one of these two paths has named.
        private ConcurrentDictionary<int, string> openDiscovererLibraries = new ConcurrentDictionary<int, string>();
        // Resolves library IDs to library objects, both in GetPDLibraryName and in the reference
        // spectrum export.
        private SpectrumLibraryData spectrumLibraryData = new SpectrumLibraryData();

        // A bounded queue between the input tasks, which add preprocessed spectra, and
        // TargetDecoySearch, which takes them out in batches. It is created on the first
        // OnSpectraSentForSearch call and disposed in CleanupNode.
        private BlockingCollection<Spectrum> inputSpectrumQueue;

        // Only logged, at the end of OnAllSpectraSentForSearch.
        private int numberOfSentSpectra = 0;
        // Increased by the requested batch size at the end of each TargetDecoySearch.
        private int numberOfSearchedSpectra = 0;
        // A copy of SpectraPerBatch taken in OnNodeInitialized. BatchSearchLoop compares the queue
        // count against it, and the queue capacity is 20 times this value.
        private int maximumBatchSize;
        private ILogger log;

        // Holds the selection text, for example "75%", not a number.
        private string usedPercantageCores;

        // Values of SpectralLibraries. GetDatabaseNameString and OpenLibraries both read the first
        // entry, so at least one library has to be selected.
        private IEnumerable<PD.SpectrumLibrary> SpectrumLibraries;
        private FastaFile[] FastaDatabases;

        // True until the first OnSpectraSentForSearch call. That call clears it before any setup,
        // so setup runs at most once.
        private bool FirstSpectraSent = true;
        // OnAllSpectraSentForSearch sets this before it waits on the input tasks. BatchSearchLoop
        // reads it to decide when a partial batch may be searched.
        private bool AllSpectraSent = false;
        // True while OpenLibraries writes new database files. During that time CleanupNode
        // terminates the databases and removes the cache folder instead of only closing the
        // connections.
        private bool WritingLibraries;
        // Set only inside AbortNode, under the instance lock. Once it is true, further spectra are
        // ignored, and OnAllSpectraSentForSearch neither searches nor cleans up again.
        private bool NodeIsCompleted;

        // Holds one task per OnSpectraSentForSearch call. Both OnAllSpectraSentForSearch and
        // BatchSearchLoop wait on all of them before the final batch.
        private List<Task> InputTasks;
        // LibraryTask opens or builds the databases, and SearchTask runs BatchSearchLoop.
        // CommitTask holds the one commit in flight; each later commit waits for it before
        // replacing it.
        private Task LibraryTask;
        private Task SearchTask;
        private Task CommitTask;

        // Created in the constructor and disposed in CleanupNode, so each instance supports one
        // run. Every task started in this class gets its token, and AbortNode cancels it.
        private CancellationTokenSource tokenSource;

        //Databases for the search
        private SQLiteSpectrumAccessor queryDatabaseAccessor;
        // The cache folder for the current combination of libraries and parameters. OpenLibraries
        // sets it, and CleanupNode deletes it only while WritingLibraries is true.
        private string FullPathToLibrary;
        // Opened or built by OpenLibraries. PerformSearch passes it to the engine as the library
        // side of target searches.
        private SQLiteSpectrumAccessor targetDatabaseAccessor;
        // Null unless a decoy search is enabled. Otherwise it holds the decoy database generated
        // from the target one, or loaded from the cache.
        private SQLiteSpectrumAccessor decoyDatabaseAccessor;
        // Fetched on the first spectra. The consumer task in CommitResults uses it to rank and
        // filter each query's matches.
        private IPeptideSpectrumMatchService spectrumMatchService;
        // Fetched on the first spectra. It is used for protein mapping files, protein lookup and
        // the mirror plot export.
        private IReferenceSpectrumService referenceSpectrumService;

        // Maps a Unimod number to a host modification ID for modifications typed for any position.
        // CommitResults uses it for residues between the two termini.
        private Dictionary<int, int> uniModPep;
        // The same mapping for any-N-terminus modifications, read for index 0 of a matched
        // peptide.
        private Dictionary<int, int> uniModNterm;
        // The same mapping for any-C-terminus modifications, read for the last index of a matched
        // peptide.
        private Dictionary<int, int> uniModCterm;

        // Reads no parameters; their values are used only from OnNodeInitialized on. The
        // constructor resets the search stopwatch and the identified-peptide map that the base
        // class keeps.
        public AnaLibrarySearch()
            : base()
        {
            tokenSource = new CancellationTokenSource();
            StopWatchTotalSearchTime.Reset();
            m_identifiedPeptidesToSpectra.Clear();
        }

        #region Node+Parameter Initialization
        // Turns the parameter fields into one SearchParameters object. It also copies the core
        // share, the batch size, the libraries and the FASTA files into fields that the worker
        // tasks read later.
        public override void OnNodeInitialized()
        {
            base.OnNodeInitialized();

            // This fixes the number format for worker threads started afterwards, so decimal
            // parsing and formatting do not depend on the machine locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-GB");

            // The process-wide logger is initialized only once. RefreshLogger is then given a
            // logger for this node, and its result is kept in the instance field.
            if (!Logger.IsInitialized()) Logger.InitializeLogger(new PDLogger(this));
            log = Logger.RefreshLogger(new PDLogger(this));

            // The enum names must match the selection values "HCD" and "CID" exactly, or
            // Enum.Parse throws.
            MSAna.Core.MStype type = (MSAna.Core.MStype)Enum.Parse(typeof(MSAna.Core.MStype), AnnotationFragmentation.Value);

            // For example, a precursor tolerance of 10 ppm becomes a Tolerance of 10 with the
            // upper-cased unit text, and the default shadowing window of 0 Da sets noModification
            // to true. Annotation of middle fragments and proline middle fragments is turned off
            // here; no parameter controls it.
            parameters = new SearchParameters(
                precursorTol: new MSAna.Utils.Tolerance(PrecursorTolerance.Value.Tolerance, PrecursorTolerance.Value.Unit.ToString().ToUpper()),
                spectrumTol: new MSAna.Utils.Tolerance(FragmentTolerance.Value.Tolerance, FragmentTolerance.Value.Unit.ToString().ToUpper()),
                scoringIons: IonMethods.GetIonsFromList(SeriesScoring.Values, type).ToArray(),
                decoyType: DecoyMethod.Value,
                decoyIndex: ShiftNumber.Value,
                decoyCorrThreshold: CorrelationThreshold.Value,
                noModification: ShadowingWindow.Value.Tolerance.Equals(0.0),
                shadowingTolerance: new MSAna.Utils.Tolerance(ShadowingWindow.Value.Tolerance, ShadowingWindow.Value.Unit.ToString().ToUpper()),
                openSearch: OpenSearch.Value, openSearchLimitMods: OpenSearchAllowedModifications.Value,
                openSearchSimilarityThreshold: OpenSearchThreshold.Value,
                peaksPerSpectrum: PeaksPerQuerySpectrum.Value,
                removePrecursor: RemovePrecursor.Value, removeSmallIons: RemoveSmallIons.Value, removeUnannotated: RemoveUnannotated.Value,
                peakTransformation: PeakTransformation.Value,
                annotationIons: IonMethods.GetIonsFromList(SeriesAnnotation.Values, type).ToArray(),
                annotationNeutralLoss: AnnotationNeutralLoss.Value, annotationIsotope: AnnotationIsotope.Value,
                annotationType: type, annotation_annotateMiddle: false, annotation_annotateProlineMiddle: false);

            // The selection text, such as "50%", is stored as-is and converted later by GetRatio.
            usedPercantageCores = PercentageOfCoresUsed.Value;

            maximumBatchSize = SpectraPerBatch.Value;

            SpectrumLibraries = SpectralLibraries.Values;

            FastaDatabases = FastaFiles.Values;

            // These ion series toggles are hidden parameters. They are set from the scoring ions
            // so that later validation nodes see which series this search used.
            SetIonsSeriesParameters(parameters.ScoringIons);
        }

        // Builds the folder name from the first library name cut to 12 characters, the XOR of the
        // stable name hashes in hexadecimal, and the first 12 characters of the parameter hash,
        // joined by '_' and '-'. For example, one library named "ExampleLibraryA" whose hash is -1
        // gives "ExampleLibra_ffffffff-" followed by the parameter part.
        private string GetDatabaseNameString()
        {
            StringBuilder sb = new StringBuilder();

            // The hash XORs the per-name hashes, so the order of the selected libraries does not
            // change the folder name, but two libraries with equal names cancel each other out to
            // zero. First() and Aggregate both throw when no library is selected, which the
            // required parameter is meant to prevent.
            var hash = SpectrumLibraries.Select(item => GetStableHashCode(item.LibraryName)).Aggregate((total, nextCode) => total ^ nextCode);
            string lib = SpectrumLibraries.First().LibraryName;
            // The folder name keeps at most the first 12 characters of the first library name;
            // uniqueness comes from the hash parts that follow, not from this prefix.
            sb.Append(lib.Length <= 12 ? lib : lib.Substring(0, 12));
            sb.Append('_');
            // Convert.ToString with base 16 writes a negative int in two's complement. So -1
            // becomes "ffffffff", and no minus sign enters the folder name.
            sb.Append(Convert.ToString(hash, 16));
            sb.Append('-');
            // The parameter hash makes a change in any search or decoy setting point to a new
            // folder, so a cached library built with other settings is never reused.
            sb.Append(parameters.GetCryptoHash().Substring(0, 12));
            return sb.ToString();
        }

        // A hand-rolled hash is used because string.GetHashCode is randomized per process in .NET,
        // and the cached database folder name has to be the same across runs. A null name hashes
        // like an empty string and returns the seed 23.
        private static int GetStableHashCode(string text)
        {
            // Worked through: "A" gives 23 × 31 + 65 = 778, and "AB" gives 778 × 31 + 66 = 24184.
            unchecked
            {
                int hash = 23;
                foreach (char c in text ?? string.Empty)
                {
                    // Unchecked arithmetic lets the value wrap on overflow instead of throwing, so
                    // long names still produce a deterministic result.
                    hash = hash * 31 + c;
                }
                return hash;
            }
        }

        // Turns on the toggle for each ion in the scoring array and never turns one off. If the
        // array holds only y and b, UseIonsY, UseNLIonsY, UseIonsB and UseNLIonsB become true, and
        // the other six keep their values.
        private void SetIonsSeriesParameters(IEnumerable<Ion> scoringIons)
        {
            if (scoringIons.Contains(Ion.a))
            {
                UseIonsA.Value = true;
                UseNLIonsA.Value = true;
            }
            if (scoringIons.Contains(Ion.b))
            {
                UseIonsB.Value = true;
                UseNLIonsB.Value = true;
            }
            if (scoringIons.Contains(Ion.c))
            {
                UseIonsC.Value = true;
            }
            if (scoringIons.Contains(Ion.x))
            {
                UseIonsX.Value = true;
            }
            if (scoringIons.Contains(Ion.y))
            {
                UseIonsY.Value = true;
                UseNLIonsY.Value = true;
            }
            if (scoringIons.Contains(Ion.z))
            {
                UseIonsZ.Value = true;
                UseNLIonsZ.Value = true;
            }

            // Runs after the toggles are set, with the fragment tolerance and the selected
            // libraries.
            base.SetIonSeriesParameterForUsedLibrary(FragmentTolerance.Value, SpectralLibraries.Values);
        }

        // Reads the slots in a fixed order, DynMod_1 to DynMod_20 and then the N- and C-terminal
        // slots. Each usable slot adds one Modification. The order matters for the Unimod maps,
        // where the first entry for a number wins.
        private List<Modification> ParseDynamicModifications()
        {
            var dynamicModifications = new List<Modification>();
            AddModificationToSearch(DynMod_1.Modification, DynMod_1.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_2.Modification, DynMod_2.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_3.Modification, DynMod_3.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_4.Modification, DynMod_4.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_5.Modification, DynMod_5.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_6.Modification, DynMod_6.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_7.Modification, DynMod_7.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_8.Modification, DynMod_8.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_9.Modification, DynMod_9.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_10.Modification, DynMod_10.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_11.Modification, DynMod_11.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_12.Modification, DynMod_12.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_13.Modification, DynMod_13.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_14.Modification, DynMod_14.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_15.Modification, DynMod_15.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_16.Modification, DynMod_16.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_17.Modification, DynMod_17.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_18.Modification, DynMod_18.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_19.Modification, DynMod_19.Acids, dynamicModifications);
            AddModificationToSearch(DynMod_20.Modification, DynMod_20.Acids, dynamicModifications);
            AddModificationToSearch(DynNMod.Modification, DynNMod.Acids, dynamicModifications);
            AddModificationToSearch(DynCMod.Modification, DynCMod.Acids, dynamicModifications);
            return dynamicModifications;
        }

        // Follows the same pattern as ParseDynamicModifications for the three residue slots and
        // the two terminal slots.
        private List<Modification> ParseStaticModifications()
        {
            var staticModifications = new List<Modification>();
            AddModificationToSearch(StatMod_1.Modification, StatMod_1.Acids, staticModifications);
            AddModificationToSearch(StatMod_2.Modification, StatMod_2.Acids, staticModifications);
            AddModificationToSearch(StatMod_3.Modification, StatMod_3.Acids, staticModifications);
            AddModificationToSearch(StatNMod.Modification, StatNMod.Acids, staticModifications);
            AddModificationToSearch(StatCMod.Modification, StatCMod.Acids, staticModifications);
            return staticModifications;
        }
        // The dictionaries are rebuilt on every call. They map Unimod IDs to PD modification IDs
        // by position, and CommitResults uses them to translate search results back.
        private List<Modification> ImportDiscovererModifications()
        {
            // Starts with an empty list and fresh Unimod maps. AddModificationToSearch writes into
            // these maps, so this method has to run before the user slots are parsed. If it ran
            // later, it would discard their entries. If it never ran, the maps would be null.
            var discovererModifications = new List<Modification>();
            uniModPep = new Dictionary<int, int>();
            uniModNterm = new Dictionary<int, int>();
            uniModCterm = new Dictionary<int, int>();

            // Every host modification goes through with no limit sites, so all of its target
            // residues are kept.
            foreach (var discModification in ProcessingServices.AminoAcidModificationService.GetAllModifications())
            {
                AddModificationToSearch(discModification, null, discovererModifications);
            }
            return discovererModifications;
        }

        // Turns one host modification into a search Modification. If its Unimod number is new for
        // its position type, it records the host ID in the matching map. Limit sites, when given,
        // filter the target residues by one-letter code. An accession of -1 passes the check, so
        // every modification that converts to -1 shares the map key -1, and only the first one
        // keeps it.
        private void AddModificationToSearch(AminoAcidModificationDO pdmod, AminoAcidDO[] limitSites, List<Modification> mods)
        {
            // ID -1 marks an unset modification slot, so it is skipped. Unimod values below -1 are
            // also skipped.
            if (pdmod == null || pdmod.ID == -1) return;
            int unimod = (int)pdmod.UnimodAccession;
            if (unimod < -1) return;
            int existingPDmod;
            MSAna.Utils.Modification.ModPosition position;
            // Each position type writes only to its own map. So the same Unimod number can map to
            // different host IDs at the N-terminus, at the C-terminus and on residues.
            if (pdmod.PositionType == AminoAcidModificationPositionType.Any_N_Terminus)
            {
                position = MSAna.Utils.Modification.ModPosition.NTerm;
                // If several PD modifications share a Unimod ID, the first one registered wins.
                // ImportDiscovererModifications runs first, so the global list takes priority over
                // the user's slots.
                if (!uniModNterm.TryGetValue(unimod, out existingPDmod))
                {
                    uniModNterm.Add(unimod, pdmod.ID);
                }
            }
            else if (pdmod.PositionType == AminoAcidModificationPositionType.Any_C_Terminus)
            {
                position = MSAna.Utils.Modification.ModPosition.CTerm;
                if (!uniModCterm.TryGetValue(unimod, out existingPDmod))
                {
                    uniModCterm.Add(unimod, pdmod.ID);
                }
            }
            else if (pdmod.PositionType == AminoAcidModificationPositionType.Any_Position)
            {
                position = MSAna.Utils.Modification.ModPosition.Any;
                if (!uniModPep.TryGetValue(unimod, out existingPDmod))
                {
                    uniModPep.Add(unimod, pdmod.ID);
                }
            }
            else
            {
                // Position types other than any-position or any-terminus are ignored, so they
                // never enter the search or the Unimod maps.
                return;
            }

            //check limitation sites
            bool limited = limitSites != null;
            // Stays empty when no limit is given. The loop below reads it only when limited is
            // true.
            char[] limitSitesChars = new char[0];
            if (limited)
            {
                limitSitesChars = new char[limitSites.Length];
                for (int i = 0; i < limitSitesChars.Length; i++)
                {
                    limitSitesChars[i] = limitSites[i].OneLetterCode;
                }
            }
            // A set, so a residue listed twice among the targets is stored once.
            var aasites = new HashSet<MSAna.Utils.Modification.ModSite>();
            // A modification with no target residues may sit on any residue.
            if (pdmod.ModificationTargets.Count() < 1)
            {
                aasites.Add(MSAna.Utils.Modification.ModSite.ANY);
            }
            else
            {
                foreach (AminoAcidModificationTarget aa in pdmod.ModificationTargets)
                {
                    if (limited)
                    {
                        //continue if not in limit sites
                        bool found = false;
                        char aachar = aa.AminoAcid.OneLetterCode;
                        for (int j = 0; j < limitSitesChars.Length; j++)
                        {
                            if (aachar == limitSitesChars[j])
                            {
                                found = true;
                                break;
                            }
                        }
                        // A target residue outside the user's chosen acids is dropped. If none
                        // remain, the modification is still added with an empty site set.
                        if (!found) continue;
                    }
                    aasites.Add(MSAna.Utils.Modification.SiteFromChar(aa.AminoAcid.OneLetterCode));
                }
            }

            // The monoisotopic mass delta becomes the modification's mass. ParserMGF matches
            // sequence deltas against these masses within ±0.01 once they are registered.
            Modification mod = new Modification(
                unimod, pdmod.Name, pdmod.DeltaMonoisotopicMass, position, aasites);
            mods.Add(mod);
        }

        // Rebuilds the Unimod maps for this instance on every call, whatever the state of
        // AvailableModifications.
        private void SetupModifications()
        {
            List<Modification> fin = ImportDiscovererModifications();

            List<Modification> fin_dyn = ParseDynamicModifications();

            List<Modification> fin_stat = ParseStaticModifications();

            // Modifications are set up only once per process, so later nodes that use other
            // modification settings do not change them. The static list is built but not passed
            // on.
            if (!AvailableModifications.IsInitialized())
            {
                // ParserMGF builds its sorted delta set from AvailableModifications once, when
                // that class is first used. Only modifications registered before that point reach
                // its delta lookup.
                AvailableModifications.InitializeModifications(fin, fin_dyn);
            }
        }

        #endregion Node+Parameter Initialization

        #region Pipeline (Start/Run/Cleanup)

        // Called once, from the first OnSpectraSentForSearch, after the queue and the input task
        // list exist. It logs the version, starts the total-time stopwatch, sets up modifications
        // and launches the two long-running tasks.
        private void StartNode()
        {
            // Show node version
            string versionString = "Starting MS Ana Spectral Library Search";
            // Produces text such as " v1.2" from the node's main and minor version.
            versionString += " v" + ProcessingNodeInfo.MainVersion.ToString() + "." + ProcessingNodeInfo.MinorVersion.ToString();

            log.Info(versionString);

            // The total search time therefore starts at the first spectra, not at initialization.
            StopWatchTotalSearchTime.Start();

            // Runs before both tasks start, so the Unimod maps exist before any commit reads them.
            SetupModifications();

            // The library task and the search loop start together. TargetDecoySearch waits on
            // LibraryTask before searching, so query preprocessing for the first batch overlaps
            // with library loading.
            LibraryTask = Task.Factory.StartNew(() => { OpenLibraries(tokenSource.Token); }, tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            SearchTask = Task.Factory.StartNew(() => { BatchSearchLoop(); }, tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        // Called by the host with each collection of spectra to search. The first call also
        // fetches services, creates the bounded queue and starts the library and search tasks.
        // Every call then adds the collection size to the sent count and starts one input task for
        // it. After AbortNode has marked the node complete, calls return before counting.
        protected override void OnSpectraSentForSearch(IProcessingNode sender, MassSpectrumCollection spectraSent)
        {
            try
            {
                // The first call sets up the services, the bounded queue and the worker tasks.
                // Later calls only queue more spectra, and once the node has aborted they are
                // ignored.
                if (FirstSpectraSent)
                {
                    // Cleared before the setup steps, so a failed setup is not tried again.
                    // AbortNode then marks the node complete, and later calls return early.
                    FirstSpectraSent = false;

                    // The modification service is initialized before the match services are
                    // fetched and before any commit uses them.
                    ProcessingServices.Get<IPeptideAndProteinModificationService>()
                                          .Initialize();

                    spectrumMatchService = ProcessingServices
                                              .Get<IPeptideSpectrumMatchService>(true);

                    referenceSpectrumService = ProcessingServices
                                              .Get<IReferenceSpectrumService>(true);

                    // The queue holds up to 20 batches, for example 200,000 spectra with the
                    // default batch size of 10,000. After that, Add blocks the input tasks until
                    // the search loop takes a batch.
                    inputSpectrumQueue = new BlockingCollection<Spectrum>(maximumBatchSize * 20);

                    // Created before StartNode, so BatchSearchLoop never finds a null list when it
                    // waits on it.
                    InputTasks = new List<Task>();

                    // Called only after the queue exists, since BatchSearchLoop reads its Count on
                    // its first pass.
                    StartNode();
                }
                else if (NodeIsCompleted)
                {
                    return;
                }

                // The counter counts MassSpectrum objects as sent, not the per-precursor Spectrum
                // entries the queue holds, so the two counts can differ.
                numberOfSentSpectra += spectraSent.Count;

                // Each incoming collection is preprocessed on its own task. The tasks are kept so
                // that the end of input can wait for all of them before the queue is closed.
                InputTasks.Add(Task.Factory.StartNew(() => { AddInputSpectra(spectraSent, tokenSource.Token); }, tokenSource.Token, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default));
            }
            catch (Exception ex)
            {
                // AbortNode throws, so after the cleanup the host's call ends with an exception.
                AbortNode(ex);
            }
        }

        // Runs on one input task per incoming collection and spreads the collection's spectra over
        // a parallel loop. Add blocks while the queue is at capacity, which holds back input until
        // the search loop takes a batch out. For example, a spectrum with two precursor candidates
        // at charges 2 and 3 adds two queue entries with the same spectrum ID and scan.
        private void AddInputSpectra(MassSpectrumCollection spectra, CancellationToken token)
        {
            Parallel.ForEach(spectra, (MassSpectrum spectrum, ParallelLoopState state) =>
            {
                if (token.IsCancellationRequested)
                {
                    // Break stops new iterations from starting, but iterations already running
                    // still finish and may still add to the queue.
                    state.Break();
                    return;
                }

                // A spectrum with several monoisotopic precursor candidates becomes one query per
                // candidate, all sharing the same spectrum ID.
                foreach (var precursor in spectrum.Precursor.MonoisotopicPeakCentroids)
                {
                    // GetSpectrumFromMassSpectrum builds a new Spectrum for each candidate, so
                    // each copy is preprocessed on its own.
                    var spec = GetSpectrumFromMassSpectrum(spectrum, precursor);
                    // Entries that fail SpectrumIsValid are dropped before preprocessing. They
                    // never reach the queue and are not counted anywhere.
                    if (SQLiteSpectrumAccessor.SpectrumIsValid(spec))
                    {
                        // Preprocessing happens here, on the input side, so queued spectra are
                        // already in the form that TargetDecoySearch stores in the query database.
                        spec = SpectrumProcessingTools.preprocessSpectrum(spec, parameters);
                        inputSpectrumQueue.Add(spec);
                    }
                }
            });
        }

        // A lazy counterpart of AddInputSpectra: nothing runs until the caller enumerates it. Each
        // precursor candidate with charge 12 or less yields one spectrum, which is preprocessed
        // only when processSpectra is true. The caller's enumeration order is the collection
        // order.
        public IEnumerable<Spectrum> GetSpectraFromMassSpectrumCollection(MassSpectrumCollection spectrumCollection, bool processSpectra)
        {
            foreach (MassSpectrum currentSpectrum in spectrumCollection)
            {
                foreach (var precursor in currentSpectrum.Precursor.MonoisotopicPeakCentroids)
                {
                    // Precursors with a charge above 12 are skipped here. AddInputSpectra applies
                    // no such limit and relies on SpectrumIsValid instead.
                    if (precursor.Charge > 12) continue;
                    var spec = GetSpectrumFromMassSpectrum(currentSpectrum, precursor);
                    if (processSpectra)
                    {
                        spec = SpectrumProcessingTools.preprocessSpectrum(spec, parameters);
                    }
                    yield return spec;
                }
            }
        }

        // Called by the host once all spectra are sent. It blocks until the last batch has been
        // searched and committed and then cleans up. Any failure on the way goes to AbortNode.
        protected override void OnAllSpectraSentForSearch()
        {
            try
            {
                // Without any spectra sent, nothing was started and there is nothing to search.
                if (NodeIsCompleted || InputTasks == null)
                {
                    return;
                }

                // Set before the wait on the input tasks, so BatchSearchLoop may already see it
                // while spectra are still being added. That loop waits on the tasks again for this
                // reason.
                AllSpectraSent = true;

                // All input tasks must finish before CompleteAdding; if the queue closed earlier,
                // a late Add would throw InvalidOperationException.
                Task.WaitAll(InputTasks.ToArray());

                // Once adding is complete, GetConsumingEnumerable in the search loop ends when the
                // queue runs empty instead of blocking forever.
                inputSpectrumQueue.CompleteAdding();

                // If the library task failed, Wait rethrows its failure, wrapped in an
                // AggregateException, into the catch below.
                LibraryTask.Wait();

                log.Temp("Processing  ...");

                // SearchTask ends only after its final commit. Returning from this wait therefore
                // means all batches have been persisted.
                SearchTask.Wait();
            }
            catch (Exception ex)
            {
                // When a worker has already aborted, NodeIsCompleted is true and this AbortNode
                // returns without throwing. The host call then ends normally, and the finally
                // block skips cleanup.
                AbortNode(ex);
            }
            finally
            {
                // Logs the MassSpectrum count from OnSpectraSentForSearch, also when the search
                // was aborted.
                log.Info($"Finished searching {numberOfSentSpectra} spectra total.");
                // AbortNode has already cleaned up when it set NodeIsCompleted; this check
                // prevents a second dispose of the queue and the token source.
                if (!NodeIsCompleted)
                {
                    CleanupNode();
                }
            }
        }

        // The shared failure path for the host calls, the library task, the search loop and the
        // commit chain. It closes the queue, cancels all tasks, logs the error, cleans up and then
        // throws.
        private void AbortNode(Exception ex)
        {
            // The early return and the flag under the lock keep the cleanup at most once, even
            // when the library, search and input paths fail at the same time.
            if (NodeIsCompleted)
            {
                return;
            }
            // Locks on the instance, so only failure paths of this node instance are serialized
            // here.
            lock (this)
            {
                // Checked again under the lock, so a second failing path does not clean up again.
                if (NodeIsCompleted)
                {
                    return;
                }
                // Set before cleanup, so both host callbacks treat the node as finished even if
                // CleanupNode itself throws.
                NodeIsCompleted = true;
                //Terminate addInputSpectra
                inputSpectrumQueue?.CompleteAdding();
                // Cancelled after the queue is closed. Tasks that check the token stop, and any
                // further Add throws because the queue no longer accepts items.
                tokenSource.Cancel();
                log.Error(ex.Message);
                log.Debug(ex.StackTrace);
                CleanupNode();
                // Rethrowing makes the host see the node as failed. Callers that catch it, such as
                // the search loop, end their own work after this point.
                throw new Exception($"Node did not run to conclusion.");
            }
        }

        // Releases everything this node opened. The query database is only closed. The target and
        // decoy databases are terminated instead of closed when they were still being written.
        private void CleanupNode()
        {
            if (inputSpectrumQueue != null)
            {
                inputSpectrumQueue.Dispose();
            }

            if (queryDatabaseAccessor != null)
            {
                // Only closes the current batch's query database. TargetDecoySearch itself
                // terminates that database at the end of each batch.
                queryDatabaseAccessor.CloseConnection();
            }
            if (targetDatabaseAccessor != null)
            {
                if (WritingLibraries)
                    targetDatabaseAccessor.TerminateDatabase();
                else
                    targetDatabaseAccessor.CloseConnection();
            }
            if (decoyDatabaseAccessor != null)
            {
                if (WritingLibraries)
                    decoyDatabaseAccessor.TerminateDatabase();
                else
                    decoyDatabaseAccessor.CloseConnection();
            }
            // The cache folder is removed only while it was still being written. Completed caches
            // are kept for reuse by later runs.
            if (WritingLibraries)
            {
                Directory.Delete(FullPathToLibrary);
            }

            // Stops the total-time stopwatch started in StartNode.
            StopWatchTotalSearchTime.Stop();

            // A disposed token source cannot be used again, so a node instance cannot run a second
            // time.
            tokenSource.Dispose();
        }

        #endregion Pipeline (Start/Run/Cleanup)

        #region Search execution

        // Runs on SearchTask until all spectra are searched. For example, with a batch size of
        // 10,000 and 25,000 queued spectra after all input is sent, it searches 10,000, then
        // 10,000, then the 5,000 left over as the final batch.
        private void BatchSearchLoop()
        {
            try
            {
                bool loop = true;
                while (loop)
                {
                    // The loop polls the queue every few seconds rather than being signaled, so a
                    // full batch can wait up to about 7 seconds before its search starts.
                    Task.Delay(5000).Wait();
                    // A cancelled run returns here without waiting for the last commit.
                    if (tokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    // Full batches are taken as soon as they are ready. A partial remainder is
                    // searched only after all input has been sent and every input task has ended.
                    if (inputSpectrumQueue.Count >= maximumBatchSize)
                    {
                        // A full batch is searched before input ends. Batches never overlap,
                        // because each one runs to the end of TargetDecoySearch on this task
                        // before the next pass.
                        TargetDecoySearch(maximumBatchSize);
                    }
                    else if (AllSpectraSent)
                    {
                        // Cleared first, so this pass is the last one whatever the final batch
                        // holds.
                        loop = false;

                        // Needed because AllSpectraSent is set before OnAllSpectraSentForSearch
                        // waits on these tasks. Waiting here makes the Count read next include
                        // every spectrum those tasks add.
                        Task.WaitAll(InputTasks.ToArray());

                        // The last batch may be empty when the count was an exact multiple of the
                        // batch size; it still runs through TargetDecoySearch.
                        TargetDecoySearch(inputSpectrumQueue.Count);
                    }
                    // A second pause after each pass, on top of the one at the top of the loop.
                    Task.Delay(2000).Wait();
                }
            }
            catch (Exception ex)
            {
                // When AbortNode throws, the exception leaves the loop task, and the final commit
                // wait below is skipped.
                AbortNode(ex);
            }

            // Reached after the last batch. The wait makes SearchTask, and with it
            // OnAllSpectraSentForSearch, end only after that batch's last commit.
            log.Temp("Sending results ...");
            //End the last task 
            CommitTask.Wait();
        }

        // Searches one batch. It fills a new query database from the queue, waits for the
        // libraries, searches the target and, if enabled, the decoy, chains the commits on
        // CommitTask and terminates the query database. Taking spectra out first lets input tasks
        // blocked on a full queue go on while the libraries are still loading.
        private void TargetDecoySearch(int batchSize)
        {
            //Pre-Process spectra
            log.Temp("Pre-processing query spectra ...");
            if (ForceInMemory.Value)
            {
                // An empty path gives an in-memory query database. Otherwise a file in the node
                // scratch folder is used, which saves RAM at the cost of disk I/O.
                queryDatabaseAccessor = new SQLiteSpectrumAccessor(null, "");
            }
            else
            {
                // The same file path is used for every batch. The previous batch's database was
                // terminated at the end of its own TargetDecoySearch, before this one is created.
                queryDatabaseAccessor = new SQLiteSpectrumAccessor(null, Path.Combine(NodeScratchDirectory, "msana_query"));
            }
            // Take(batchSize) on the consuming enumerable removes exactly that many spectra from
            // the queue, or fewer if adding has completed and the queue runs empty.
            queryDatabaseAccessor.AddNewProcessedSpectra(inputSpectrumQueue.GetConsumingEnumerable().Take(batchSize).ToList(), parameters);

            // The search cannot start until the target and decoy libraries are open or built.
            LibraryTask.Wait();

            // Logs how many spectra the query database actually holds, which can differ from
            // batchSize.
            log.Temp($"Starting target search on {queryDatabaseAccessor.GetNumberOfEntries()} spectra");
            //Perform Target Search
            List<Result> resultTarget = PerformSearch(queryDatabaseAccessor, false);

            // Only one commit runs at a time. The previous batch's results must be written before
            // this batch's target results start committing, because they share the result store.
            if (CommitTask != null)
            {
                log.Temp("Commiting results ...");
                // A failed previous commit rethrows here. That ends this batch and reaches
                // AbortNode through BatchSearchLoop.
                CommitTask.Wait();
            }

            // The target commit runs in the background while the decoy search runs on the same
            // query database.
            CommitTask = Task.Factory.StartNew(() => { CommitResults(resultTarget, false); }, tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // The decoy search uses the same query database, while the target commit may still be
            // running.
            if (DecoySearch.Value || ForceDecoySearch.Value)
            {
                log.Temp($"Starting decoy search on {queryDatabaseAccessor.GetNumberOfEntries()} spectra");
                //Perform Decoy Search
                List<Result> resultDecoy = PerformSearch(queryDatabaseAccessor, true);

                log.Temp("Commiting results ...");
                // The decoy commit waits for the same batch's target commit, so within one batch
                // the target matches are written first.
                CommitTask.Wait();
                CommitTask = Task.Factory.StartNew(() => { CommitResults(resultDecoy, true); }, tokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            // This adds the requested batch size, not the number of spectra actually taken, so a
            // short final batch may be over-counted.
            numberOfSearchedSpectra += batchSize;

            // The commits still running do not need this database, because CommitResults only
            // receives the result lists.
            if (queryDatabaseAccessor != null)
            {
                queryDatabaseAccessor.TerminateDatabase();
            }
        }

        // Creates a new MSAna engine for each search, with the decoy or target database as the
        // library side and the shared cancellation token. Search is read fully into a list before
        // any commit starts.
        private List<Result> PerformSearch(SQLiteSpectrumAccessor queryDatabaseAccessor, bool isDecoySearch)
        {
            // The percentage string, such as "75%", becomes 0.75 and limits how many cores the
            // search engine uses.
            var usedCoresRatio = GetRatio(usedPercantageCores);
            var msana = new MSAna.Core.MSAna(queryDatabaseAccessor, isDecoySearch ? decoyDatabaseAccessor : targetDatabaseAccessor, parameters, tokenSource.Token, usedCoresRatio);
            var results = msana.Search().ToList();
            return results;
        }

        // Turns one search's results into host peptide matches and persists them. It then maps
        // proteins per library, writes reference spectra if asked, and stores four custom fields
        // per match. A parallel loop builds the matches per query result, and a single consumer
        // task ranks, filters and collects them.
        private void CommitResults(IEnumerable<Result> searchResults, bool isDecoySearch)
        {
            // All four maps are keyed by PSM ID and written concurrently from the parallel loop,
            // which is why they are concurrent dictionaries. They feed the protein mapping, the
            // reference spectrum export and the custom fields.
            ConcurrentDictionary<int, int> searchSpaceDict = new ConcurrentDictionary<int, int>();
            ConcurrentDictionary<int, string> libraryFileDict = new ConcurrentDictionary<int, string>();
            ConcurrentDictionary<int, long> libraryScanDict = new ConcurrentDictionary<int, long>();
            ConcurrentDictionary<int, bool> syntheticLabelDict = new ConcurrentDictionary<int, bool>();

            PeptideSpectrumMatchesCollection allPeptideSpectrumMatches = new PeptideSpectrumMatchesCollection();

            // The ranking and filtering calls and the collection Add run on this single consumer
            // task, so they are never called from the parallel loop at the same time.
            var psmSortCollection = new BlockingCollection<PeptideSpectrumMatches>();
            // Started before the parallel loop, so matches are ranked while others are still being
            // built.
            var processorPSMSort = Task.Factory.StartNew(() =>
            {
                foreach (PeptideSpectrumMatches newPsm in psmSortCollection.GetConsumingEnumerable())
                {
                    spectrumMatchService.CalculateAndAssignRanksAndDeltaScores(MainPsmScore, newPsm);
                    spectrumMatchService.ApplyDeltaCnAndRankFilter(this, newPsm);
                    allPeptideSpectrumMatches.Add(newPsm);
                }
            }, tokenSource.Token, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);

            ParallelOptions pa = new ParallelOptions();
            // Example: with 8 processors at "25%", Floor(8 × 0.25) gives 2 threads. The value is
            // never lower than 1, even when the product is below 1.
            pa.MaxDegreeOfParallelism = Math.Max(1, Convert.ToInt32(Math.Floor(Environment.ProcessorCount * GetRatio(usedPercantageCores))));

            log.Temp("Creating peptide hits ...");

            // Runs one iteration per query result. Each iteration builds a PeptideSpectrumMatches
            // for that query and hands it to the consumer.
            Parallel.ForEach(searchResults, pa, (result, state) =>
            {
                // On cancellation, the current result is still processed, because there is no
                // return after Break.
                if (tokenSource.IsCancellationRequested)
                {
                    state.Break();
                }

                // The rank restarts at 1 for each query and goes up once per distinct score, not
                // once per hit.
                int searchEngineRank = 1;

                // The query spectrum ID must be an integer written as text. int.Parse throws
                // otherwise, which ends the parallel loop with an AggregateException.
                PeptideSpectrumMatches peptidematches = new PeptideSpectrumMatches(int.Parse(result.QuerySpectrumID), result.SearchSpace);

                // The scores are walked from highest to lowest, assuming the Keys are in ascending
                // order. All hits with the same score share one rank.
                foreach (double score in result.Scores.Keys.Reverse())
                {
                    //foreach match
                    foreach (int hit in result.Scores[score])
                    {
                        //create PSM object
                        string sequence = ChemicalUtils.FormatPeptideSequence(result.Peptides[hit], false);
                        // Library and matched peak counts are cast to short here. The
                        // modifications are attached to the returned match further down.
                        PeptideMatch psm = ProcessingServices.Get<IPeptideSpectrumMatchService>(true).CreatePeptideMatch(sequence, (short)result.LibraryPeaks[hit], (short)result.MatchedPeaks[hit], result.MissedCleavages[hit]);
                        psm.SearchEngineRank = searchEngineRank;

                        // LibFiles holds a library ID for each hit. The name resolved here is what
                        // groups hits by library, both for proteins and for reference spectra.
                        string libraryFilename = GetPDLibraryName(result.LibFiles[hit]);
                        // The library scan is the reference spectrum ID used for the protein
                        // lookup and the mirror plot export.
                        long libraryScan = result.LibScans[hit];
                        bool syntheticLabel = result.IsSynthetic[hit];

                        // The PSM ID is the key that joins every custom field dictionary and the
                        // protein mapping below back to the stored match.
                        searchSpaceDict[psm.Id] = result.SearchSpace;
                        libraryFileDict[psm.Id] = libraryFilename;
                        libraryScanDict[psm.Id] = libraryScan;
                        syntheticLabelDict[psm.Id] = syntheticLabel;

                        // The delta score starts at 0 here and is set later by
                        // CalculateAndAssignRanksAndDeltaScores on the consumer task.
                        psm.DeltaScore = 0;
                        // Stored under the score that keys this group of hits, so every hit in the
                        // group gets the same value.
                        psm.AddScore(nameof(AnaScore), score);

                        //create additional scores
                        psm.AddScore(nameof(pMatch), result.pA[hit]);
                        psm.AddScore(nameof(pRanks_relative), result.pKT[hit]);
                        psm.AddScore(nameof(pRanks_total), result.pLOT[hit]);
                        psm.AddScore(nameof(qIntensity), result.rInt[hit]);
                        psm.AddScore(nameof(matchIntensityQ), result.MatchedQueryIntensity[hit]);
                        psm.AddScore(nameof(matchIntensityL), result.MatchedLibraryIntensity[hit]);
                        psm.AddScore(nameof(matchedPeaks), (double)result.MatchedPeaks[hit]);
                        psm.AddScore(nameof(peaksQuery), (double)result.QueryPeaks[hit]);
                        psm.AddScore(nameof(peaksLibrary), (double)result.LibraryPeaks[hit]);

                        // These keys must match the anno_* score field names. AddScore is called
                        // with the built string, so a key with no matching Score field does not
                        // line up with any declared score.
                        string[] ionTypes = new string[] { "total", "score", "y", "b", "a", "z", "c", "x", "internal", "precursor", "other" };

                        foreach (string key in ionTypes)
                        {
                            // For the key "y", this writes anno_y_int from the ratio key "y" and
                            // anno_y_int_matched from "y_match". The next two lines do the same
                            // for the counts.
                            psm.AddScore($"anno_{key}_int", result.AnnoScoresRatios[hit][key]);
                            psm.AddScore($"anno_{key}_int_matched", result.AnnoScoresRatios[hit][key + "_match"]);
                            psm.AddScore($"anno_{key}_num", (double)result.AnnoScoresNumbers[hit][key]);
                            psm.AddScore($"anno_{key}_num_matched", (double)result.AnnoScoresNumbers[hit][key + "_match"]);
                        }

                        // Modifications come from the peptide array itself. Each PeptideAcid may
                        // carry several, and each one becomes a terminal or residue modification
                        // on the match.
                        PeptideAcid[] peparr = result.Peptides[hit];
                        for (int i = 0; i < peparr.Length; ++i)
                        {
                            if (peparr[i].HasModification())
                            {
                                foreach (Modification msmod in peparr[i].Modifications)
                                {
                                    var position = 0;
                                    int uni = msmod.Unimod;
                                    int PDmod = -1;
                                    // Index 0 of the peptide array is the N-terminus and the last
                                    // index is the C-terminus. Residue positions are therefore
                                    // shifted down by one for the PD modification, which is
                                    // 0-based.
                                    if (i == 0)
                                    {
                                        // A terminal modification whose Unimod number is not in
                                        // uniModNterm is left off the match without error. The
                                        // C-terminal branch below does the same with uniModCterm.
                                        if (uniModNterm.TryGetValue(uni, out PDmod))
                                        {
                                            PeptideTerminalModification residue = new PeptideTerminalModification(PDmod, AminoAcidModificationPositionType.Any_N_Terminus);
                                            psm.AddTerminalModification(residue);
                                        }
                                    }
                                    else if (i == peparr.Length - 1)
                                    {
                                        if (uniModCterm.TryGetValue(uni, out PDmod))
                                        {
                                            PeptideTerminalModification residue = new PeptideTerminalModification(PDmod, AminoAcidModificationPositionType.Any_C_Terminus);
                                            psm.AddTerminalModification(residue);
                                        }
                                    }
                                    else
                                    {
                                        // Unlike the terminal lookups, this indexer throws
                                        // KeyNotFoundException when a residue Unimod ID is not
                                        // registered in uniModPep.
                                        PDmod = uniModPep[uni];
                                        // For "<", "P", "E", "P", ">" with a modification on E at
                                        // i = 2, the host position is 1.
                                        position = i - 1;
                                        PeptideModification residue = new PeptideModification(PDmod, position, false);
                                        psm.AddModification(residue);
                                    }
                                }
                            }
                        }
                        peptidematches.AddMatch(psm);
                    }
                    // Example with ShowTopRanks of 2 and scores 0.9, 0.9, 0.7 and 0.5: both 0.9
                    // hits share rank 1 and 0.7 gets rank 2. The rank then becomes 3, and the loop
                    // stops before 0.5.
                    searchEngineRank++;
                    // Once the rank passes ShowTopRanks, the remaining lower scores are dropped. A
                    // value of 0 would mean no limit, although the parameter's minimum is 1.
                    if (ShowTopRanks.Value != 0 && searchEngineRank > ShowTopRanks.Value)
                    {
                        break;
                    }
                }

                // Handed to the consumer even when no hit passed, so every query result produces
                // one PeptideSpectrumMatches.
                psmSortCollection.Add(peptidematches);
                return;
            });

            // Closing the collection lets the consumer loop end; waiting then makes sure all
            // matches are in the collection before they are persisted.
            psmSortCollection.CompleteAdding();
            processorPSMSort.Wait();

            // An empty batch writes nothing, including no proteins and no custom fields.
            if (allPeptideSpectrumMatches.Count < 1) return;

            log.Temp("Writing peptide hits ...");
            if (!isDecoySearch)
            {
                // Target and decoy matches go to separate persist calls with the same arguments.
                PersistTargetPeptideSpectrumMatches(allPeptideSpectrumMatches, null, true);
            }
            else
            {
                PersistDecoyPeptideSpectrumMatches(allPeptideSpectrumMatches, null, true);
            }

            //protein matching

            log.Temp("Writing protein hits ...");
            // For each selected library, only the matches whose stored library name equals that
            // library's name go to CommitProteins. For example, matches 101 and 102 named "LibA"
            // and match 103 named "LibB" give {101, 102} for LibA and {103} for LibB.
            foreach (PD.SpectrumLibrary spectrumLibrary in SpectralLibraries.Values)
            {
                // Only the matches to this library's spectra are looked up in it.
                Dictionary<int, long> libraryMatches = libraryScanDict.Where(x => libraryFileDict[x.Key] == spectrumLibrary.LibraryName).ToDictionary(x => x.Key, x => x.Value);
                CommitProteins(libraryMatches, allPeptideSpectrumMatches, spectrumLibrary, FastaDatabases, isDecoySearch);
            }

            // Write identified spectra for visalisation 
            if (!isDecoySearch && WriteSpectra.Value)
            {
                log.Temp("Writing identified spectra ...");
                // The export runs once per entry of openDiscovererLibraries, and the library
                // object is fetched again by its ID.
                foreach (var libraryEntry in openDiscovererLibraries)
                {
                    // Matches are grouped by library name, so two libraries with the same name
                    // would share their reference spectra.
                    int[] matches = libraryFileDict.Where(x => x.Value == libraryEntry.Value).Select(x => x.Key).ToArray();

                    // Maps PSM ID to library scan for this library only. An empty result skips the
                    // service call.
                    Dictionary<int, long> matchIndices = libraryScanDict.Where(x => matches.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
                    if (matchIndices.Count > 0)
                    {
                        referenceSpectrumService.WriteReferenceSpectraToResult(WorkflowID, spectrumLibraryData.GetByID(libraryEntry.Key), matchIndices);
                    }
                }
            }

            // Write custom data
            log.Temp("Writing additional information ...");
            if (!isDecoySearch)
            {
                // Target and decoy matches get the same four custom columns, chosen through the
                // generic type.
                CommitCustomFields<TargetPeptideSpectrumMatch>(searchSpaceDict, libraryFileDict, libraryScanDict, syntheticLabelDict);
            }
            else
            {
                CommitCustomFields<DecoyPeptideSpectrumMatch>(searchSpaceDict, libraryFileDict, libraryScanDict, syntheticLabelDict);
            }
        }

        // Maps the reference spectra of one library to proteins in each selected FASTA file. It
        // then persists those proteins with links to their peptide matches.
        private void CommitProteins(IDictionary<int, long> peptideMatchIdToReferenceSpectrumId, PeptideSpectrumMatchesCollection psmsCollection, PD.SpectrumLibrary spectrumLibrary, FastaFile[] fastaFiles, bool isDecoySearch)
        {
            // Protein mapping is skipped entirely when no FASTA database is selected, because that
            // parameter is optional.
            if (fastaFiles == null || fastaFiles.Length == 0) return;
            //Create mapping file and retrieve protein ids for identified spectra
            foreach (FastaFile fasta in fastaFiles)
            {
                // Mapping files are created for every FASTA file before any protein lookup starts.
                referenceSpectrumService.CreateMappingFileIfNotExists(spectrumLibrary, fasta, this);
            }
            // Several PSMs can point to the same reference spectrum, so the IDs are deduplicated
            // before the protein lookup.
            List<long> identifiedSpectraIds = peptideMatchIdToReferenceSpectrumId.Values.Distinct().ToList();
            // Example: matches 101 and 102 point to reference spectrum 5 and match 103 to spectrum
            // 7. Spectrum 5 belongs to proteins 11 and 12, and spectrum 7 to protein 12. The
            // result is protein 11 with {101, 102} and protein 12 with {101, 102, 103}.
            foreach (FastaFile fasta in fastaFiles)
            {
                // Item1 is the reference spectrum ID and Item2 its protein IDs. ToDictionary
                // throws if the service returns the same spectrum ID twice.
                Dictionary<long, List<int>> referenceSpectrumToProteinIds = referenceSpectrumService.RetrieveProteinIdsForIdentifiedSpectra(spectrumLibrary, identifiedSpectraIds, fasta).ToDictionary(x => x.Item1, x => x.Item2);

                //connect each protein to the peptide matches of its reference spectra
                List<Tuple<int, IEnumerable<int>>> proteinToPeptideMatchIds =
                    (from peptideMatch in peptideMatchIdToReferenceSpectrumId
                     join referenceSpectrum in referenceSpectrumToProteinIds on peptideMatch.Value equals referenceSpectrum.Key
                     from proteinId in referenceSpectrum.Value
                     select new { ProteinId = proteinId, PeptideMatchId = peptideMatch.Key })
                    .GroupBy(data => data.ProteinId, data => data.PeptideMatchId)
                    .Select(g => new Tuple<int, IEnumerable<int>>(g.Key, g))
                    .ToList();

                //Write proteins into Magellan schema
                if (isDecoySearch)
                {
                    // Decoy proteins go through the decoy variant of the service call, once per
                    // FASTA file.
                    ProcessingServices.Get<IPeptideSpectrumMatchService>(true).TransferAndPersistConnectedDecoyProteins(this, proteinToPeptideMatchIds, fasta);
                }
                else
                {
                    ProcessingServices.Get<IPeptideSpectrumMatchService>(true).TransferAndPersistConnectedTargetProteins(this, proteinToPeptideMatchIds, fasta);
                }
            }
        }

        // Returns the name for a library ID from the cache and asks spectrumLibraryData only on a
        // miss. The parallel commit loop calls it, hence the concurrent dictionary.
        public string GetPDLibraryName(int id)
        {
            string name;
            if (openDiscovererLibraries.TryGetValue(id, out name))
            {
                return name;
            }
            name = spectrumLibraryData.GetByID(id).LibraryName;
            // TryAdd accepts a race with another thread that adds the same ID, since both store
            // the same name.
            openDiscovererLibraries.TryAdd(id, name);
            return name;
        }

        // Creates or fetches four node properties on the target or decoy match type and writes
        // each dictionary into them, keyed by PSM ID. The generic parameter is the only difference
        // between the target call and the decoy call.
        private void CommitCustomFields<TargetOrDecoyPeptideMatch>(IDictionary<int, int> searchSpaceCustomDataDict, IDictionary<int, string> libraryFileCustomDataDict, IDictionary<int, long> libraryScanCustomDataDict, IDictionary<int, bool> syntheticSpectrumCustomDataDict) where TargetOrDecoyPeptideMatch : PeptideSpectrumMatch
        {
            PropertyAccessor<TargetOrDecoyPeptideMatch> searchSpaceCustomData = ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, int>(ProcessingNodeInfo, WorkflowID, "Search Space", GridVisibility.PropertyExplorer, "MSAna_Search_Space", PlotType.Histogram, "0", GridCellHAlign.Right);
            PropertyAccessor<TargetOrDecoyPeptideMatch> libraryFileCustomData = ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, string>(ProcessingNodeInfo, WorkflowID, "Library File", GridVisibility.PropertyExplorer, "MSAna_Library_File", PlotType.PieChart, "0", GridCellHAlign.Right);
            PropertyAccessor<TargetOrDecoyPeptideMatch> libraryScanCustomData = ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, long>(ProcessingNodeInfo, WorkflowID, "Library Scan", GridVisibility.PropertyExplorer, "MSAna_Library_Scan", PlotType.Histogram, "0", GridCellHAlign.Right);
            PropertyAccessor<TargetOrDecoyPeptideMatch> syntheticSpectrumCustomData = ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, bool>(ProcessingNodeInfo, WorkflowID, "Synthetic", GridVisibility.PropertyExplorer, "MSAna_Synthetic_Flag", PlotType.PieChart, "0", GridCellHAlign.Right);

            ProcessingServices.EntityDataStorageService.UpdateItems<TargetOrDecoyPeptideMatch, int, int>(searchSpaceCustomData, WorkflowID, searchSpaceCustomDataDict);
            ProcessingServices.EntityDataStorageService.UpdateItems<TargetOrDecoyPeptideMatch, int, string>(libraryFileCustomData, WorkflowID, libraryFileCustomDataDict);
            ProcessingServices.EntityDataStorageService.UpdateItems<TargetOrDecoyPeptideMatch, int, long>(libraryScanCustomData, WorkflowID, libraryScanCustomDataDict);
            ProcessingServices.EntityDataStorageService.UpdateItems<TargetOrDecoyPeptideMatch, int, bool>(syntheticSpectrumCustomData, WorkflowID, syntheticSpectrumCustomDataDict);
        }
        #endregion Search execution

        #region Library Processing

        // Runs once on LibraryTask, under the process-wide lock. It either reuses both databases
        // from the cache folder for this library set and parameter hash, or builds the target
        // database, the decoy database and their indexes from scratch.
        private void OpenLibraries(CancellationToken token)
        {
            // The static lock lets only one node instance build or open libraries at a time, so
            // two parallel workflows never write the same cache folder at once.
            lock (blockLibraryImporterThread)
            {
                StopWatchHelper.CreateStopWatch("Library Generation");
                StopWatchHelper.Start("Library Generation");
                //We store the SQLite Library in the folder next to the Workflows folder
                string rootFolder = Directory.GetParent(SpectrumLibraries.First().GetFilePathForStandardLibraryFile()).Parent.FullName + @"\AnaDatabase";
                // CreateDirectory leaves an existing folder as it is, so a cached folder and its
                // files are kept.
                Directory.CreateDirectory(rootFolder);

                // Databases have to be generated new when :
                //Creation parameters differ => search parameters, decoy parameters, spectrumlibrary
                FullPathToLibrary = Path.Combine(rootFolder, GetDatabaseNameString());
                Directory.CreateDirectory(FullPathToLibrary);
                // Fixed file names inside the cache folder. The presence of both files is what
                // marks the cache as usable.
                string dbPath = Path.Combine(FullPathToLibrary, "msana_target.sqlite");
                string dbDecoyPath = Path.Combine(FullPathToLibrary, "msana_decoy.sqlite");
                try
                {
                    // Both files must exist to count as cached. If only one is left over from an
                    // interrupted run, both are deleted and rebuilt so that target and decoy stay
                    // consistent.
                    if (!File.Exists(dbPath) || !File.Exists(dbDecoyPath))
                    {
                        // While this flag is set, CleanupNode treats the folder as half-written
                        // and deletes it, so a failed build is not reused later as a cache.
                        WritingLibraries = true;
                        log.Info($"There is no MS Ana library file available for this search configuration");

                        if (File.Exists(dbPath))
                        {
                            File.Delete(dbPath);
                        }
                        if (File.Exists(dbDecoyPath))
                        {
                            File.Delete(dbDecoyPath);
                        }

                        // The target database is created with a PDSpectrumContainer; the decoy
                        // database opened below gets none.
                        targetDatabaseAccessor = new SQLiteSpectrumAccessor(new PDSpectrumContainer(), dbPath);

                        if (DecoySearch.Value || ForceDecoySearch.Value)
                        {
                            decoyDatabaseAccessor = new SQLiteSpectrumAccessor(null, dbDecoyPath);
                        }

                        // Every selected library is added to the one target database, so each
                        // search covers all of them together.
                        foreach (var library in SpectralLibraries.Values)
                        {
                            log.Info($"Scanning target spectrum library {library.LibraryName}");
                            // Library names are cached here so that GetPDLibraryName and the
                            // mirror-plot export can map a library ID to its file name without
                            // asking the service again.
                            openDiscovererLibraries.TryAdd(library.ID, library.LibraryName);
                            // Each library is added under its ID, the same key that
                            // openDiscovererLibraries uses for its name.
                            targetDatabaseAccessor.AddSpectrumSource(library.ID, library.GetFilePathForStandardLibraryFile(), parameters);
                        }

                        if (DecoySearch.Value || ForceDecoySearch.Value)
                        {
                            IDecoyLibraryGenerator decoyLibaryGenerator = null;

                            // "Swap Precursor" is not one of the values offered by DecoyMethod, so
                            // with the shown selection values the sequence generator is always
                            // used.
                            if (DecoyMethod.Value.Equals("Swap Precursor"))
                            {
                                decoyLibaryGenerator = new SwapDecoyGenerator(false);
                            }
                            else
                            {
                                // Shift is the fallback when the selected value matches none of
                                // the cases.
                                var type = DecoyType.Shift;

                                switch (DecoyMethod.Value)
                                { 
                                    case "Shift Sequence":
                                        type = DecoyType.Shift;
                                        break;
                                    case "Random Sequence":
                                        type = DecoyType.Random;
                                        break;
                                    case "Reverse Sequence":
                                        type = DecoyType.Reverse;
                                        break;
                                    default:
                                        break;
                                }
                                
                                // The generator receives the whole parameters object, so the decoy
                                // index and the correlation threshold reach it from there.
                                decoyLibaryGenerator = new SequenceDecoyGenerator(type, parameters);
                            }

                            log.Info($"Constructing new decoy spectrum library using {DecoyMethod.Value} algorithm");
                            // Decoys are generated from the target database just filled and
                            // written into the decoy database. The generator receives the shared
                            // cancellation token.
                            decoyLibaryGenerator.CreateDecoyLibrarySql(targetDatabaseAccessor, decoyDatabaseAccessor, tokenSource.Token);
                        }

                        // Indexes are created only after all target and decoy rows have been
                        // written.
                        targetDatabaseAccessor.CreateIndex();
                        if (DecoySearch.Value || ForceDecoySearch.Value)
                        {
                            decoyDatabaseAccessor.CreateIndex();
                        }

                        // The flag is only cleared after the indexes exist; until then a crash
                        // counts the cache as incomplete.
                        WritingLibraries = false;
                    }
                    else
                    {
                        log.Info("Found MS Ana libraries for this search configuration from previous run.");

                        log.Temp("Loading target spectrum library");
                        // A cached target database is opened with the same container type as a new
                        // one. A cached decoy database is opened only when a decoy search is
                        // enabled.
                        targetDatabaseAccessor = new SQLiteSpectrumAccessor(new PDSpectrumContainer(), dbPath);

                        if (DecoySearch.Value || ForceDecoySearch.Value)
                        {
                            log.Temp("Loading decoy spectrum library");
                            decoyDatabaseAccessor = new SQLiteSpectrumAccessor(null, dbDecoyPath);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // AbortNode throws here. The finally below still runs and logs the elapsed
                    // time; then the exception leaves the lock and faults LibraryTask.
                    AbortNode(exception);
                }
                finally
                {
                    // Hours and Minutes are the components of the duration, not totals, so 90
                    // minutes is printed as "1 h 30 min".
                    var duration = StopWatchHelper.Elapsed("Library Generation").First;
                    string ost = "-- Total time for library preparation was ";
                    // Each unit is printed only once the total passes one of that unit; a run of
                    // exactly one minute prints seconds only.
                    if (duration.TotalHours > 1) { ost += duration.Hours + " h "; }
                    if (duration.TotalMinutes > 1) { ost += duration.Minutes + " min "; }
                    // Example: 3725 seconds gives "1 h 2 min 5 s", and 45 seconds gives "45 s".
                    ost += duration.Seconds + " s -- ";
                    log.Info(ost);
                    StopWatchHelper.DestroyStopWatch("Library Generation");
                }
            }
        }

        // Example: "Parent=445.12" gives 445.12. The pattern needs at least two word characters,
        // so a one-digit value such as "Parent=5" does not match and returns 0.
        public static double ParsePrecursorMZfromComments(string comment)
        {
            // This reads the first value after "Parent=". Double.Parse uses the current culture,
            // and the thread default is set to en-GB in OnNodeInitialized. It returns 0 when there
            // is no match.
            string pattern = @"Parent=\s*(\w+\.*\w+)";
            var match = Regex.Match(comment, pattern);
            if (match.Success)
            {
                return Double.Parse(match.Groups[1].Value);
            }
            else
            {
                return 0.0;
            }
        }

        // Example: "Fullname=R.PEPTIDEK.A/2" gives 2, and a comment without a Fullname entry gives
        // 0.
        public static short ParsePrecursorChargefromComments(string comment)
        {
            //Usually # Fullname=K.HLKAHMDEEEDEYEDNIPK.R/3 AH=0/4.9000_0.6000_0.7000_1.2000_0.1500_0.6000_0.3000_1.2000_0.9000_0.2000_0.5000_1.0000_0.5000_0.8000_0.9000_0.4000_0.7000_1.0000_0.5000_1.0000-0
            string pattern = @"Fullname=\w*\.*\w+\.*\w*\/(\d*)";
            var match = Regex.Match(comment, pattern);
            if (match.Success)
            {
                return Int16.Parse(match.Groups[1].Value);
            }
            else
            {
                return 0;
            }
        }

    // The pattern reads the digits just before a percent sign, so "75%" gives 0.75 and "100%"
    // gives 1.0.
    private static double GetRatio(string p)
    {
      // A null or malformed value means all cores. Only the first "<digits>%" in the string is
      // used.
      if(p == null) { return 1.0; }

      Regex regex = new Regex("(\\d+)\\%");
      Match match = regex.Match(p);
      if(match.Groups.Count > 1)
      {
        return double.Parse(match.Groups[1].Value) / 100.0;
      }

      return 1.0;
    }

    // Builds one query Spectrum for one precursor candidate. The ID and the first scan number come
    // from the header, m/z and charge from the candidate, and the peaks are binned with
    // ChemicalUtils.CalculateIndex. The MGF parser keeps the highest intensity per bin, while this
    // method adds the intensities up.
    public static Spectrum GetSpectrumFromMassSpectrum(MassSpectrum currentSpectrum, MassCentroid precursor)
        {
            Spectrum spectrum = new Spectrum();

            spectrum.spectrumID = currentSpectrum.Header.SpectrumID;

            // Only the first scan number is kept when a spectrum merges several scans.
            spectrum.Scan = currentSpectrum.Header.ScanNumbers[0];

            spectrum.PrecursorMZ = precursor.Position;
            spectrum.Charge = precursor.Charge;

            Dictionary<int, double> peaks = new Dictionary<int, double>();
            SortedSet<double> masses = new SortedSet<double>();
            for (int i = 0; i < currentSpectrum.PeakCentroids.Count; ++i)
            {
                double mass = currentSpectrum.PeakCentroids[i].Position;
                double intensity = currentSpectrum.PeakCentroids[i].Intensity;

                // Peaks that fall into the same index bin are summed, and only the first mass of
                // each bin is stored in Masses. Masses therefore has one entry per bin.
                int index = ChemicalUtils.CalculateIndex(mass);
                if (peaks.ContainsKey(index))
                {
                    peaks[index] += currentSpectrum.PeakCentroids[i].Intensity;
                }
                else
                {
                    peaks.Add(index, intensity);
                    masses.Add(mass);
                }
            }

            spectrum.Peaks = peaks;
            spectrum.Masses = masses;

            return spectrum;
        }

        // Builds a library AnnotatedSpectrum from host library data: IDs, precursor, missed
        // cleavages, sequence, modifications placed by Unimod number, protein accessions and
        // binned peaks. It throws for a missing precursor m/z or charge before any sequence work.
        public static AnnotatedSpectrum GetSpectrumFromConsolidatedSpectrum(int libraryPD, int indexPD, long indexAna, double precursorMass,
            int precursorCharge, int missedCleavages, string peptideSequence, ConsolidatedSpectrumInfo currentSpectrumInfo,
            List<Thermo.Magellan.Proteomics.SequenceModification> sequenceModificationList, IList<SpectralLibraryProtein> proteinList)
        {
            AnnotatedSpectrum spectrum = new AnnotatedSpectrum();

            // fileID gets the host library ID, Scan the host spectrum index, and spectrumID the
            // index used inside this search.
            spectrum.fileID = libraryPD;
            spectrum.Scan = indexPD;
            spectrum.spectrumID = indexAna;

            var referenceSpectrum = currentSpectrumInfo.MassSpectrum;

            spectrum.PrecursorMZ = precursorMass;
            spectrum.Charge = (short)precursorCharge;

            spectrum.MissedCleavages = (short)missedCleavages;

            // A missing precursor m/z or charge would break the precursor tolerance search, so
            // such library entries are rejected here.
            if (spectrum.PrecursorMZ <= 0 || spectrum.Charge <= 0) { throw new ArgumentOutOfRangeException("Precursor information for consolidated spectrum is not valid."); }

            // The sequence has to be set before the modification loop, because that loop indexes
            // spectrum.Peptide.
            spectrum.SetSequence(peptideSequence);

            foreach (var mod in sequenceModificationList)
            {
                // Every registered modification with this Unimod number is a candidate.
                var modNew = AvailableModifications.GetModificationsByUnimod(Convert.ToInt32(mod.UnimodAccession), false);
                // Without a more specific match, the first modification found for the Unimod ID is
                // used. If none is registered, this is null and a null is added.
                var modSet = modNew.FirstOrDefault();
                // By default the library's 1-based residue position is used as the array index.
                // With index 0 as the N-terminus slot, as CommitResults also reads it, residue 1
                // sits at index 1.
                int position = mod.Position;
                foreach (var nmod in modNew)
                {
                    // Candidates are checked in order, and each fitting one replaces the previous
                    // choice, so the last fitting candidate wins.
                    if (nmod.Position == MSAna.Utils.Modification.ModPosition.Any)
                    {
                        modSet = nmod;
                    }
                    else if (nmod.Position == MSAna.Utils.Modification.ModPosition.NTerm && mod.Position == 1)
                    {
                        // An N-terminal candidate applies only when its sites include ANY or the
                        // first residue. Enum.Parse throws if that residue's text is not a ModSite
                        // name.
                        if (nmod.Sites.Contains(MSAna.Utils.Modification.ModSite.ANY) || nmod.Sites.Contains((MSAna.Utils.Modification.ModSite)Enum.Parse(typeof(MSAna.Utils.Modification.ModSite), spectrum.Peptide[1].ToString())))
                        {
                            // An N-terminal choice moves the modification to slot 0.
                            modSet = nmod;
                            position = 0;
                        }
                    }
                    else if (nmod.Position == MSAna.Utils.Modification.ModPosition.CTerm && mod.Position == peptideSequence.Length)
                    {
                        // The C-terminal check reads the residue just before the last slot, with
                        // the same ANY rule.
                        if (nmod.Sites.Contains(MSAna.Utils.Modification.ModSite.ANY) || nmod.Sites.Contains((MSAna.Utils.Modification.ModSite)Enum.Parse(typeof(MSAna.Utils.Modification.ModSite), spectrum.Peptide[spectrum.Peptide.Length - 2].ToString())))
                        {
                            modSet = nmod;
                            position = spectrum.Peptide.Length - 2;
                        }
                    }
                }
                // position must be a valid index into Peptide, or this line throws.
                spectrum.Peptide[position].Modifications.Add(modSet);
            }

            // Accessions are added in library order, without the trimming and length filter that
            // ParserMGF applies.
            foreach (var sp in proteinList)
            {
                spectrum.Proteins.Add(sp.Accession);
            }

            // Binned the same way as in GetSpectrumFromMassSpectrum: intensities in one
            // CalculateIndex bin are summed, and the first mass of each bin is kept.
            Dictionary<int, double> peaks = new Dictionary<int, double>();
            SortedSet<double> masses = new SortedSet<double>();
            for (int i = 0; i < referenceSpectrum.PeakCentroids.Count; ++i)
            {
                double mass = referenceSpectrum.PeakCentroids[i].Position;
                double intensity = referenceSpectrum.PeakCentroids[i].Intensity;

                int index = ChemicalUtils.CalculateIndex(mass);
                if (peaks.ContainsKey(index))
                {
                    peaks[index] += referenceSpectrum.PeakCentroids[i].Intensity;
                }
                else
                {
                    peaks.Add(index, intensity);
                    masses.Add(mass);
                }
            }

            spectrum.Peaks = peaks;
            spectrum.Masses = masses;
            return spectrum;
        }
        #endregion

    }
}
