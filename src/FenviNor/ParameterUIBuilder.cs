/*
 * Builds the UI entries for every parameter group that the current driver mode can edit. For each
 * editable mode and each instance configured for it, the groups in the product description are
 * looked up in the group definitions, with Stats filtered out unless its flag is set. Params
 * groups are converted to control models by ParameterToControlModelConverter. Each control becomes
 * a ParameterUIEntry tagged with mode, instance, parameter id and the shared group model. Edits go
 * back through handleControlModelUpdated with mode and instance attached. An override can make
 * clamping and double conversion read another instance's config, while control values still come
 * from this instance.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using PELTATIA;
using FenviNor.UIConverters;
using FenviNor.ViewModels;
using FenviNor.ViewModels.Controls;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace FenviNor
{
    class ParameterUIBuilder : IParameterUIBuilder
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly driver_config_common.src.Driver.AvailableModeCalculator availableModeCalculator;
        /// <summary>
        /// Group definitions keyed by group name. Every group named in a mode description must be
        /// present here, or the indexer throws KeyNotFoundException.
        /// </summary>
        private readonly ImmutableDictionary<string, FeatureGroup> groupsJson;

        public ParameterUIBuilder(AvailableModeCalculator availableModeCalculator, ImmutableDictionary<string, FeatureGroup> groupsJson)
        {
            this.availableModeCalculator = availableModeCalculator;
            this.groupsJson = groupsJson;
        }

        /// <summary>
        /// Returns entries from all modes and instances in one flat list. Throws if an editable
        /// mode is missing from main_config, or if any group fails to build; such a failure is
        /// logged and rethrown.
        /// </summary>
        public List<ParameterUIEntry> GetParameterGroupsFromCurrentStatus(ProductDescription productDescription, bool elvotra_mode_enabled, DriverMode currentDriverMode, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> main_config, Action<DriverMode, GroupInstance, IControlModel, string, object> handleControlModelUpdated, Action<(string groupName, string tooltip)> groupInfoButtonPressed)
        {
            var groupModels = new List<ParameterUIEntry>();
            // A single name generator, built from the current mode, names the groups of every
            // editable mode.
            ParameterGroupModelNameGenerator nameGenerator = new ParameterGroupModelNameGenerator(currentDriverMode);

            foreach (var mode in availableModeCalculator.GetEditableModes(currentDriverMode))
            {
                foreach (var instance in main_config[mode].Keys)
                {
                    // The "Stats" group is shown only when elvotra_mode_enabled; the
                    // non-short-circuit | works the same as || on bools here.
                    var parameterGroups = productDescription.ModeDescriptions[mode][instance].Groups.Where((grpName) =>
                    {
                        return (grpName != "Stats" | elvotra_mode_enabled);
                    });
                    var instance_parameters = main_config[mode][instance];

                    // Stays null when the instance has no _defaultConnectorMode value. Any
                    // exception from the lookup is swallowed, not only a missing key.
                    byte? configuredConnectorMode = null;
                    try
                    {
                        configuredConnectorMode = instance_parameters.GetByteValue("_defaultConnectorMode");
                    }
                    catch
                    {
                        // Ignore key not found
                    }

                    foreach (var groupName in parameterGroups)
                    {
                        var groupJson = groupsJson[groupName];

                        // Groups of other types produce no entries here.
                        if (groupJson.Type == FeatureGroup.GroupType.Params)
                        {
                            try
                            {
                                // The converter reads control values from this instance's own
                                // config, while the clamper and double converter below read from
                                // the linked config.
                                var converter = new ParameterToControlModelConverter(instance_parameters);

                                // May point to another instance's config, see description in method
                                var linkedConfig = ApplyOverrideLinkedConfig(main_config, mode, instance, instance_parameters, groupName, productDescription.IntraInstanceDependencies?.OverrideLinkedInstance);

                                var clamperCreator = new ClamperCreator(id => linkedConfig.Item1.GetValue(id, false));
                                var doubleParameterConverterFactory = new DoubleParameterConverterFactory(linkedConfig.Item1);
                                var models_and_parameter_ids = converter.Convert(productDescription.FeatureGroupConfiguration?.InternalThermalProtectionConfig, groupJson.Parameters, (cm, id, val) =>
                                {
                                    handleControlModelUpdated(mode, instance, cm, id, val);
                                }, clamperCreator, doubleParameterConverterFactory);
                                // The group name depends on the connector mode and on how many
                                // instances the mode has. The group model receives (id, model,
                                // table index) triples. It gets a description view model only when
                                // the group has a description, and the image is loaded only when
                                // one is given.
                                ParameterGroupModel model_group = new ParameterGroupModel(nameGenerator.GetName(groupJson.Name, configuredConnectorMode, instance, main_config[mode].Count), groupJson.RowCount,
                                    models_and_parameter_ids.Select((a) => (a.Item1, a.Item2, a.Item4)).ToList(), groupJson.Description != null ? new ParameterGroupDescriptionViewModel(
                                        groupJson.Description?.Image != null ? new GroupImageLoader().LoadImage(groupJson.Description?.Image?.Path) : null,
                                        groupJson.Description?.Image?.MaxWidth ?? 0,
                                        groupJson.Description?.Text) : null,
                                    groupJson.Description?.TooltipText, new driver_config_common.src.MVVM.DelegateCommand(() => { groupInfoButtonPressed?.Invoke((groupJson.Name, groupJson.Description?.TooltipText)); }));

                                // Entries without clamp info (checkboxes and dropdowns) get a null
                                // multi-instance clamper. The others are tagged with the linked
                                // config's mode and instance, so their limits are read from there.
                                foreach ((string parameterId, IControlModel controlModel, ParameterClamperInfo clamperInfo, uint tableIndex) in models_and_parameter_ids)
                                {
                                    MultiInstanceParameterClamperInfo multiInstanceClamperInfo = null;
                                    if (clamperInfo != null)
                                    {
                                        multiInstanceClamperInfo = new MultiInstanceParameterClamperInfo(clamperInfo, linkedConfig.Item2, linkedConfig.Item3);
                                    }
                                    groupModels.Add(new ParameterUIEntry(mode, instance, parameterId, controlModel, groupName, model_group, multiInstanceClamperInfo));
                                }

                            }
                            catch (Exception e)
                            {
                                logger.Error(e);
                                logger.Error("Failed to build parameter UI for group {}", groupName);
                                // A bare throw keeps the original stack trace, and one failing
                                // group aborts the whole build.
                                throw;
                            }
                        }
                    }
                }
            }
            return groupModels;
        }

        /// <summary>
        /// This method finds if we have an override configured. in that case, the returned value is also updated to
        /// point to where we fetch config from, due to setting sheet parameters being hidden in other instanceconfigs
        /// </summary>
        private static (IInstanceConfig, DriverMode, GroupInstance) ApplyOverrideLinkedConfig(
            Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> main_config,
            DriverMode mode,
            GroupInstance instance,
            IInstanceConfig instance_parameters,
            string groupName,
            OverrideLinkedInstance overrideInfo)
        {
            // Redirects only when mode, instance and group all match the override target. A null
            // overrideInfo makes every comparison false through the null-conditional, so the
            // instance's own config, mode and instance are returned unchanged.
            if (mode == overrideInfo?.TargetMode && instance == overrideInfo?.TargetInstance &&
                groupName == overrideInfo?.TargetGroupId)
            {
                // Throws if the With mode or instance is not present in main_config.
                return (main_config[overrideInfo.WithMode][overrideInfo.WithInstance], overrideInfo.WithMode, overrideInfo.WithInstance);
            }
            return (instance_parameters, mode, instance);
        }
    }
}
