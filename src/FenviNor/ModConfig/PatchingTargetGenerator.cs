/*
 * Finds the control that a modification change targets by matching its group name and control
 * label against the parameter UI entries.
 */
using driver_config_common.src;
using driver_config_common.src.Driver;
using PELTATIA;
using FenviNor.ViewModels.Controls;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor.ModConfig
{
    class PatchingTargetGenerator: IPatchingTargetGenerator
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        public IControlModel GetTarget(IEnumerable<ParameterUIEntry> entries, ModConfigChange change)
        {
            string groupName = change.PathGroup;
            string controlLabel = change.PathControl;

            // Both parts must be equal strings. The query is lazy, so each Count() and First()
            // below runs the filter over entries again.
            var foundControls = entries.Where(a => a.control.Label == controlLabel && a.group_model.Name == groupName);
            // No match throws PatchingException.
            if (foundControls.Count() == 0)
            {
                throw new PatchingException($"Did not find any controls with group name '{groupName}' and control label '{controlLabel}'", false);
            }
            // More than one match is an error for every verb except SetTableInteger, which takes
            // the first match.
            if (change.Action.Verb != Verb.SetTableInteger && foundControls.Count() > 1)
            {
                var message = $"Found {foundControls.Count()} controls with group name '{groupName}' and control label '{controlLabel}'";
                throw new FeatureGroupConfigurationException(message, message);
            }
            logger.Debug("Found target control labeled '{}' in group '{}'",  controlLabel, groupName);
            return foundControls.First().control;
        }
    }
}
