/*
 * Holds the data that links device parameters to their UI controls and to the rules that clamp
 * their values. ParameterUIEntry ties a parameter id to its driver mode, group instance, control
 * and group. A ParameterClamperInfo lists the parameters a clamp depends on, and
 * MultiInstanceParameterClamperInfo limits that dependency to one mode and instance.
 * RealTimeControlSettings is an immutable snapshot of real-time control values.
 */
namespace PELTATIA
{
    using driver_config_common;
    using driver_config_common.src.Driver;
    using driver_config_common.src.Driver.Config;
    using driver_config_common.src.Driver.DeviceParameterMaps;
    using FenviNor;
    using FenviNor.ViewModels;
    using FenviNor.ViewModels.Controls;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Every property is set once in the constructor, so an entry describes a fixed placement of
    /// one parameter in the UI.
    /// </summary>
    public class ParameterUIEntry
    {
        public ParameterUIEntry(DriverMode mode_, GroupInstance instance_, string param_id, IControlModel cm, string group_id_, IParameterGroupModel group, MultiInstanceParameterClamperInfo clamp_info_)
        {
            mode = mode_;
            instance = instance_;
            parameter_id = param_id;
            control = cm;
            group_id = group_id_;
            group_model = group;
            clamp_info = clamp_info_;
        }

        public DriverMode mode { get; }
        public GroupInstance instance { get; }
        public string parameter_id { get; }
        public IControlModel control { get; }
        public string group_id { get; }
        public IParameterGroupModel group_model { get; }
        public MultiInstanceParameterClamperInfo clamp_info { get; }
    }

    public class MultiInstanceParameterClamperInfo
    {
        /// <summary>
        /// Wraps a mode-independent clamper description and ties it to one driver mode and one
        /// group instance.
        /// </summary>
        readonly ParameterClamperInfo parameterClamperInfo;
        readonly DriverMode mode;
        readonly GroupInstance instance;

        /// <summary>
        /// Both members forward to the wrapped info, so entries for different modes or instances
        /// that share one ParameterClamperInfo get the same factory and override.
        /// </summary>
        public Func<UIValueClamper> createClamper => parameterClamperInfo.createClamper;
        public long? OverrideValue => parameterClamperInfo.OverrideValue;

        public bool IsDependentOn(DriverMode mode_cmp, GroupInstance instance_cmp, string param_id)
        {
            // A change counts only when it is in the same mode and instance (compared with ==) and
            // its id is listed in the wrapped info; the same id in another instance returns false.
            return mode_cmp == mode && instance_cmp == instance && parameterClamperInfo.IsDependentOn(param_id);
        }

        public MultiInstanceParameterClamperInfo(ParameterClamperInfo c_info, DriverMode m, GroupInstance inst)
        {
            parameterClamperInfo = c_info;
            mode = m;
            instance = inst;
        }
    }

    public class ParameterClamperInfo
    {
        /// <summary>
        /// Ids of parameters whose changes affect this clamp; the lookup is a linear,
        /// case-sensitive Contains.
        /// </summary>
        readonly List<string> dependent_on_params;

        public Func<UIValueClamper> createClamper { get; }
        public long? OverrideValue { get; }

        public ParameterClamperInfo(Func<UIValueClamper> createClamper_, List<string> dependent_params, long? overrideValue)
        {
            createClamper = createClamper_;
            dependent_on_params = dependent_params;
            OverrideValue = overrideValue;
        }

        public bool IsDependentOn(string param_id)
        {
            return dependent_on_params.Contains(param_id);
        }
    }

    /// <summary>
    /// Contains settings used to control working of real time maintenance features
    /// </summary>
    public readonly struct RealTimeControlSettings
    {
        /// <summary>
        /// As a readonly struct it cannot change after construction; a new output level or error
        /// message produces a new value.
        /// </summary>
        public RealTimeControlSettings(bool linearDimmingCurve, byte lightLevel, string noLightOutputFailureMessage
            , byte minLevel, byte maxLevel, bool colourTemperatureEnabled, uint? currentColourMin
            , uint? currentColourMax, uint? currentColour)
        {
            LinearDimmingCurve = linearDimmingCurve;
            LightLevel = lightLevel;
            NoLightOutputFailureMessage = noLightOutputFailureMessage;
            SelectedDeviceMinLevel = minLevel;
            SelectedDeviceMaxLevel = maxLevel;
            ColourTemperatureEnabled = colourTemperatureEnabled;
            CurrentColourMin = currentColourMin;
            CurrentColourMax = currentColourMax;
            CurrentColour = currentColour;
        }

        public bool LinearDimmingCurve { get; }
        public byte LightLevel { get; }
        public string NoLightOutputFailureMessage { get; }
        public byte SelectedDeviceMinLevel { get; }
        public byte SelectedDeviceMaxLevel { get; }
        public bool ColourTemperatureEnabled { get; }
        public uint? CurrentColourMin { get; }
        public uint? CurrentColourMax { get; }
        public uint? CurrentColour { get; }

        /// <summary>
        /// Copies values from <em>this</em> to an instance with supplied <paramref name="outputLevel"/> and <paramref name="lightOutputError"/>
        /// </summary>
        /// <param name="outputLevel"></param>
        /// <param name="lightOutputError"></param>
        /// <returns></returns>
        public RealTimeControlSettings WithNewOutputInformation(byte outputLevel, string lightOutputError)
        => new(LinearDimmingCurve, outputLevel, lightOutputError, SelectedDeviceMinLevel, SelectedDeviceMaxLevel, ColourTemperatureEnabled, CurrentColourMin, CurrentColourMax, CurrentColour);
    }
}
