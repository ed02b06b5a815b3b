/*
 * Runs a spectral library search as a processing node: query spectra are matched against peptide
 * spectra from the selected libraries, and the resulting peptide-spectrum matches (PSMs) are
 * written back to the host. On the first batch, OnSpectraSentForSearch registers modifications,
 * and OpenLibraries exports each library to MSP files and loads them, plus generated decoys when
 * decoy search is on, into SQLite spectrum stores. Incoming spectra are stacked until the batch
 * size is reached or the last spectra arrive. PerformSearch then runs once against the targets
 * and, for decoys, again on the same stack before it is cleared. The Unimod-to-host ID
 * dictionaries filled during setup turn engine modifications into host modifications, and a
 * counter numbers library proteins across all batches. Static helpers turn host mass spectra into
 * the engine's binned spectrum form.
 */
using MSAna.Core;
using MSAna.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.PeptideIdentificationNodes;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Proteomics.FastaFileHandling;
using Thermo.Magellan.Utilities;
using Thermo.PD.DataAccess;
using Thermo.PD.EntityDataFramework;
using Thermo.Proteomics.Processing;

namespace ProteomeDiscoverer.AnaLibrarySearch
{
    /// <summary>
    /// MS Ana Spectral Library Search Node
    /// </summary>
    [ProcessingNode("FE67681F-2EAD-474B-9FBD-37CAE3383C5B", Category = "Spectral Library Search", DisplayName = "MS Ana", Description = "Perform a spectral library search.", Visible = true)]
    [ProcessingNodeAppearance(ImageSmallSource = "logo_16.png", ImageLargeSource = "logo_32.png")]
    [LegalInformation(LegalNotice = @"(C) 2019 Alex Example, Jamie Sample, and Chris Placeholder 
        Example Research Lab")]
    [ConnectionPointDataContractAttribute("IncomingSpectra", "http://thermo.magellan.com/owl/DataTypes/MSnSpectra")]
    [ConnectionPointDataContractAttribute("OutgoingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms", DataTypeAttributes = new string[]
    {
        "http://thermo.magellan.com/owl/DataTypes/ScoredWithNativeScore",
        "http://thermo.magellan.com/owl/DataTypes/WithDecoys"
    })]
    [ConnectionPointDataContractAttribute("OutgoingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Proteins", DataTypeAttributes = new string[]
    {
        "http://thermo.magellan.com/owl/DataTypes/WithDecoys"
    })]
    public class AnaLibrarySearch : SpectralLibrarySearchBase
    {

        #region Parameters
        /// <summary>
        /// Spectral libraries for the search
        /// </summary>
        [SpectrumLibraryParameter(
            Category = "1. Input Data",
            DisplayName = "Spectrum Library",
            IsMultiSelect = true,
            Description = "Select spectrum libraries to search against.",
            ValueRequired = true,
            Position = 1,
            IsAdvanced = false)]
        public SpectrumLibraryParameter SpectralLibraries;

        /// <summary>
        /// Protein database
        /// </summary>
        [FastaFileParameter(
            Category = "1. Input Data",
            DisplayName = "Protein Database",
            IsMultiSelect = true,
            Description = "Select protein database(s) to map the identified peptides to proteins. If none are selected protein information is taken directly from the spectral library.",
            ValueRequired = false,
            Position = 2,
            IsAdvanced = false)]
        public FastaFileParameter FastaFiles;

        /// <summary>
        /// Refreshes the protein connections
        /// </summary>
        [BooleanParameter(
            Category = "1. Input Data",
            DisplayName = "Refresh Protein Connections",
            Description = "Deletes the mapping file for the current spectral library and FASTA database and creates a new one. (Use if results contain missing protein identifications.)",
            ValueRequired = true,
            DefaultValue = "false",
            IsHidden = true,
            Position = 3)]
        public BooleanParameter RefreshProteinConnections;

        //-----------------------------------------
        // Decoy
        //-----------------------------------------
        /// <summary>
        /// Decoy generation method
        /// </summary>
        [StringSelectionParameter(
            Category = "2. Decoy Generation",
            DisplayName = "Decoy Method",
            Description = 
"Select method for the generation of decoy spectrum libraries:\n\n" +

"Shift Sequence\n" +
"Shift peptide sequence by a set number of amino acids (except terminals) and move annotated peaks accordingly.\n" +
"SESVVYADIK -- target\n" +
"SIESVVYADK -- decoy\n\n" +

"Shuffle Sequence\n" +
"Shuffle peptide sequence randomly (except terminals) and move annotated peaks accordingly.\n" +
"SESVVYADIK -- target\n" +
"SVDIESVYAK -- decoy\n\n" +

"Reverse Sequence\n" +
"Reverse peptide sequence (except terminals) and move annotated peaks accordingly.\n" +
"SESVVYADIK -- target\n" +
"SIDAYVVSEK -- decoy\n\n" +

"Swap Precursor\n" +
"Leave spectrum information as is but instead swap precursor information for all spectra.",
            SelectionValues = new string[] { "Shift Sequence", "Shuffle Sequence", "Reverse Sequence", "Swap Precursor" },
            DefaultValue = "Shift Sequence",
            ValueRequired = true,
            IntendedPurpose = ParameterPurpose.WithDecoy,
            Position = 1,
            IsAdvanced = false)]
        public SimpleSelectionParameter<string> DecoyMethod;

        /// <summary>
        /// Force decoy search when decoy is required
        /// </summary>
        [BooleanParameter(
            Category = "2. Decoy Generation",
            DisplayName = "Force Decoy",
            Description = 
"Force decoy library spectrum search.\n\n" +
"If True, decoy search will be performed even when no analysis nodes for target-decoy search are in the workflow. Use this if you want to export the results and perform your own target-decoy FDR calculations.",
            DefaultValue = "false",
            IntendedPurpose = ParameterPurpose.WithDecoy,
            Position = 2,
            IsAdvanced = false)]
        public BooleanParameter ForceDecoySearch;

        /// <summary>
        /// Select decoy library
        /// </summary>
        [IntegerParameter(
            Category = "2. Decoy Generation",
            DisplayName = "Library Index",
            Description =
"Library index for decoy generation. " +
"Changing the index will produce different libraries when using Sequence Shuffle or Sequence Shift. " +
"Using the same index will always produce the same decoys for a given target library.",
            ValueRequired = true,
            DefaultValue = "1",
            MinimumValue = "1",
            MaximumValue = "10",
            IntendedPurpose = ParameterPurpose.WithDecoy,
            Position = 3,
            IsAdvanced = false)]
        public IntegerParameter ShiftNumber;

        /// <summary>
        /// Use peak shadowing during decoy generation
        /// </summary>
        [BooleanParameter(
            Category = "2. Decoy Generation",
            DisplayName = "Use Peak Shadowing",
            Description = "Handle unannotated peaks during decoy generation by moving them together with the shifted peaks in their vicinity.",
            DefaultValue = "true",
            IntendedPurpose = ParameterPurpose.WithDecoy,
            Position = 4,
            IsHidden = true)]
        public BooleanParameter UsePeakShadowing;

        /// <summary>
        /// Window for peak shadowing during decoy generation
        /// </summary>
        [MassToleranceParameter(
            Category = "2. Decoy Generation",
            DisplayName = "Shadowing Window",
            Description = "During decoy generation unannotated peaks will shadow a shifted peak within this tolerance.",
            Subset = "Da",
            ValueRequired = true,
            DefaultValue = "100 DA",
            MinimumValue = "1 Da",
            MaximumValue = "1000 Da",
            IntendedPurpose = ParameterPurpose.WithDecoy,
            Position = 5,
            IsHidden = true)]
        public MassToleranceParameter ShadowingWindow;

        //-----------
        // 3. Spectrum Processing
        //-----------
        /// <summary>
        /// Number of peaks per 100 Da
        /// </summary>
        [IntegerParameter(
            Category = "3. Spectrum Preprocessing",
            DisplayName = "Query Peak Picking",
            Description = "Peak picking depth for query spectra in peaks per 100 m/z.",
            DefaultValue = "15",
            MinimumValue = "1",
            MaximumValue = "50",
            Position = 1)]
        public IntegerParameter PeaksPerQuerySpectrum;

        /// <summary>
        /// Number of peaks per 100 Da
        /// </summary>
        [IntegerParameter(
            Category = "3. Spectrum Preprocessing",
            DisplayName = "Library Peak Picking",
            Description = "Peak picking depth for library spectra in peaks per 100 m/z.",
            DefaultValue = "15",
            MinimumValue = "1",
            MaximumValue = "50",
            Position = 2)]
        public IntegerParameter PeaksPerLibrarySpectrum;

        /// <summary>
        /// Remove precursor peak and neutral loss peaks
        /// </summary>
        [BooleanParameter(
            Category = "3. Spectrum Preprocessing",
            DisplayName = "Remove Precursor",
            Description = "Define whether to remove fragment ion peaks corresponding to the precursor and its neutral losses from the spectra.",
            ValueRequired = true,
            DefaultValue = "true",
            Position = 3,
            IsAdvanced = false)]
        public BooleanParameter RemovePrecursor;

        //-----------
        // 4. Spectrum Matching
        //-----------
        /// <summary>
        /// Precursor mass tolerance used for matching library peptides
        /// </summary>
        [MassToleranceParameter(
            Category = "4. Spectrum Matching",
            DisplayName = "Precursor Tolerance",
            Description = "Mass tolerance used for finding peptide candidates.",
            Subset = "Da|ppm",
            ValueRequired = true,
            DefaultValue = "10 ppm",
            MinimumValue = "0.01 Da | 0.01 ppm",
            MaximumValue = "1000.0 Da | 1000.0 ppm",
            IntendedPurpose = ParameterPurpose.Precursor,
            Position = 1)]
        public MassToleranceParameter PrecursorTolerance;

        /// <summary>
        /// Fragment mass tolerance used for matching library peptides
        /// </summary>
        [MassToleranceParameter(
            Category = "4. Spectrum Matching",
            DisplayName = "Fragment Tolerance",
            Description = "Mass tolerance used for matching fragment ion peaks.",
            Subset = "Da|ppm",
            ValueRequired = true,
            DefaultValue = "20 ppm",
            MinimumValue = "0.01 Da | 0.01 ppm",
            MaximumValue = "1000.0 Da | 1000.0 ppm",
            IntendedPurpose = ParameterPurpose.Fragment,
            Position = 2)]
        public MassToleranceParameter FragmentTolerance;

        /// <summary>
        /// Number of top hits to display per query spectrum
        /// </summary>
        [IntegerParameter(
            Category = "4. Spectrum Matching",
            DisplayName = "Show Ranks",
            Description = "Display only the top hits until this rank for each spectrum.",
            ValueRequired = true,
            DefaultValue = "5",
            MinimumValue = "1",
            MaximumValue = "50",
            Position = 3)]
        public IntegerParameter ShowTopRanks;

        //----------
        // 5. Additional Modification Search
        //----------
        /// <summary>
        /// Should we do open search
        /// </summary>
        [BooleanParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "Open Search",
            Description = "Perform open modification search looking for single modifications that are not part of the library.",
            ValueRequired = true,
            DefaultValue = "false",
            IsHidden = true,
            Position = 1)]
        public BooleanParameter OpenSearch;

        /// <summary>
        /// Should we limit the open search modifications to actual biological modifications
        /// </summary>
        [BooleanParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "Limit Modifications",
            Description = "Limit the modifications that are allowed during open modification search.",
            ValueRequired = true,
            DefaultValue = "true",
            IsHidden = true,
            Position = 2)]
        public BooleanParameter OpenSearchAllowedModifications;

        /// <summary>
        /// dot product threshold for modification search
        /// </summary>
        [DoubleParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "Modification Similarity Filter",
            Description = "Minimum spectral similarity value required to perform open search (Normalized dot product).",
            ValueRequired = true,
            DefaultValue = "0.5",
            MinimumValue = "0.0",
            MaximumValue = "1",
            IsAdvanced = false,
            Position = 3)]
        public DoubleParameter OpenSearchThreshold;

