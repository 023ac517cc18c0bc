/*
 * Mirrors the entries of features.json, which Newtonsoft.Json fills by property name. A group
 * carries its type, editor parameters, smart parameters, description, scripts for DALI and NFC,
 * and parameter links. None of these classes validate anything: a property absent from the file
 * stays null, except Parameters and SmartParameters, which start as empty lists.
 */
using System.Collections.Generic;
using driver_config_common.src.Driver.Parameters;
using Newtonsoft.Json.Linq;

namespace driver_config_common.src.Driver.Features
{
    /// <summary>
    /// One feature group of features.json: its parameters and the DALI scripts that read and
    /// write them.
    /// </summary>
    public class FeatureGroup
    {
        /// <summary>
        /// UniversalParameterDownloader treats Params and Input as settings groups and reads Test,
        /// SMART_PARAMETERS and READ_ONLY only when read-only groups are asked for.
        /// </summary>
        public enum GroupType
        {
            Params,
            Input,
            Test,
            SMART_PARAMETERS,
            READ_ONLY,
        }

        public string Name { get; set; }
        public GroupType Type { get; set; }
        public uint RowCount { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        public List<SmartParameter> SmartParameters { get; set; } = new List<SmartParameter>();
        public TestConfigurations TestConfigurations { get; set; }
        public GroupDescription Description { get; set; }
        public FeatureGroupScripts DaliScripts { get; set; }
        // the same step forms, their memory steps acting on the tag's memory
        public FeatureGroupScripts NfcScripts { get; set; }
        public ParameterLinks ParameterLinks { get; set; }
    }

    /// <summary>
    /// Read and write script of a group, each a list of steps [name, args...].
    /// </summary>
    public class FeatureGroupScripts
    {
        /// <summary>
        /// Steps stay raw JSON so that the code running the script can read each step's name and
        /// arguments itself.
        /// </summary>
        public JToken[] Read { get; set; }
        public JToken[] Write { get; set; }
    }

    public class TestConfigurations
    {
        // variable id -> value, set by the default configuration loader
        public Dictionary<string, object> A { get; set; }
    }

    public class GroupDescription
    {
        public GroupImage Image { get; set; }
        public string Text { get; set; }
        public string TooltipText { get; set; }
    }

    public class GroupImage
    {
        public string Path { get; set; }
        public int? MaxWidth { get; set; }
    }

    /// <summary>
    /// One parameter of a feature group as the editor shows it; Id is the variable it edits.
    /// </summary>
    public class Parameter
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Label { get; set; }
        public string Tooltip { get; set; }
        public double[] Position { get; set; }
        public string Converter { get; set; }
        /// <summary>
        /// The nullable settings of a parameter are null when the file leaves them out, which is
        /// distinct from 0 or false.
        /// </summary>
        public bool? AllowZero { get; set; }
        public long? Min { get; set; }
        public long? Max { get; set; }
        public string MinId { get; set; }
        public string MaxId { get; set; }
        public long? Mask { get; set; }
        public bool? Readonly { get; set; }
        /// <summary>
        /// Not nullable, so a parameter without this key is not collapsed.
        /// </summary>
        public bool Collapsed { get; set; }
        public long? OverrideValue { get; set; }
        public string DefaultValue { get; set; }
        public int? Length { get; set; }
        public int? Maxdigit { get; set; }
        public List<DropdownOption> DropdownOptions { get; set; }
        public TableParameterSettings TableParameterSettings { get; set; }
        public BoolParameterSettings BoolParameterSettings { get; set; }
        public List<ChildParameter> Children { get; set; }
    }

    public class DropdownOption
    {
        public long Value { get; set; }
        public double DecimalId { get; set; }
    }

    public class TableParameterSettings
    {
        public string TableId { get; set; }
        public uint InTableIndex { get; set; }
    }

    public class BoolParameterSettings
    {
        public bool DisallowUncheck { get; set; }
        public bool Reverse { get; set; }
    }

    public class ChildParameter
    {
        public string Id { get; set; }
        public bool ReverseChildEnable { get; set; }
    }

    public interface ISmartParameter
    {
        /// <summary>
        /// The interface exposes everything but Id.
        /// </summary>
        SmartParameter.ValueType Type { get; }
        string Label { get; }
        string Unit { get; }
        bool IsResettable { get; }
        long? Mask { get; }
        SmartParameterEditSettingsType EditSettings { get; }
    }

    public class SmartParameter : ISmartParameter
    {
        /// <summary>
        /// Newtonsoft.Json accepts these by name or by number in the file.
        /// </summary>
        public enum ValueType
        {
            TypeDouble,
            TypeInteger,
            TypeBoolean,
        }

        public string Id { get; set; }
        public ValueType Type { get; set; }
        public string Label { get; set; }
        public string Unit { get; set; }
        public bool IsResettable { get; set; }
        public long? Mask { get; set; }
        public SmartParameterEditSettingsType EditSettings { get; set; }
    }

    public class SmartParameterEditSettingsType
    {
        /// <summary>
        /// Not nullable, so an absent Min or Max reads as 0.
        /// </summary>
        public long Min { get; set; }
        public long Max { get; set; }
    }
}
