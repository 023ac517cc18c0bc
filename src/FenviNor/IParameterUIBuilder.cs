/*
 * Builds the parameter UI entries for a product from the current driver mode and optional
 * per-mode, per-group configuration.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Features;
using PELTATIA;
using FenviNor.ViewModels.Controls;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace FenviNor
{
    internal interface IParameterUIBuilder
    {
        /// <summary>
        /// The first callback takes a mode, group instance, control model, id and new value,
        /// matching the inputs of IControlUpdateHandler.HandleUpdate; the second takes a group name
        /// and tooltip.
        /// </summary>
        public List<ParameterUIEntry> GetParameterGroupsFromCurrentStatus(
            ProductDescription productDescription,
            bool elvotra_mode_enabled,
            DriverMode currentDriverMode,
            Dictionary<DriverMode, Dictionary<GroupInstance, driver_config_common.src.Driver.Config.IInstanceConfig>>? main_config,
            Action<DriverMode, GroupInstance, IControlModel, string, object> handleControlModelUpdated,
            Action<(string groupName, string tooltip)> groupInfoButtonPressed
            );
    }
}