        //-----------
        // Dynamic modifications
        //-----------
        /// <summary>
        /// Dynamic modification 1
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "1. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 4)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_1;

        /// <summary>
        /// Dynamic modification 2
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "2. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 5)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_2;

        /// <summary>
        /// Dynamic modification 3
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "3. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 6)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_3;

        /// <summary>
        /// Dynamic modification 4
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "4. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 7,
            IsAdvanced = false)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_4;

        /// <summary>
        /// Dynamic modification 5
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "5. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 8,
            IsAdvanced = false)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_5;

        /// <summary>
        /// Dynamic modification 6
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "6. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 9,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_6;

        /// <summary>
        /// Dynamic modification 7
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "7. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 10,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_7;

        /// <summary>
        /// Dynamic modification 8
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "8. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 11,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_8;

        /// <summary>
        /// Dynamic modification 9
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "9. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 12,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_9;

        /// <summary>
        /// Dynamic modification 10
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "10. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 13,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_10;

        /// <summary>
        /// Dynamic modification 11
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "11. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 14,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_11;

        /// <summary>
        /// Dynamic modification 12
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "12. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 15,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_12;

        /// <summary>
        /// Dynamic modification 13
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "13. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 16,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_13;

        /// <summary>
        /// Dynamic modification 14
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "14. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 17,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_14;

        /// <summary>
        /// Dynamic modification 15
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "15. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 18,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_15;

        /// <summary>
        /// Dynamic modification 16
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "16. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 19,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_16;

        /// <summary>
        /// Dynamic modification 17
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "17. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 20,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_17;

        /// <summary>
        /// Dynamic modification 18
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "18. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 21,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_18;

        /// <summary>
        /// Dynamic modification 19
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "19. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 22,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_19;

        /// <summary>
        /// Dynamic modification 20
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "20. Dynamic Modification",
            Description = "Select any dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationPeptideSide,
            Position = 23,
            IsAdvanced = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Dynamic Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynMod_20;

        /// <summary>
        /// Dynamic N-Terminal modification
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "Dynamic Peptide N-Terminal Modification",
            Description = "Select any dynamic peptide n-terminal dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            PositionType = AminoAcidModificationPositionType.NterminalPeptide,
            IntendedPurpose = ParameterPurpose.DynamicTerminalModification,
            Subset = "Any_N_Terminus",
            Position = 24)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true)]
        public ModificationParameter DynNMod;

        /// <summary>
        /// Dynamic C-Terminal modification
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "Dynamic Peptide C-Terminal Modification",
            Description = "Select any dynamic peptide c-terminal dynamic modification.",
            ModificationType = ModificationType.Dynamic,
            PositionType = AminoAcidModificationPositionType.CterminalPeptide,
            IntendedPurpose = ParameterPurpose.DynamicTerminalModification,
            Subset = "Any_C_Terminus",
            Position = 25)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsControlledValueUnique = true, IsDominant = true)]
        public ModificationParameter DynCMod;

        //-----------
        // Static Modifications
        //-----------

        /// <summary>
        /// Static Modification 1
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "1. Static Modification",
            Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ",
            ModificationType = ModificationType.Static,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationSequence,
            IsHidden = true,
            Position = 26)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_1;

        /// <summary>
        /// Static Modification 2
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "2. Static Modification",
            Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ",
            ModificationType = ModificationType.Static,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationSequence,
            IsHidden = true,
            Position = 27)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_2;

        /// <summary>
        /// Static Modification 3
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "3. Static Modification",
            Description = "Select any known or suspected modification. Static modifications are applied universally, to every instance of the specified residue(s) or terminus. ",
            ModificationType = ModificationType.Static,
            IsMultiSelect = true,
            IntendedPurpose = ParameterPurpose.ModificationSequence,
            IsHidden = true,
            Position = 28)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Static Modifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatMod_3;

        /// <summary>
        /// Static N-Term Modification
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "Static Peptide N-Terminal Modification",
            Description = "Select any known or suspected peptide n-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ",
            ModificationType = ModificationType.Static,
            PositionType = AminoAcidModificationPositionType.NterminalPeptide,
            IntendedPurpose = ParameterPurpose.StaticTerminalModification,
            Subset = "Any_N_Terminus",
            IsHidden = true,
            Position = 29)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "NTerminalModifications", IsDominant = true, IsValueUnique = true)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatNMod;

        /// <summary>
        /// Static C-Term Modification
        /// </summary>
        [ModificationParameter(
            Category = "5. Additional Modification Search",
            DisplayName = "Static Peptide C-Terminal Modification",
            Description = "Select any known or suspected c-terminal modification. Static modifications are applied universally, to every instance of the specified terminus. ",
            ModificationType = ModificationType.Static,
            Subset = "Any_C_Terminus",
            PositionType = AminoAcidModificationPositionType.CterminalPeptide,
            IntendedPurpose = ParameterPurpose.StaticTerminalModification,
            IsHidden = true,
            Position = 30)]
        [Thermo.Magellan.BL.Data.ParameterGroup(GroupName = "Modifications", IsDominant = true, IsControlledValueUnique = true)]
        public ModificationParameter StatCMod;

        /// <summary>
        /// Maximum number of spectra per search batch
        /// </summary>
        /// 
        [IntegerParameter(
            Category = "1. Input File Settings",
            DisplayName = "Spectra per Batch",
            Description = "Maximum number of query spectra that will be searched simultaneously.",
            ValueRequired = true,
            DefaultValue = "50000",
            MinimumValue = "0",
            MaximumValue = "500000",
            Position = 99,
            IsAdvanced = false,
            IsHidden = true,
            IsConfig = true)]
        public IntegerParameter SpectraPerBatch;

        /// <summary>
        /// Option to load all files into RAM before searching
        /// </summary>
        [BooleanParameter(
            Category = "2. Performance Settings",
            DisplayName = "In-Memory Database",
            Description = "Stores pre-processed library spectra in RAM.",
            DefaultValue = "false",
            IntendedPurpose = ParameterPurpose.WithDecoy,
            Position = 1,
            IsAdvanced = false,
            IsHidden = true,
            IsConfig = true)]
        public BooleanParameter ForceInMemory;

        /// <summary>
        /// Maximum percentage of available CPU cores to use for the search
        /// </summary>
        [StringSelectionParameter(
            Category = "2. Performance Settings",
            DisplayName = "Percentage of available CPUs used",
            Description = "The maximum percentage of cores that should be used by MS Ana Search Engine.",
            ValueRequired = true,
            SelectionValues = new String[] { "100%", "75%", "50%", "25%" },
            DefaultValue = "100%",
            Position = 2,
            IsHidden = true,
            IsConfig = true)]
        public SimpleSelectionParameter<string> PercentageOfCoresUsed;


        #endregion

        #region SpectrumScores

        // Of all the score attributes here, only this one passes true as its second argument.
        // PerformSearch stores the engine's ranking value under this name, and later ranks each
        // spectrum's matches with this.MainPsmScore. The first argument string of every AddScore
        // call must equal one of these field names.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", true, ProcessingNodeScores.ScoreCategoryType.Main, DisplayName = "AnaScore", Guid = "39021040-96B9-4EFF-B909-D41BD840C44C", Description = "MS Ana Score", IsValidationFeature = true, FormatString = "F2")]
        public Score AnaScore;

        // Filled from AddScores[i][0] of the engine result. The index order in PerformSearch must
        // follow the order in which the engine writes its additional scores.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Other, DisplayName = "pA", Guid = "B05915F7-E29F-4A0D-8DAE-56B13B203AE5", Description = "P-value from binomial score of matched peaks", IsValidationFeature = true, FormatString = "F2")]
        public Score pA;

        // Filled from AddScores[i][3] of the engine result in PerformSearch.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Other, DisplayName = "pKT", Guid = "C80F9E7B-6AEF-4655-8580-B78069F9B7CE", Description = "P-value from Kendall-Tau rank correlation for ranks of matched peaks (exact permutation calculation)", IsValidationFeature = true, FormatString = "F2")]
        public Score pKT;

        // Filled from AddScores[i][4] of the engine result in PerformSearch.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Other, DisplayName = "pKTap", Guid = "50A6E8FB-4D3E-45F5-847F-505FE7625DDE", Description = "P-value from Kendall-Tau rank correlation for ranks of matched peaks (approximated by normal distribution)", IsValidationFeature = true, FormatString = "F2")]
        public Score pKTap;

        // Filled from AddScores[i][5] of the engine result in PerformSearch.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Other, DisplayName = "pLotQ", Guid = "644BEBF8-910D-4A1C-B524-3F8648367FEB", Description = "P-value from Peak Lottery on query peaks", IsValidationFeature = true, FormatString = "F2")]
        public Score pLotQ;

        // Filled from AddScores[i][6] of the engine result in PerformSearch.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Other, DisplayName = "pLotL", Guid = "A59485AC-8AE0-4719-A1B6-892027520577", Description = "P-value from Peak Lottery on library peaks", IsValidationFeature = true, FormatString = "F2")]
        public Score pLotL;

        // Filled from AddScores[i][1], which is why it follows pA in the AddScore calls even
        // though it is declared later here.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Other, DisplayName = "pHGT", Guid = "E47900B5-4844-42B4-B635-BDE63D2D384B", Description = "P-value from approximate hypergeometric scoring function", IsValidationFeature = true, FormatString = "F2")]
        public Score pHGT;

        // Filled from AddScores[i][2]. It is the normalized dot product, the same kind of value
        // that OpenSearchThreshold is compared against.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Main, DisplayName = "Dot", Guid = "79A886F1-EC31-49CF-9DB9-785BB7DA3FFA", Description = "Normalized dot product", IsValidationFeature = true, FormatString = "F2")]
        public Score Dot;

        // Filled from AddScores[i][7] and shown with no decimals (F0), since it is a peak count.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Main, DisplayName = "peaksQ", Guid = "F27601BC-0B41-46AD-A683-1074A76FEE30", Description = "Number of query peaks after picking", IsValidationFeature = true, FormatString = "F0")]
        public Score peaksQ;

        // Filled from AddScores[i][8] and shown with no decimals, like peaksQ.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Main, DisplayName = "peaksL", Guid = "6BF1D1A7-3557-4CA1-BE25-8928F3583408", Description = "Number of library peaks after picking", IsValidationFeature = true, FormatString = "F0")]
        public Score peaksL;

        // Filled from MatchedIons[i].Item1. The AddScore key is the field name "matchedIons", not
        // the display name "matches", so renaming the field requires changing that call too.
        [ScoreAttribute("http://thermo.magellan.com/owl/DataTypes/Psms", false, ProcessingNodeScores.ScoreCategoryType.Main, DisplayName = "matches", Guid = "2EECD683-F6C7-4555-8EDA-7B1323087DB7", Description = "Number of matched fragment ion peaks", IsValidationFeature = true, FormatString = "F0")]
        public Score matchedIons;

        #endregion

        /// <summary>
        /// The spectra that were sent to this node for searching.
        /// </summary>
        MassSpectrumCollection stackedInputSpectra;
        // Running total of every spectrum received in OnSpectraSentForSearch. Unlike the stack, it
        // is never cleared between batches.
        int numberOfSearchedSpectra;
        // Batch threshold copied from SpectraPerBatch. A search starts as soon as the stacked
        // count reaches or passes it, so a value of 0 searches on every delivery.
        int maxNumberSpectra;

        // Passed to the engine constructor. OnNodeInitialized sets it to false, and nothing here
        // changes it afterwards.
        bool debugMode;
        // These settings belong to this instance, so each node searches with its own.
        Tolerance precursorMassTolerance;
        // Built like the precursor tolerance. It is also handed to SequenceDecoyGenerator, so the
        // decoy peak moves and the search share the same tolerance.
        Tolerance fragmentMassTolerance;
        // Copied from RemovePrecursor and passed to the engine on every PerformSearch call.
        bool removePrecursorIons;
        // Raw selection text such as "75%". GetRatio turns it into a fraction when each search is
        // created.
        string usedPercantageCores;
        // Library index from ShiftNumber. It is used both by the sequence decoy generator and by
        // the engine, so both see the same value.
        int shiftNumber;
        // Copied from the hidden UsePeakShadowing option. It is passed to the decoy generator and
        // to the engine.
        bool peakShadowing;
        // Shadowing window in Daltons. It is built with the same unit conversion as the other
        // tolerances.
        Tolerance shadowWindow;
        // Open-search switch. SetupModifications may turn it off, and after that every library
        // load and every search sees the changed value.
        bool performOpenSearch;
        // Decides whether open search is limited. It is passed to WriteSpectrumRecords for library
        // stores and to the engine.
        bool limitOpenSearch;
        // Minimum normalized dot product for open search, in the range 0 to 1 set by
        // OpenSearchThreshold.
        double openSimilarityTolerance;

        // Selected libraries, assigned in OnNodeInitialized. They are used for the mapping-file
        // loop and for protein lookups after each target search.
        IEnumerable<SpectrumLibrary> SpectrumLibraries = null;
        // Selected FASTA files. When this is empty, PerformSearch skips FASTA protein mapping, and
        // only proteins named in the library are attached.
        IEnumerable<FastaFile> FastaDatabases = null;
        // Guards the one-time setup in OnSpectraSentForSearch. It is reset in OnNodeInitialized
        // and set after the libraries are opened and mapped.
        bool LibsAreLoaded = false;

        // Reader for the exported target MSP files. PerformSearch asks it for library IDs and
        // names, and OpenLibraries uses it to parse each file into spectrum records.
        TextBasedLibSpecAccessor targetLibraryAccessor;
        // Decoy counterpart of the target reader. OpenLibraries only assigns it when DecoySearch
        // or ForceDecoySearch is set.
        TextBasedLibSpecAccessor decoyLibraryAccessor;
        // SQLite store of target library spectra that the engine searches. It is indexed at the
        // end of OpenLibraries and closed in OnAllSpectraSentForSearch.
        SQLiteSpectrumAccessor targetDatabaseAccessor;
        // SQLite store of decoy spectra. It is created, indexed and closed only when decoy search
        // is enabled.
        SQLiteSpectrumAccessor decoyDatabaseAccessor;

        // Source of temporary protein IDs for proteins named in the library. It is raised with
        // Interlocked.Increment and never reset, so IDs stay unique across batches and across
        // target and decoy passes; the first one handed out is 1.
        int annotatedProteinID;


        // Lock object that guards the per-batch collections inside PerformSearch's result loop.
        object sync = new object();

        // Map a Unimod accession to the host modification ID, one dictionary each for residue,
        // peptide N-terminal and peptide C-terminal sites. ImportDiscovererModifications creates
        // them, AddModification fills them, and PerformSearch reads them to turn engine
        // modifications back into host ones.
        Dictionary<int, int> uniModPep, uniModNterm, uniModCterm;

        /// <summary>
        /// Initializes the search.
        /// </summary>
        public AnaLibrarySearch()
        {
            // Clears timing from the base class so the total search time only counts work done by
            // this instance.
            base.StopWatchTotalSearchTime.Reset();
            // Empty stack that collects incoming spectra until a batch is searched.
            this.stackedInputSpectra = new MassSpectrumCollection();
            // Empties the base class map from library ID to peptide-to-spectrum links.
            // PerformSearch later adds one entry per library.
            this.m_identifiedPeptidesToSpectra.Clear();
        }

        /// <summary>
        /// Called once when the node is initialized.
        /// </summary>
        public override void OnNodeInitialized()
        {
            // The base initialization runs first, so the parameter fields already hold their
            // values when they are copied below.
            base.OnNodeInitialized();
            // Sets the default culture for threads to en-GB, whose decimal separator is a dot.
            // This matters for culture-sensitive parsing such as the double.Parse in
            // ParsePrecursorMZfromComments.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-GB");

            // The tolerance unit name is upper-cased before it reaches the engine's Tolerance
            // type; for example, a setting of 10 ppm becomes Tolerance(10, "PPM").
            precursorMassTolerance                = new Tolerance(PrecursorTolerance.Value.Tolerance, PrecursorTolerance.Value.Unit.ToString().ToUpper());
            // Same conversion for fragments; the default of 20 ppm becomes Tolerance(20, "PPM").
            fragmentMassTolerance                 = new Tolerance(FragmentTolerance.Value.Tolerance, FragmentTolerance.Value.Unit.ToString().ToUpper());
            removePrecursorIons                   = RemovePrecursor.Value;
            usedPercantageCores                   = PercentageOfCoresUsed.Value;
            // The batch size is read once here. Changing SpectraPerBatch after initialization has
            // no effect on a running node.
            maxNumberSpectra                      = SpectraPerBatch.Value;
            shiftNumber                           = ShiftNumber.Value;
            peakShadowing                         = UsePeakShadowing.Value;
            // The shadowing window is limited to Daltons by its parameter, so with the default its
            // unit text becomes "DA".
            shadowWindow                          = new Tolerance(ShadowingWindow.Value.Tolerance, ShadowingWindow.Value.Unit.ToString().ToUpper());
            // This is only the starting value of the open-search switch. SetupModifications can
            // still turn it off on the first batch.
            performOpenSearch                     = OpenSearch.Value;
            limitOpenSearch                       = OpenSearchAllowedModifications.Value;
            openSimilarityTolerance               = OpenSearchThreshold.Value;

            // Values holds every library the user selected, because the parameter is multi-select.
            SpectrumLibraries = SpectralLibraries.Values;
            // Can be empty, because the FASTA parameter does not require a value.
            FastaDatabases = FastaFiles.Values;

            // Reset here so that a node initialized again repeats the library setup on its next
            // batch.
            LibsAreLoaded = false;
            // The engine never runs in debug mode from this node.
            debugMode = false;

            // The engine's messages go to this node; a later node takes them over.
            if (!Logger.IsInitialized())
                Logger.InitializeLogger(new PDLogger(this));
            else
                Logger.RefreshLogger(new PDLogger(this));
        }

        /// <summary>
        /// Adds modifications to the list
        /// </summary>
        /// <returns>List of modifications with ids</returns>
        private List<Modification> ParseDynamicModifications()
        {
            // Collects the user's dynamic modifications in a fixed order: twenty residue slots,
            // then the N-terminal slot, then the C-terminal slot. Slots with no modification, an
            // ID of -1 or no Unimod accession add nothing, so the list may be empty. The same
            // accession picked in two slots gives two entries. This method fills the Unimod
            // dictionaries through AddModification, so those dictionaries must already exist,
            // which the call order in SetupModifications ensures.
            List<Modification> possibleAndUserModsT = new List<Modification>();

            // Acids holds the residues chosen for this slot. They limit the modification's targets
            // to those residues; for example, choosing only M for a mod that allows M and W keeps
            // just M.
            AddModification(DynMod_1.Modification, DynMod_1.Acids, possibleAndUserModsT);
            AddModification(DynMod_2.Modification, DynMod_2.Acids, possibleAndUserModsT);
            AddModification(DynMod_3.Modification, DynMod_3.Acids, possibleAndUserModsT);
            AddModification(DynMod_4.Modification, DynMod_4.Acids, possibleAndUserModsT);
            AddModification(DynMod_5.Modification, DynMod_5.Acids, possibleAndUserModsT);
            AddModification(DynMod_6.Modification, DynMod_6.Acids, possibleAndUserModsT);
            AddModification(DynMod_7.Modification, DynMod_7.Acids, possibleAndUserModsT);
            AddModification(DynMod_8.Modification, DynMod_8.Acids, possibleAndUserModsT);
            AddModification(DynMod_9.Modification, DynMod_9.Acids, possibleAndUserModsT);
            AddModification(DynMod_10.Modification, DynMod_10.Acids, possibleAndUserModsT);
            AddModification(DynMod_11.Modification, DynMod_11.Acids, possibleAndUserModsT);
            AddModification(DynMod_12.Modification, DynMod_12.Acids, possibleAndUserModsT);
            AddModification(DynMod_13.Modification, DynMod_13.Acids, possibleAndUserModsT);
            AddModification(DynMod_14.Modification, DynMod_14.Acids, possibleAndUserModsT);
            AddModification(DynMod_15.Modification, DynMod_15.Acids, possibleAndUserModsT);
            AddModification(DynMod_16.Modification, DynMod_16.Acids, possibleAndUserModsT);
            AddModification(DynMod_17.Modification, DynMod_17.Acids, possibleAndUserModsT);
            AddModification(DynMod_18.Modification, DynMod_18.Acids, possibleAndUserModsT);
            AddModification(DynMod_19.Modification, DynMod_19.Acids, possibleAndUserModsT);
            AddModification(DynMod_20.Modification, DynMod_20.Acids, possibleAndUserModsT);
            // Terminal slots go through the same path. Their position type is N- or C-terminal
            // peptide, so they land in the terminal dictionaries, not the residue one.
            AddModification(DynNMod.Modification, DynNMod.Acids, possibleAndUserModsT);
            AddModification(DynCMod.Modification, DynCMod.Acids, possibleAndUserModsT);

            // The list goes to AvailableModifications as the user modifications, and its count
            // also decides whether limited open search stays on.
            return possibleAndUserModsT;
        }

        /// <summary>
        /// Adds modifications to the list
        /// </summary>
        /// <returns>List of modifications with ids</returns>
        private List<Modification> ParseStaticModifications()
        {
            // Gathers the hidden static modification slots in the same way as the dynamic ones.
            // The result is only counted in SetupModifications; it is not handed to
            // AvailableModifications.
            List<Modification> staticUserModsT = new List<Modification>();

            AddModification(StatMod_1.Modification, StatMod_1.Acids, staticUserModsT);
            AddModification(StatMod_2.Modification, StatMod_2.Acids, staticUserModsT);
            AddModification(StatMod_3.Modification, StatMod_3.Acids, staticUserModsT);
            AddModification(StatNMod.Modification, StatNMod.Acids, staticUserModsT);
            // A static C-terminal selection is stored under the C-terminal position, like the
            // dynamic one.
            AddModification(StatCMod.Modification, StatCMod.Acids, staticUserModsT);

            // An empty list here, together with an empty dynamic list, turns off limited open
            // search.
            return staticUserModsT;
        }

        // Builds a Modification for every host modification that has a Unimod accession and a
        // supported position, and first gives the three Unimod dictionaries new, empty instances.
        // Because SetupModifications calls this before parsing the user slots, the host's first ID
        // for each accession is the one PerformSearch later uses.
        private List<Modification> ImportDiscovererModifications()
        {
            List<Modification> discovererModifications = new List<Modification>();

            // New dictionaries on every call mean a repeated setup starts clean. The dictionaries
            // must exist before any AddModification call, or the TryGetValue calls would fail on
            // null.
            uniModPep = new Dictionary<int, int>();
            uniModNterm = new Dictionary<int, int>();
            uniModCterm = new Dictionary<int, int>();

            // Every modification known to the host is imported, not only the ones the user picked.
            foreach (AminoAcidModificationDO mod in this.ProcessingServices.AminoAcidModificationService.GetAllModifications())
            {
                // Passing null for the limit sites keeps each imported modification's full list of
                // target residues.
                AddModification(mod, null, discovererModifications);
            }
            // This list becomes the base set in AvailableModifications.InitializeModifications.
            return discovererModifications;
        }

        // Turns one host modification into an engine Modification, adds it to mods and records its
        // host ID by Unimod accession and position. Nothing is added when the modification is
        // null, has ID -1, lacks a positive Unimod accession, or has a position other than peptide
        // N-terminus, peptide C-terminus or anywhere.
        private void AddModification(AminoAcidModificationDO pdmod, AminoAcidDO[] limitSites, List<Modification> mods)
        {
            // Empty parameter slots reach this point as a null modification or one with ID -1, and
            // are skipped here.
            if (pdmod == null || pdmod.ID == -1) return;

            // A missing accession gives a value below 1 and is skipped on the next line. The
            // engine identifies modifications only by Unimod number, so it could not report such a
            // modification back.
            int unimod = (int)pdmod.UnimodAccession;
            if (unimod < 1) return; // skip non-unimod mods

            int i;
            Modification.ModPosition pos;

            // The position type picks both the engine position and which of the three dictionaries
            // records the accession. Any other position type, such as a protein terminus, returns
            // before anything is added.
            switch (pdmod.PositionType)
            {
                // Peptide N-terminal modifications are recorded in uniModNterm. PerformSearch
                // looks there when the engine reports a modification on the first element of a
                // peptide.
                case AminoAcidModificationPositionType.NterminalPeptide:
                    pos = Modification.ModPosition.NTerm;
                    if (!uniModNterm.TryGetValue(unimod, out i)) // do not update with the same unimod accession
                        uniModNterm.Add(unimod, pdmod.ID);
                    break;
                // Peptide C-terminal modifications are recorded in uniModCterm. PerformSearch
                // reads it for modifications on the last element of a peptide.
                case AminoAcidModificationPositionType.CterminalPeptide:
                    pos = Modification.ModPosition.CTerm;
                    if (!uniModCterm.TryGetValue(unimod, out i)) // do not update with the same unimod accession
                        uniModCterm.Add(unimod, pdmod.ID);
                    break;
                // Modifications allowed anywhere are recorded in uniModPep. It is the map
                // PerformSearch indexes for internal residues.
                case AminoAcidModificationPositionType.Anyplace:
                    pos = Modification.ModPosition.Anywhere;
                    if (!uniModPep.TryGetValue(unimod, out i)) // do not update with the same unimod accession
                        uniModPep.Add(unimod, pdmod.ID);
                    break;
                default:
                    return;
            }

            // Only user slots pass sites. For host imports, limit is false and every listed target
            // residue is kept.
            bool limit = limitSites != null;
            // With no limit, this empty array is never read. It only gives the variable a value
            // for the compiler.
            char[] limitSiteArray = new char[0];
            if (limit)
            {
                // Copies the one-letter codes of the chosen residues, for example [M, W] from two
                // selected amino acids.
                limitSiteArray = new char[limitSites.Length];
                for (int j = 0; j < limitSiteArray.Length; j++)
                {
                    limitSiteArray[j] = limitSites[j].OneLetterCode;
                }
            }

            HashSet<Modification.ModSite> targets = new HashSet<Modification.ModSite>();
            // A modification without listed targets is treated as applying to any residue. The
            // limit sites are then ignored, because this branch never reads them.
            if (pdmod.ModificationTargets.Count() < 1)
            {
                targets.Add(Modification.ModSite.Any);
            }
            else
            {
                // With a limit, a target is kept only if its residue is among the chosen ones. If
                // none match, the set ends up empty, not Any.
                foreach (AminoAcidModificationTarget site in pdmod.ModificationTargets)
                {
                    if (limit)
                    {
                        // Linear search over the chosen residues, which are few. The first match
                        // ends the search.
                        bool isLimitSite = false;
                        char c = site.AminoAcid.OneLetterCode;
                        for (int i2 = 0; i2 < limitSiteArray.Length; i2++)
                        {
                            if (c == limitSiteArray[i2])
                            {
                                isLimitSite = true;
                                break;
                            }
                        }
                        // A residue the user did not choose is dropped from this modification's
                        // targets.
                        if (!isLimitSite)
                            continue;
                    }

                    // A HashSet, so the same residue listed twice adds one target only.
                    targets.Add(Modification.SiteFromChar(site.AminoAcid.OneLetterCode));
                }
            }

            // The modification carries its Unimod number, name, monoisotopic mass shift, position
            // and site set. The engine gets no host ID; that is kept in the dictionaries instead.
            Modification mod = new Modification(unimod, pdmod.Name, pdmod.DeltaMonoisotopicMass, pos, targets);
            // It is added even if the same accession was recorded before. Only the dictionaries
            // keep the first entry.
            mods.Add(mod);
        }

        /// <summary>
        /// Generate modifications and add them to the AvailableModifications class.
        /// </summary>
        private void SetupModifications()
        {
            // Must run first: it creates the Unimod dictionaries that the two parse calls after it
            // write into.
            List<Modification> discovererMods = ImportDiscovererModifications();
            // Residue and terminal dynamic mods chosen by the user. They are the second argument
            // to InitializeModifications.
            List<Modification> userModsV = ParseDynamicModifications();
            // Static selections are parsed only so that they can be counted in the open-search
            // check.
            List<Modification> staticUserModsT = ParseStaticModifications();

            // With limited open search and no user modifications there is nothing to search for,
            // so open search is switched off. This writes the node's field, so the change holds
            // for every later batch.
            if (performOpenSearch && limitOpenSearch && userModsV.Count < 1 && staticUserModsT.Count < 1)
                performOpenSearch = false;

            // AvailableModifications is called as a class, and the IsInitialized guard means only
            // the first call sets its content. Later calls, including from another node instance,
            // leave the registered modifications unchanged.
            if (!AvailableModifications.IsInitialized())
                AvailableModifications.InitializeModifications(discovererMods, userModsV);
        }

        /// <summary>
        /// This function is called after all the parameters in this class are initialized
        /// </summary>
        /// <param name="parameters">Parameter collection containing parameters.</param>
        public override void InitializeParameters(IDictionary<string, Parameter> parameters)
        {
        }

        /// <summary>
        /// Called when the MassSpecSearchNode finds spectra that need to be searched.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="spectraSent">Spectra to search.</param>
        protected override void OnSpectraSentForSearch(IProcessingNode sender, MassSpectrumCollection spectraSent)
        {
            // The first delivery of spectra triggers the one-time setup. Everything in this block
            // has to finish before any batch is searched, because PerformSearch needs the library
            // stores and the Unimod maps.
            if (!this.LibsAreLoaded)
            {
                // Start message; an assembly version is added when one can be read.
                string method = "Starting MS Ana Spectral Library Search";
                try
                {
                    // Reads the version from the named DLL file. Any failure, such as a missing
                    // file, is caught right below and the message is sent without a version.
                    Version version = System.Reflection.AssemblyName.GetAssemblyName("MIVEVEX.MSAnaNode.dll").Version;
                    method += " Version " + version.ToString();
                }
                catch (Exception) { }
                SendAndLogMessage(method, true);

                // Modifications are set up before the libraries are opened. This step can turn off
                // open search, and OpenLibraries passes that flag to WriteSpectrumRecords.
                SetupModifications();

                // Exports, loads and indexes the target libraries, and the decoy ones when needed.
                // This can take long on first use, but the export and decoy files are cached on
                // disk.
                this.OpenLibraries();

                // A mapping file is built for every pair of FASTA file and library; for example, 2
                // FASTA files and 3 libraries give 6 calls. With no FASTA files, this loop does
                // nothing.
                foreach (FastaFile fasta in FastaDatabases)
                {
                    foreach (SpectrumLibrary library in SpectrumLibraries)
                    {
                        this.CreateMappingFile(library, fasta);
                    }
                }

                // Set only after the whole setup succeeds. An exception above leaves it false, so
                // the next delivery would try the setup again.
                this.LibsAreLoaded = true;
            }

            // The stopwatch adds up across calls, so the total time includes every batch searched
            // here and in OnAllSpectraSentForSearch.
            this.StopWatchTotalSearchTime.Start();
            this.numberOfSearchedSpectra += spectraSent.Count;

            // Spectra wait here until the stack is large enough. The rest is searched in
            // OnAllSpectraSentForSearch.
            this.stackedInputSpectra.AddRange(spectraSent);
            // Uses >= so a batch can be bigger than the setting. For example, with 50000 and
            // deliveries of 20000, the third delivery brings the stack to 60000, and all 60000 are
            // searched at once.
            if (this.stackedInputSpectra.Count >= maxNumberSpectra)
            {
                // The target pass always runs first. Both passes read the same
                // stackedInputSpectra, so the stack may only be cleared after the second one.
                PerformSearch(false);

                // Decoys are searched when the workflow asks for decoys or when the user forces
                // it. OpenLibraries used the same condition to build the decoy stores.
                if (DecoySearch.Value || ForceDecoySearch.Value) // second pass for decoy searches
                {
                    PerformSearch(true);
                }
                // Clearing after both passes starts the next batch empty.
                this.stackedInputSpectra.Clear();

            }

            this.StopWatchTotalSearchTime.Stop();
        }

        // Called once all spectra have been delivered. It searches whatever is left on the stack,
        // then closes the library store connections.
        protected override void OnAllSpectraSentForSearch(IProcessingNode sender, ResultsArguments eventArgs)
        {
            // When the stack is empty, for example because the last delivery filled a full batch,
            // no search runs and only the connections are closed.
            if (this.stackedInputSpectra.Count > 0)
            {
                this.StopWatchTotalSearchTime.Start();
                try
                {
                    // The count reported is the size of the final partial batch, not the total
                    // searched.
                    SendAndLogMessage(string.Format("Searching {0} input spectra in spectral libraries.", stackedInputSpectra.Count), true);

                    // The same two-pass order as in OnSpectraSentForSearch: target first, then
                    // decoys on the unchanged stack.
                    PerformSearch(false);

                    if (DecoySearch.Value || ForceDecoySearch.Value) // second pass for decoy searches
                    {
                        PerformSearch(true);
                    }
                }
                catch (Exception e)
                {
                    // The error message is sent to the host log before the exception is rethrown
                    // unchanged.
                    SendAndLogErrorMessage(e.Message, true);
                    // A bare throw keeps the original exception and stack trace for the host.
                    throw;
                }
                this.StopWatchTotalSearchTime.Stop();
                // Runs only if both passes succeeded, because an exception leaves the block before
                // this line.
                this.stackedInputSpectra.Clear();
            }

            // Connections are closed after the last search. The accessors exist only when spectra
            // were sent, and the decoy one only when decoy search was enabled in OpenLibraries.
            targetDatabaseAccessor?.CloseConnection();

            // Checked with the same flags as in OpenLibraries, so the decoy accessor is only
            // closed when it was meant to be created.
            if (DecoySearch.Value || ForceDecoySearch.Value)
            {
                decoyDatabaseAccessor?.CloseConnection();
            }

        }

        // Searches the stacked spectra against the target store, or the decoy store when
        // isDecoySearch is true. It turns every result into ranked PSMs with scores, modifications
        // and proteins, persists them, and writes the four custom columns. For targets only, it
        // also links PSMs to FASTA proteins through the library mapping. If the engine finds
        // nothing, the method returns before anything is persisted.
        private void PerformSearch(bool isDecoySearch)
        {
            // A new query accessor per call holds only the current stack. AddSpectra returns the
            // records that are written to SQLite next.
            PDQuerySpecAccessor pdqsa = new PDQuerySpecAccessor();
            List<SpectrumRecord> queryRecords = pdqsa.AddSpectra(this.stackedInputSpectra);

            string dirPath = this.NodeScratchDirectory;
            // Every batch and pass uses the same file name in the node's scratch directory. The
            // connection is closed right after the search, before the next call reuses the name.
            SQLiteSpectrumAccessor queryDatabaseAccessor = new SQLiteSpectrumAccessor(pdqsa, Path.Combine(dirPath, "msana_sql_query"));
            queryDatabaseAccessor.WriteSpectrumRecords(queryRecords, false, false);
            // The index is built after all query records are written, the same write-then-index
            // order OpenLibraries uses for the library stores.
            queryDatabaseAccessor.CreateIndex();

            // The library store is the only thing that differs between the passes. GetRatio turns
            // the CPU share into a fraction, for example "50%" into 0.5.
            MSAna.Core.MSAna search = new MSAna.Core.MSAna(queryDatabaseAccessor, isDecoySearch ? decoyDatabaseAccessor : targetDatabaseAccessor, precursorMassTolerance,
                                                                   fragmentMassTolerance, shiftNumber, peakShadowing, shadowWindow, performOpenSearch, limitOpenSearch,
                                                                   openSimilarityTolerance, PeaksPerQuerySpectrum.Value, PeaksPerLibrarySpectrum.Value,
                                                                   removePrecursorIons, GetRatio(usedPercantageCores), debugMode);

            // Collects one PeptideSpectrumMatches per query spectrum. Every later step, from
            // protein mapping to persistence, works on this collection.
            PeptideSpectrumMatchesCollection ioPeptidesAggregated = new PeptideSpectrumMatchesCollection();

            // Used only for the FASTA protein lookups of the target pass.
            SpectrumLibraryData libDat = new SpectrumLibraryData();

            // SEARCH
            List<Result> results = search.Search();

            // The query store is only needed by the engine, so it is closed as soon as the results
            // are in.
            queryDatabaseAccessor.CloseConnection();

            // Maps each new PSM's PeptideID to the ID of the library spectrum it matched. This is
            // the key that joins PSMs to FASTA protein connections.
            Dictionary<int, long> newPeptidesToSpectra = new Dictionary<int, long>();
            // For each FASTA file, the list of (library spectrum ID, protein IDs) pairs retrieved
            // for this batch.
            Dictionary<FastaFile, IEnumerable<Tuple<long, List<int>>>> proteinConnectionsByFASTA = new Dictionary<FastaFile, IEnumerable<Tuple<long, List<int>>>>();
            // For each FASTA file, maps a protein ID to the set of PSM IDs connected to it. This
            // is the input to TransferAndPersistConnectedTargetProteins.
            Dictionary<FastaFile, Dictionary<int, HashSet<int>>> proteinWithPSMIDs = new Dictionary<FastaFile, Dictionary<int, HashSet<int>>>();

            // Proteins named in the library, keyed by their temporary ID from annotatedProteinID.
            // They are persisted as imported proteins after the loop.
            Dictionary<int, FastaFileEntry> currentNRFasta = new Dictionary<int, FastaFileEntry>();
            // PSM IDs that got at least one FASTA protein. Such PSMs do not keep their proteins
            // from the library.
            HashSet<int> annotatedPeptides = new HashSet<int>();

            // Each of the four dictionaries below is keyed by PeptideID and becomes one custom
            // column in CommitCustomFields.
            Dictionary<int, int> gSearchSpaceDict = new Dictionary<int, int>();//NrPeptidesDict
            Dictionary<int, int> gLibScanDict = new Dictionary<int, int>();
            Dictionary<int, string> gLibFilesDict = new Dictionary<int, string>();
            Dictionary<int, bool> gIsSyntDict = new Dictionary<int, bool>();

            // One engine result per query spectrum.
            foreach (Result r in results)
            {
                // Every PSM from this node is created with zero missed cleavages.
                short numMissCleavages = 0;
                // Rank counts score groups, not peptides. All peptides that share a score key get
                // the same rank.
                int rank = 1; // current rank
                // The query spectrum ID comes back as text and must be a plain integer, or
                // Int32.Parse throws and the batch fails.
                PeptideSpectrumMatches ioPeptides = new PeptideSpectrumMatches(Int32.Parse(r.QuerySpectrumID), r.NrPeptides);

                // Score keys are walked from last to first. Rank 1 goes to the key visited first,
                // and the loop stops after ShowTopRanks keys.
                foreach (double score in r.Scores.Keys.Reverse())
                {
                    // Indices into the result's parallel arrays (Peptides, MatchedIons, LibFiles,
                    // LibScans, IsSynthetic, AddScores, Proteins) for all peptides with this
                    // score.
                    foreach (int i in r.Scores[score])
                    {
                        // The formatted sequence is used both for the PSM and as the sequence of
                        // any library-named protein entry created below.
                        string formattedPeptide = ChemicalUtils.FormatPeptideSequence(r.Peptides[i]);
                        // The host assigns the PSM's PeptideID here. Every dictionary below is
                        // keyed by that ID.
                        PeptideMatch psm = this.ProcessingServices.PeptideSpectrumMatchService.CreatePeptideMatch(formattedPeptide, (short)r.MatchedIons[i].Item2, (short)r.MatchedIons[i].Item1, numMissCleavages);
                        psm.SearchEngineRank = rank;
                        // The library file ID is resolved through the accessor of the current
                        // pass, so decoy PSMs show decoy file names.
                        string libName = GetLibraryName(r.LibFiles[i], isDecoySearch ? decoyLibraryAccessor : targetLibraryAccessor);
                        int libScan = r.LibScans[i];
                        bool syn = r.IsSynthetic[i];

                        // Dictionary.Add throws on a repeated key, so each PeptideID must be new
                        // within the batch.
                        gSearchSpaceDict.Add(psm.PeptideID, r.NrPeptides);
                        gLibFilesDict.Add(psm.PeptideID, libName);
                        gLibScanDict.Add(psm.PeptideID, libScan);
                        gIsSyntDict.Add(psm.PeptideID, syn);

                        // Starts at zero. CalculateAndAssignRanksAndDeltaScores runs on these
                        // matches later.
                        psm.DeltaScore = 0.0;
                        // The AnaScore value is the score key of this group. The other values come
                        // from the per-peptide arrays.
                        psm.AddScore("AnaScore", score);
                        // AddScores indices 0 to 8 must line up with the score fields: pA, pHGT,
                        // Dot, pKT, pKTap, pLotQ, pLotL, peaksQ, peaksL.
                        psm.AddScore("pA", r.AddScores[i][0]);
                        psm.AddScore("pHGT", r.AddScores[i][1]);
                        psm.AddScore("Dot", r.AddScores[i][2]);
                        psm.AddScore("pKT", r.AddScores[i][3]);
                        psm.AddScore("pKTap", r.AddScores[i][4]);
                        psm.AddScore("pLotQ", r.AddScores[i][5]);
                        psm.AddScore("pLotL", r.AddScores[i][6]);
                        psm.AddScore("peaksQ", r.AddScores[i][7]);
                        psm.AddScore("peaksL", r.AddScores[i][8]);
                        psm.AddScore("matchedIons", r.MatchedIons[i].Item1);

                        // some modification stuff
                        PeptideAcid[] peptide = r.Peptides[i];
                        // The engine's peptide array is read with its first and last elements as
                        // the peptide termini, and the residues in between.
                        for (int ii = 0; ii < peptide.Length; ii++)
                        {
                            // Each element can carry more than one modification, and each is
                            // translated on its own.
                            if (peptide[ii].HasModification())
                            {
                                List<Modification> mods = peptide[ii].Modifications;
                                Modification mod = null;
                                for (int k = 0; k < mods.Count; k++)
                                {
                                    mod = mods[k];
                                    int position = 0;
                                    int unimod = mod.Unimod;
                                    int DiscovererID = -1;
                                    // A modification on element 0 is looked up only in the
                                    // N-terminal map. If its accession is not there, it is not
                                    // added to the PSM.
                                    if (ii == 0)
                                    {
                                        if (uniModNterm.TryGetValue(unimod, out DiscovererID))
                                        {
                                            // Terminal modifications take only the host ID and
                                            // terminus type, with no residue position.
                                            PeptideTerminalModification nTermMod = new PeptideTerminalModification(DiscovererID, AminoAcidModificationPositionType.NterminalPeptide);
                                            psm.AddTerminalModification(nTermMod);
                                        }
                                    }
                                    else if (ii == peptide.Length - 1)
                                    {
                                        // A modification on the last element is looked up in the
                                        // C-terminal map, and is likewise not added when its
                                        // accession is missing.
                                        if (uniModCterm.TryGetValue(unimod, out DiscovererID))
                                        {
                                            PeptideTerminalModification cTermMod = new PeptideTerminalModification(DiscovererID, AminoAcidModificationPositionType.CterminalPeptide);
                                            psm.AddTerminalModification(cTermMod);
                                        }
                                    }
                                    else
                                    {
                                        // Internal residues use the map for modifications allowed
                                        // anywhere. Its entries come from host modifications,
                                        // through ImportDiscovererModifications.
                                        DiscovererID = uniModPep[unimod];
                                        // Element index minus one gives the host's zero-based
                                        // residue position; for example, a modification on element
                                        // 3 becomes position 2, the third residue.
                                        position = ii - 1;
                                        PeptideModification pepMod = new PeptideModification(DiscovererID, position, false);
                                        psm.AddModification(pepMod);
                                    }
                                }
                            }
                        }

                        // Starts from no proteins, so the PSM carries only the temporary IDs from
                        // this result's protein list.
                        psm.ProteinIDs.Clear();

                        // Collects this PSM's protein entries locally, and adds them to the shared
                        // currentNRFasta in one step under the lock.
                        var protById = new Dictionary<int, FastaFileEntry>();
                        foreach (String proth in r.Proteins[i])
                        {
                            // Only the accession is kept from each protein header the library
                            // reports.
                            string newprothead = ChemicalUtils.ExtractAccession(proth);
                            // Builds an entry whose header names the accession and the library
                            // file, and whose sequence is the peptide itself, not a full protein.
                            FastaFileEntry fastaEntry = new FastaFileEntry(">" + newprothead + " from spectral library " + libName, formattedPeptide);

                            // Atomic increment gives each protein occurrence a new temporary ID,
                            // so the same accession on two PSMs gives two entries; for example,
                            // the first two proteins ever seen get 1 and 2.
                            int annoID = Interlocked.Increment(ref this.annotatedProteinID);
                            protById.Add(annoID, fastaEntry);

                            psm.AddProteinID(annoID);
                        }

                        // The match is added to the spectrum's collection before the rank check. A
                        // group that passes the cut-off always has all its peptides included.
                        ioPeptides.AddMatch(psm);

                        // Shared batch collections are only changed under the lock.
                        lock (this.sync)
                        {
                            currentNRFasta.AddAll(protById);
                            // Each peptide is mapped to its library spectrum, and that ID is
                            // what RetrieveProteinIdsForIdentifiedSpectra is queried with.
                            newPeptidesToSpectra.Add(psm.PeptideID, libScan);
                        }
                    }

                    // The cut-off is checked after a whole score group. For example, with
                    // ShowTopRanks 5, the loop stops once the fifth key is done and rank has
                    // become 6.
                    rank++;
                    if (ShowTopRanks.Value != 0 && rank > ShowTopRanks.Value)
                        break;

                }

                // The spectrum's matches are added to the batch and then ranked and filtered by
                // the host services, under the same lock as the other shared updates.
                lock (this.sync)
                {
                    ioPeptidesAggregated.Add(ioPeptides);
                    // Ranks and delta scores are computed from the node's main PSM score.
                    this.ProcessingServices.PeptideSpectrumMatchService.CalculateAndAssignRanksAndDeltaScores(this.MainPsmScore, ioPeptides);
                    // The host's rank and delta filter is applied to this spectrum's matches after
                    // ranking.
                    this.ProcessingServices.PeptideSpectrumMatchService.ApplyDeltaCnAndRankFilter(this, ioPeptides);
                }


            }

            // With no matches there is nothing to persist, so no custom columns are written and no
            // library IDs are registered for this pass.
            if (ioPeptidesAggregated.Count < 1)
                return; // no results, nothing else to do

            // FASTA protein mapping runs only in the target pass and only when FASTA files are
            // selected. Decoy PSMs keep only their proteins from the library.
            if (FastaDatabases.Count() > 0 && !isDecoySearch)
            {
                foreach (FastaFile fasta in FastaDatabases)
                {
                    // Protein connections are gathered from every library for this FASTA file into
                    // one list of (library spectrum ID, protein IDs) pairs.
                    var protByFasta = new List<Tuple<long, List<int>>>();
                    foreach (SpectrumLibrary library in SpectrumLibraries)
                    {
                        // The query uses the library spectrum IDs of all PSMs in this batch, the
                        // values of newPeptidesToSpectra.
                        protByFasta.AddRange(libDat.RetrieveProteinIdsForIdentifiedSpectra(library, newPeptidesToSpectra.Values.ToList(), fasta.ID).ToList());
                    }
                    // One entry per FASTA file. proteinWithPSMIDs gets an empty map alongside it
                    // so the parallel loop can index it without checking.
                    proteinConnectionsByFASTA.Add(fasta, protByFasta);
                    proteinWithPSMIDs.Add(fasta, new Dictionary<int, HashSet<int>>());
                }

                // map proteins
                object protsync = new object();
                // Each iteration handles one spectrum's matches. The lookups are read-only, and
                // the writes go through protsync.
                Parallel.ForEach(ioPeptidesAggregated, (psmMatch) =>
                {
                    foreach (PeptideMatch psm in psmMatch.Matches)
                    {
                        int peptideID = psm.PeptideID;

                        // Every PSM is compared with every retrieved pair of every FASTA file. The
                        // cost grows with PSMs times pairs.
                        foreach (FastaFile fasta in proteinConnectionsByFASTA.Keys)
                        {
                            foreach (Tuple<long, List<int>> protByfasta in proteinConnectionsByFASTA[fasta])
                            {
                                // A pair applies when its library spectrum ID equals the spectrum
                                // the PSM matched, the link recorded in newPeptidesToSpectra.
                                if (protByfasta.Item1 == newPeptidesToSpectra[peptideID])
                                {
                                    foreach (int proteinId in protByfasta.Item2)
                                    {
                                        // The FASTA maps and annotatedPeptides are shared by all
                                        // parallel iterations, so they are changed only under this
                                        // lock.
                                        lock (protsync)
                                        {
                                            HashSet<int> peptideIDs;
                                            // A protein's PSM set is created on first use. For
                                            // example, PSM 17 matching spectrum 42, with pair (42,
                                            // [5, 9]), ends up in the sets of proteins 5 and 9.
                                            if (!proteinWithPSMIDs[fasta].TryGetValue(proteinId, out peptideIDs))
                                            {
                                                peptideIDs = new HashSet<int>();
                                            }
                                            peptideIDs.Add(peptideID);
                                            proteinWithPSMIDs[fasta][proteinId] = peptideIDs;
                                            // Marks the PSM as FASTA-mapped, so the protein step
                                            // below does not give it its proteins from the
                                            // library.
                                            annotatedPeptides.Add(peptideID);
                                        }
                                    }
                                }
                            }
                        }
                    }
                });

            }

            // Stays empty when no library proteins were collected. It is only read when
            // currentNRFasta has entries.
            Dictionary<int, long> proteinIDMap = new Dictionary<int, long>();
            // Only proteins the library names are persisted here. Proteins from FASTA files are
            // handled later by TransferAndPersistConnectedTargetProteins.
            if (currentNRFasta.Count > 0)
            {

                if (!isDecoySearch)
                {
                    // The returned map translates each temporary ID into the ID under which the
                    // protein was stored as a target.
                    proteinIDMap = this.ProcessingServices.PeptideSpectrumMatchService.PersistImportedTargetProteins<int>(this, currentNRFasta);
                }
                else
                {
                    // In the decoy pass, the library-named proteins are stored as decoy proteins
                    // instead.
                    proteinIDMap = this.ProcessingServices.PeptideSpectrumMatchService.PersistImportedDecoyProteins<int>(this, currentNRFasta);
                }
            }

            if (currentNRFasta.Count > 0) // first link in mapping, then traverse targets and link proteins
            {
                // Each spectrum's matches are handled by one iteration, so each PSM's ProteinIDs
                // is only changed by one thread.
                Parallel.ForEach(ioPeptidesAggregated, (psmMatch) =>
                {
                    foreach (PeptideMatch psm in psmMatch.Matches)
                    {
                        int peptideID = psm.PeptideID;

                        // The temporary IDs are copied first, because the list is cleared on the
                        // next line before they are read.
                        HashSet<int> currentAnnotatedProteins = new HashSet<int>(psm.ProteinIDs);
                        // Cleared for every PSM. FASTA-mapped PSMs are left without stored
                        // proteins here, since their connections are persisted separately below.
                        psm.ProteinIDs.Clear();

                        // Only PSMs with no FASTA protein fall back to the proteins their library
                        // spectrum names.
                        if (!annotatedPeptides.Contains(peptideID))
                        {
                            foreach (int currentAnnotatedProteinID in currentAnnotatedProteins)
                            {
                                // Each temporary ID came from protById and so was part of
                                // currentNRFasta when it was persisted.
                                long proteinSequenceID = proteinIDMap[currentAnnotatedProteinID];
                                psm.AddProteinSequenceIds(proteinSequenceID);
                            }

                        }
                    }
                });
            }


            if (!isDecoySearch)
            {
                // Target PSMs are persisted with their scores, modifications and protein sequence
                // IDs.
                base.PersistTargetPeptideSpectrumMatches(ioPeptidesAggregated, null, true, false);
            }
            else
            {
                // Decoy PSMs go to the decoy table with the same flags.
                base.PersistDecoyPeptideSpectrumMatches(ioPeptidesAggregated, null, true, false);
            }

            if (!isDecoySearch)
            {
                // FASTA protein connections exist only for targets. They are handed over after the
                // PSMs are persisted, one FASTA file at a time.
                foreach (FastaFile fasta in proteinWithPSMIDs.Keys)
                {
                    // GenerateList turns the protein-to-PSM-ID map into the list form this service
                    // takes.
                    this.ProcessingServices.PeptideSpectrumMatchService.TransferAndPersistConnectedTargetProteins(this, this.GenerateList(proteinWithPSMIDs[fasta]), fasta);
                }
            }

            // Library IDs are registered from the accessor of the current pass.
            TextBasedLibSpecAccessor libAccessor;
            if (!isDecoySearch)
            {
                libAccessor = targetLibraryAccessor;
            }
            else
            {
                libAccessor = decoyLibraryAccessor;
            }

            // Adds an empty inner dictionary for every library ID not yet in
            // m_identifiedPeptidesToSpectra. Existing entries are left as they are.
            foreach (int libProviderID in libAccessor.GetLibraryIDs())
            {
                Dictionary<int, long> libraryConnection;
                if (!m_identifiedPeptidesToSpectra.TryGetValue(libProviderID, out libraryConnection))
                {
                    m_identifiedPeptidesToSpectra.Add(libProviderID, new Dictionary<int, long>());
                }
            }


            // The generic argument picks whether the four columns go on the target or the decoy
            // PSM entity.
            if (!isDecoySearch)
            {
                this.CommitCustomFields<TargetPeptideSpectrumMatch>(gSearchSpaceDict, gLibFilesDict, gLibScanDict, gIsSyntDict);
            }
            else
            {
                this.CommitCustomFields<DecoyPeptideSpectrumMatch>(gSearchSpaceDict, gLibFilesDict, gLibScanDict, gIsSyntDict);
            }
        }

        /// <summary>
        /// Adds custom fields to the schema
        /// </summary>
        /// <param name="searchSpaceCustomDataDict"></param>
        /// <param name="libraryFileCustomDataDict"></param>
        /// <param name="libraryScanCustomDataDict"></param>
        /// <param name="syntheticSpectrumCustomDataDict"></param>
        private void CommitCustomFields<TargetOrDecoyPeptideMatch>(Dictionary<int, int> searchSpaceCustomDataDict,
                                                                   Dictionary<int, string> libraryFileCustomDataDict,
                                                                   Dictionary<int, int> libraryScanCustomDataDict,
                                                                   Dictionary<int, bool> syntheticSpectrumCustomDataDict) where TargetOrDecoyPeptideMatch : PeptideSpectrumMatch
        {
            // Creates the column on first use and returns it on later calls, so every batch writes
            // to the same four columns. The names passed here identify the columns, so they must
            // stay the same between batches.
            var searchSpaceColumn = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, int>(
                                                                               this.ProcessingNodeInfo, base.WorkflowID, "Search Space", Thermo.Magellan.EntityDataFramework.GridVisibility.Visibility_high,
                                                                               "MSAna_Search_Space", PlotType.number_integer, "0", Thermo.Magellan.EntityDataFramework.GridCellHAlign.Right);
            // The library file name column, filled with the MSP base name from GetLibraryName.
            var libraryFileColumn = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, string>(
                                                                               this.ProcessingNodeInfo, base.WorkflowID, "Library File", Thermo.Magellan.EntityDataFramework.GridVisibility.Visibility_high,
                                                                               "MSAna_Library_File", PlotType.category, "0", Thermo.Magellan.EntityDataFramework.GridCellHAlign.Right);
            // The library scan column, filled with the library spectrum ID each PSM matched.
            var libraryScanColumn = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, int>(
                                                                               this.ProcessingNodeInfo, base.WorkflowID, "Library Scan", Thermo.Magellan.EntityDataFramework.GridVisibility.Visibility_high,
                                                                               "MSAna_Library_Scan", PlotType.number_integer, "0", Thermo.Magellan.EntityDataFramework.GridCellHAlign.Right);
            // Flag column showing whether the matched library spectrum is marked synthetic in the
            // engine result.
            var syntheticColumn = base.ProcessingServices.EntityDataStorageService.GetOrCreateNodeInstanceProperty<TargetOrDecoyPeptideMatch, bool>(
                                                                               this.ProcessingNodeInfo, base.WorkflowID, "Synthetic", Thermo.Magellan.EntityDataFramework.GridVisibility.Visibility_high,
                                                                               "MSAna_Synthetic_Flag", PlotType.category, "0", Thermo.Magellan.EntityDataFramework.GridCellHAlign.Right);

            // Each dictionary maps PeptideID to the value. Only PSMs from the current batch and
            // pass are written.
            base.ProcessingServices.EntityDataStorageService.UpdateItems(searchSpaceColumn, base.WorkflowID, searchSpaceCustomDataDict);
            base.ProcessingServices.EntityDataStorageService.UpdateItems(libraryFileColumn, base.WorkflowID, libraryFileCustomDataDict);
            base.ProcessingServices.EntityDataStorageService.UpdateItems(libraryScanColumn, base.WorkflowID, libraryScanCustomDataDict);
            base.ProcessingServices.EntityDataStorageService.UpdateItems(syntheticColumn, base.WorkflowID, syntheticSpectrumCustomDataDict);
        }

        /// <summary>
        /// Creates a mapping list
        /// </summary>
        /// <param name="proteinIDs">old map</param>
        /// <returns>a new list for the map</returns>
        private IList<Tuple<int, IEnumerable<int>>> GenerateList(Dictionary<int, HashSet<int>> proteinIDs)
        {
            // One tuple per protein: the protein ID and the IDs of the PSMs connected to it.
            var returnedList = new List<Tuple<int, IEnumerable<int>>>(proteinIDs.Count);
            foreach (var kvp in proteinIDs)
            {
                // The HashSet itself becomes the tuple's sequence; it is handed over as it is, not
                // copied.
                var tuple = new Tuple<int, IEnumerable<int>>(kvp.Key, kvp.Value);
                returnedList.Add(tuple);
            }

            // The list follows the dictionary's order, which is not sorted by protein ID.
            return returnedList;
        }

        /// <summary>
        /// Opens the libraries and scans them if not done already
        /// </summary>
        private void OpenLibraries()
        {
            // The SQLite library stores live in the node's scratch directory unless ForceInMemory
            // is set.
            string dirPath = this.NodeScratchDirectory;

            // Target libraries
            this.targetLibraryAccessor = new TextBasedLibSpecAccessor(targetDatabaseAccessor);
            // ForceInMemory picks the second constructor call, which is given no file path.
            // Otherwise the target store is a file in the scratch directory.
            if (!ForceInMemory.Value)
            {
                this.targetDatabaseAccessor = new SQLiteSpectrumAccessor(this.targetLibraryAccessor, Path.Combine(dirPath, "msana_sql_target"));
            }
            else
            {
                this.targetDatabaseAccessor = new SQLiteSpectrumAccessor(this.targetLibraryAccessor, "");
            }

            // Decoy libraries
            if (DecoySearch.Value || ForceDecoySearch.Value)
            {
                this.decoyLibraryAccessor = new TextBasedLibSpecAccessor(decoyDatabaseAccessor);
                if (!ForceInMemory.Value)
                {
                    this.decoyDatabaseAccessor = new SQLiteSpectrumAccessor(this.decoyLibraryAccessor, Path.Combine(dirPath, "msana_sql_decoy"));
                }
                else
                {
                    this.decoyDatabaseAccessor = new SQLiteSpectrumAccessor(this.decoyLibraryAccessor, "");
                }
            }

            // Each library is exported, loaded and given decoys in turn. The indexes are built
            // once, after the last library.
            foreach (SpectrumLibrary lib in SpectralLibraries.Values)
            {
                SendAndLogMessage(string.Format("Scanning spectrum library {0}", lib.LibraryName), true);
                // Only the library's higher-energy collisional dissociation (HCD) file is used for
                // the search.
                string libspec_file = lib.GetFilePathForStandardLibraryFile(SpectrumLibraryFileType.HighCollisionalDissociation);
                string libname = Path.GetFileNameWithoutExtension(libspec_file);

                // load target library file
                string anadbdir = Directory.GetParent(Path.GetDirectoryName(libspec_file)) + @"\AnaDB";
                Directory.CreateDirectory(anadbdir);
                Directory.CreateDirectory(Path.Combine(anadbdir, libname));
                string libtargets = Path.Combine(anadbdir, libname, "target"); // different targets for each library
                // An existing target folder counts as finished, so the export is skipped. Deleting
                // that folder forces a new export.
                if (!Directory.Exists(libtargets))
                {
                    Directory.CreateDirectory(libtargets);

                    SendAndLogMessage(string.Format("Constructing target spectrum library from {0}", lib.LibraryName), true);

                    try
                    {
                        // The connection is opened only for the export and closed at the end of
                        // the using block.
                        using (var connectionInfo = SpectrumLibraryHelper.OpenSpectrumLibraryConnectionForRead(lib.GetFilePathForStandardLibraryFile(SpectrumLibraryFileType.HighCollisionalDissociation)))
                        {
                            string basename = Path.Combine(libtargets, libname);
                            // The library is exported as NIST MSP text with annotations, with each
                            // spectrum's index written as its protein. Decoy mode is off, because
                            // decoys are made separately below.
                            var exporter = new SpectrumLibraryExporter(connectionInfo, basename)
                            {
                                ExportFormat = ExportLibraryFormat.NistMsp,
                                ExportInDecoyMode = false,
                                FileBaseName = basename,
                                ExportSpectrumIndexAsProtein = true,
                                WriteAnnotations = true
                            };

                            // The export can be split over several files. Each MSP file is loaded
                            // separately below.
                            exporter.ExportAsMultipleFiles();
                        }
                    }
                    catch (Exception e)
                    {
                        // Removes the partial folder so that the next run does not take an
                        // incomplete export for a finished one.
                        Directory.Delete(libtargets, true);
                        SendAndLogErrorMessage("Target file generation aborted.", true);
                        throw e;
                    }
                }

                // Every MSP file in the target folder is loaded, whether it was exported now or in
                // an earlier run.
                foreach (String file in Directory.GetFiles(libtargets, "*.msp"))
                {
                    // The reader parses the file and returns its spectrum records for the store.
                    List<SpectrumRecord> libraryRecords = this.targetLibraryAccessor.AddSpectrumLibraryFile(file);

                    // add to database and retrieve the list of inserted spectra, so only newly imported spectra are used for decoy /.../
                    HashSet<long> newInsertions = this.targetDatabaseAccessor.WriteSpectrumRecords(libraryRecords, performOpenSearch, limitOpenSearch);

                    // second decoy file
                    if (DecoySearch.Value || ForceDecoySearch.Value)
                    {
                        // load decoy file
                        string libdecoys = Path.Combine(anadbdir, libname, "decoy");
                        // The decoy folder sits next to the target folder. It is created when
                        // missing, and existing decoy files are reused.
                        if (!Directory.Exists(libdecoys))
                        {
                            Directory.CreateDirectory(libdecoys);
                        }

                        IDecoyLibraryGenerator generator = null;
                        // Swap Precursor keeps the spectra and changes precursors only, so it
                        // needs none of the sequence settings.
                        if (DecoyMethod.Value.Equals("Swap Precursor"))
                        {
                            generator = new SwapDecoyGenerator(false);
                        }
                        else
                        {

                            // Starts as Shift, so a value that matches no case below produces
                            // shifted decoys.
                            DecoyType dt = DecoyType.Shift;
                            switch (DecoyMethod.Value)
                            {
                                case "Shift Sequence":
                                    dt = DecoyType.Shift;
                                    break;
                                case "Shuffle Sequence":
                                    dt = DecoyType.Shuffle;
                                    break;
                                case "Reverse Sequence":
                                    dt = DecoyType.Reverse;
                                    break;
                            }

                            // Sequence decoys move annotated peaks using the fragment tolerance,
                            // the library index and the peak shadowing settings.
                            generator = new SequenceDecoyGenerator(dt, fragmentMassTolerance, shiftNumber, peakShadowing, shadowWindow);
                        }

                        // The decoy file name is the target file name plus the generator's
                        // identifier. Settings that give a different identifier get their own
                        // cached file.
                        string decoyfile = Path.Combine(libdecoys, Path.GetFileNameWithoutExtension(file) + generator.GetDecoyFileIdentifier() + ".msp");
                        // An existing decoy file is reused without being generated again.
                        if (!File.Exists(decoyfile))
                        {
                            // generate decoy file
                            try
                            {
                                SendAndLogMessage(string.Format("Constructing decoy spectrum library from {0} using {1}", lib.LibraryName, DecoyMethod.Value), true);
                                // Only the spectra just written to the target store, the
                                // newInsertions IDs, are used to build this file's decoys.
                                generator.CreateDecoyLibrary(decoyfile, targetDatabaseAccessor, newInsertions);
                            }
                            catch (Exception e)
                            {
                                // A partial decoy file is deleted so that a later run does not
                                // reuse it. The error is logged, and loading continues.
                                if (File.Exists(decoyfile))
                                    File.Delete(decoyfile);
                                SendAndLogErrorMessage("Error during decoy file generation." + e.Message, true);
                            }
                        }

                        // load decoy db
                        List<SpectrumRecord> decoyLibraryRecords = decoyLibraryAccessor.AddSpectrumLibraryFile(decoyfile);
                        // Decoy records are written with the same open-search flags as the
                        // targets.
                        decoyDatabaseAccessor.WriteSpectrumRecords(decoyLibraryRecords, performOpenSearch, limitOpenSearch);
                    }

                }

            }

            // The target index is built once, after all libraries and their files are loaded.
            this.targetDatabaseAccessor.CreateIndex();

            if (DecoySearch.Value || ForceDecoySearch.Value)
            {
                // The decoy store gets its index only when it was created in the decoy branch
                // above.
                this.decoyDatabaseAccessor.CreateIndex();
            }
        }
        
        // Turns an engine library file ID into a display name through the given accessor. The
        // path's directory and extension are dropped, so "…\part1.msp" becomes "part1".
        private string GetLibraryName(int id, TextBasedLibSpecAccessor acc)
        {
            string path = acc.GetLibraryByID(id);
            return Path.GetFileNameWithoutExtension(path);
        }

        /***********************************************/
        /***************** DATATYPE READER *************/
        /***********************************************/

        /// <summary>
        /// Helper function for parsing comment string and getting the parent precursor's mz
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public static double ParsePrecursorMZfromComments(string comment)
        {
            // Only the first "Parent=" value in the comment is read. Without one, 0.0 is returned.
            // double.Parse is culture-sensitive, and the node sets the default thread culture to
            // en-GB.
            string pattern = @"Parent=\s*(\w+\.*\w+)"; // Parent=963.46716 or Parent=963.46716309
            Match match = Regex.Match(comment, pattern);
            if (match.Success)
            {
                // Group 1 holds just the number; the "Parent=" prefix and any spaces before the
                // number are not part of it.
                return double.Parse(match.Groups[1].Value);
            }
            // Zero tells the caller that no precursor m/z was found. GetSpectrumFromMassSpectrum
            // then stores 0 as the precursor.
            return 0.0;
        }

        /// <summary>
        /// Helper function for parsing comment string and getting the precursor's charge
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public static short ParsePrecursorChargefromComments(string comment)
        {
            // The charge is the digits after the slash in the first "Fullname=" token. Without a
            // match, 0 is returned.
            string pattern = @"Fullname=\w*\.*\w+\.*\w*\/(\d*)"; // Fullname=K.LBAVLALASR.L/3
            Match match = Regex.Match(comment, pattern);
            if (match.Success)
            {
                // The captured digits are parsed as a 16-bit integer; "/3" gives 3.
                return Int16.Parse(match.Groups[1].Value);
            }
            return 0;
        }

        // Turns a share of cores such as "75%" into 0.75. A null setting gives 1.0, meaning all
        // cores.
        private static double GetRatio(string p)
        {
            if (p == null) return 1.0;

            // Group 1 captures the digits just before the percent sign.
            Regex rx = new Regex(@"(\d+)\%");
            Match m = rx.Match(p);
            if (m.Groups.Count > 1)
            {
                // The percentage is divided by 100 to get the fraction passed to the engine; "25%"
                // gives 0.25.
                return (Double.Parse(m.Groups[1].Value)) / 100;
            }
            return 1.0;
        }

        /// <summary>
        /// Parses spectra from MSLevel filtered MassSpectrumCollection
        /// </summary>
        /// <param name="spectrumCollection">the collection to parse</param>
        /// <returns></returns>
        public static List<AnnotatedSpectrum> GetSpectraFromMassSpectrumCollection(MassSpectrumCollection spectrumCollection)
        {
            // Each spectrum is converted on its own, and the list keeps the collection's order.
            var spectra = new List<AnnotatedSpectrum>();

            foreach (var currentSpectrum in spectrumCollection)
            {
                // The header's spectrum ID becomes the engine spectrum's ID.
                var currentID = currentSpectrum.Header.SpectrumID;
                AnnotatedSpectrum currentSpec = GetSpectrumFromMassSpectrum(currentID, currentSpectrum);
                spectra.Add(currentSpec);
            }

            return spectra;
        }

        // Converts one host spectrum into the engine's AnnotatedSpectrum. Library reference
        // spectra give sequence, precursor and charge, with the comment as a fallback, while query
        // spectra give scan number and monoisotopic precursor. Peaks are then summed into bins
        // keyed by ChemicalUtils.CalculateIndex.
        public static AnnotatedSpectrum GetSpectrumFromMassSpectrum(long currentID, MassSpectrum currentSpectrum)
        {
            var currentSpec = new AnnotatedSpectrum();

            currentSpec.spectrumID = currentID;

            // Reference spectra come from a library and carry a peptide sequence. Any other
            // spectrum is treated as a measured query.
            if (currentSpectrum is ReferenceMassSpectrum)
            {
                var spectrum = currentSpectrum as ReferenceMassSpectrum;
                currentSpec.SetSequence(spectrum.Sequence);
                // Library spectra have no scan number, and -1 marks that.
                currentSpec.Scan = -1;
                // A positive mass on the spectrum takes priority. Otherwise the "Parent=" value in
                // the comment is used, and that is 0.0 when it is missing.
                if (spectrum.MonoIsotopicMass > 0)
                    currentSpec.PrecursorMZ = spectrum.MonoIsotopicMass;
                else
                    currentSpec.PrecursorMZ = ParsePrecursorMZfromComments(spectrum.Comment);
                // A positive charge on the spectrum takes priority. Otherwise the charge comes
                // from the "Fullname=…/z" comment, and that is 0 when it is missing.
                if (spectrum.Charge > 0)
                    currentSpec.Charge = spectrum.Charge;
                else currentSpec.Charge = ParsePrecursorChargefromComments(spectrum.Comment);
            }
            else
            {
                // Only the first scan number of the header is kept.
                currentSpec.Scan = currentSpectrum.Header.ScanNumbers[0];
                // The precursor m/z is the first monoisotopic centroid of the precursor, so the
                // precursor must have at least one.
                currentSpec.PrecursorMZ = currentSpectrum.Precursor.MonoisotopicPeakCentroids[0].Position; // MonoisotopicPeakCentroids is a predicted value
                currentSpec.Charge = currentSpectrum.Precursor.Charge;
            }


            // The uncharged precursor mass is derived from the m/z and charge chosen above,
            // whichever branch supplied them.
            currentSpec.UnchargedPrecursor = ChemicalUtils.CalculateUnchargedMass(currentSpec.PrecursorMZ, currentSpec.Charge, true);

            // Bin index to summed intensity. Centroids that fall into the same bin are added
            // together.
            Dictionary<int, double> peaks = new Dictionary<int, double>();
            

            // Sorted m/z values, one per bin: the first centroid seen for each bin.
            SortedSet<double> masses = new SortedSet<double>();

            for (int i = 0; i < currentSpectrum.PeakCentroids.Count; i++) //buildup charged dictionary
            {
                double mz = currentSpectrum.PeakCentroids[i].Position;
                double intensity = currentSpectrum.PeakCentroids[i].Intensity;
                // CalculateIndex maps m/z to a bin. Close peaks can share a bin, so what counts as
                // close depends on that function.
                int index = ChemicalUtils.CalculateIndex(mz);
                // For example, two centroids in one bin with intensities 100 and 50 give a bin
                // value of 150. Only the first centroid's m/z is kept in masses.
                if (peaks.ContainsKey(index))
                {
                    peaks[index] += currentSpectrum.PeakCentroids[i].Intensity;
                }
                else
                {
                    peaks.Add(index, intensity);
                    masses.Add(mz);
                }
            }

            // Peaks and Masses each have one entry per bin, so their counts match.
            currentSpec.Peaks = peaks;
            currentSpec.Masses = masses;

            return currentSpec;
        }
    }
}
