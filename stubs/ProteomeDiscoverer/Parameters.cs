// Stand-in for the Proteome Discoverer (Thermo) API: node attributes and parameter types, with
// only the members the search node uses. Not the host's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using Thermo.Magellan.Proteomics;
using Thermo.PD.DataAccess;

namespace Thermo.Magellan.BL.Data
{
    public enum ParameterPurpose { WithDecoy, Precursor, Fragment, ModificationPeptideSide, ModificationSequence, DynamicTerminalModification, StaticTerminalModification }

    public enum ModificationType { Dynamic, Static }

    public enum MassUnit { Da, ppm }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid) { Guid = guid; }
        public string Guid { get; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool Visible { get; set; }
    }

    public class ProcessingNodeAppearanceAttribute : Attribute
    {
        public string ImageSmallSource { get; set; }
        public string ImageLargeSource { get; set; }
    }

    public class LegalInformationAttribute : Attribute
    {
        public string LegalNotice { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ConnectionPointDataContractAttribute : Attribute
    {
        public ConnectionPointDataContractAttribute(string connectionPoint, string dataType) { }
        public string[] DataTypeAttributes { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class ParameterGroupAttribute : Attribute
    {
        public string GroupName { get; set; }
        public bool IsDominant { get; set; }
        public bool IsValueUnique { get; set; }
        public bool IsControlledValueUnique { get; set; }
    }

    /// <summary>The named properties every parameter attribute takes; DefaultValue is what the host sets first.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class ParameterAttribute : Attribute
    {
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool ValueRequired { get; set; }
        public string DefaultValue { get; set; }
        public int Position { get; set; }
        public bool IsAdvanced { get; set; }
        public bool IsHidden { get; set; }
        public bool IsConfig { get; set; }
        public bool IsMultiSelect { get; set; }
        public ParameterPurpose IntendedPurpose { get; set; }
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
        public string Subset { get; set; }
        public string[] SelectionValues { get; set; }
    }

    public class SpectrumLibraryParameterAttribute : ParameterAttribute { }
    public class FastaFileParameterAttribute : ParameterAttribute { }
    public class BooleanParameterAttribute : ParameterAttribute { }
    public class IntegerParameterAttribute : ParameterAttribute { }
    public class DoubleParameterAttribute : ParameterAttribute { }
    public class StringSelectionParameterAttribute : ParameterAttribute { }
    public class MassToleranceParameterAttribute : ParameterAttribute { }

    public class ModificationParameterAttribute : ParameterAttribute
    {
        public ModificationType ModificationType { get; set; }
        public AminoAcidModificationPositionType PositionType { get; set; }
    }

    /// <summary>A node parameter; Parse takes the attribute's DefaultValue text.</summary>
    public abstract class Parameter
    {
        public virtual void Parse(string text) { }
    }

    public class ValueParameter<T> : Parameter
    {
        public T Value;

        public override void Parse(string text)
        {
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class BooleanParameter : ValueParameter<bool> { }
    public class IntegerParameter : ValueParameter<int> { }
    public class DoubleParameter : ValueParameter<double> { }
    public class SimpleSelectionParameter<T> : ValueParameter<T> { }

    public class MassTolerance
    {
        public double Tolerance;
        public MassUnit Unit;
    }

    /// <summary>Text such as "10 ppm" or "100 DA".</summary>
    public class MassToleranceParameter : ValueParameter<MassTolerance>
    {
        public override void Parse(string text)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Value = new MassTolerance { Tolerance = double.Parse(parts[0], CultureInfo.InvariantCulture), Unit = Enum.Parse<MassUnit>(parts[1], true) };
        }
    }

    public class SpectrumLibraryParameter : Parameter
    {
        public IEnumerable<SpectrumLibrary> Values = new List<SpectrumLibrary>();
    }

    public class FastaFileParameter : Parameter
    {
        public IEnumerable<FastaFile> Values = new List<FastaFile>();
    }

    public class ModificationParameter : Parameter
    {
        public AminoAcidModificationDO Modification;
        public AminoAcidDO[] Acids;
    }
}
