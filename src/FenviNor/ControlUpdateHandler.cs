/*
 * Applies one edited control value to the shared displayed configuration. It spreads the edit
 * through parameter links, re-clamps any parameters that depend on what changed, and then works
 * out which driver mode the edited configuration now represents. HandleUpdate merges the
 * instance's inter-group links with links taken from the transaction info store before writing.
 * Clamp writes are collected in one loop and applied in a second, so the two loops must stay in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using driver_config_common;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.Parameters;
using PELTATIA;
using NLog;

namespace FenviNor
{
	internal class ControlUpdateHandler : IControlUpdateHandler
	{
		protected static Logger logger = LogManager.GetCurrentClassLogger();

		private readonly ProductDescription productDescription;

		private readonly IFeaturegroupTransactionInfoStore txInfoStore;
		/// <summary>
		/// Mutable configuration keyed by mode and then instance, shared with the caller and edited
		/// in place; the indexers in HandleUpdate throw if the given mode or instance is absent.
		/// </summary>
		private readonly Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> displayedConfig;
		private readonly IEnumerable<ParameterUIEntry> parameterUIEntries;
		private readonly DriverModeFinder driverModeFinder;

		public ControlUpdateHandler(
			ProductDescription productDescription,
			IFeaturegroupTransactionInfoStore txInfoStore,
			Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> displayedConfig, IEnumerable<ParameterUIEntry> parameterUIEntries, DriverModeFinder driverModeFinder)
		{
			this.productDescription = productDescription;
			this.txInfoStore = txInfoStore;
			this.displayedConfig = displayedConfig;
			this.parameterUIEntries = parameterUIEntries;
			this.driverModeFinder = driverModeFinder;
		}

		public System.ValueTuple<bool, DriverMode> HandleUpdate(DriverMode mode, GroupInstance instance, ViewModels.Controls.IControlModel cm, string id, object new_value)
		{
			logger.Debug($"Control model in mode '{mode}', instance '{instance}' updated: {cm.Label}, with Id {id}, value {new_value}");

			InstanceDescription inDesc = productDescription.ModeDescriptions[mode][instance];

			// get all links from SingleValueScript (read tx)
			IEnumerable<ParameterLinks> links_from_signal_tx = txInfoStore.GetTxInfoMatchingMultipleGroupIdentifiers(inDesc.Groups, ScriptGroupSelection.GetAllScriptGroups).Select(a => a.Item2);

			ParameterLinkParser linkparser = new ParameterLinkParser(ParameterLinkCombiner.CombineLinks(inDesc.InterGroupParameterLinks, links_from_signal_tx));

			// Only the keys of the returned changes are used below, as parameter ids to match
			// against each entry's clamp dependencies.
			var changed_ids = displayedConfig[mode][instance].SetValueWithVariableModRecursive(linkparser, id, new_value, false);

			var changed_vars = new List<(IInstanceConfig, string, object)>();
			foreach (var changed_id in changed_ids)
			{
				foreach (var entry in parameterUIEntries)
				{
					if (entry.clamp_info != null && entry.clamp_info.IsDependentOn(mode, instance, changed_id.Key))
					{
						IInstanceConfig dependent_instanceconfig = displayedConfig[entry.mode][entry.instance];
						long current = Convert.ToInt64(dependent_instanceconfig.GetValue(entry.parameter_id));
						// Entries already at their override value are left alone. A parameter can
						// be queued once for each changed id it depends on, but every copy holds
						// the same value, because current is read before any queued write is
						// applied.
						if (entry.clamp_info.OverrideValue != current)
						{
							//can't call dependent_instanceconfig.SetValueWithVariableModRecursive, because this loop also modifies displayedConfig - would cause "Collection was modified" exception
							long newValue = entry.clamp_info.createClamper().Clamp((long?)current).Value;

							changed_vars.Add((dependent_instanceconfig, entry.parameter_id, newValue));
						}
					}
				}
			}

			foreach (var item in changed_vars)
			{
				item.Item1.SetValue(item.Item2, item.Item3);
			}

			// The mode is recomputed from the whole edited configuration, so one edit can switch
			// modes; the returned flag tells the caller whether displayedConfig holds a
			// configuration for that mode.
			var real_mode = driverModeFinder.GetDriverMode(productDescription.MultiModeBootstrapInfo, displayedConfig);

			return (displayedConfig.ContainsKey(real_mode), real_mode);
		}
	}
}
