/*
 * Builds checkbox view models for parameters and decides whether each box starts checked. A box is
 * either a plain boolean bound to the parameter's bool value, or an override control. An override
 * control counts as checked while the parameter's stored long equals the override value. Checking
 * it writes that value, and unchecking restores the value cached when it was checked.
 * IsCheckedCalculator supplies the initial state, and GetValueUpdatedCallback routes each toggle
 * back through the caller's value_updated.
 */
using System;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using FenviNor.ViewModels.Controls;

namespace FenviNor.UIConverters
{
	class CheckboxControlModelCreator
	{
		public CheckboxControlModelCreator(IInstanceConfig config_, IsCheckedCalculator calc)
		{
			this.config = config_;
			this.isCheckedCalculator = calc;
		}

		private readonly IInstanceConfig config;
		private readonly IsCheckedCalculator isCheckedCalculator;

		public BooleanControlModel Create(long? overrideValue, long? defaultValue, CacheValueParser cache_parser,
			ControlModel base_cm,
			Parameter parameter, bool disabled_from_above,
			Action<BooleanControlModel, object> value_updated)
		{
			// Without bool settings the box may be unchecked freely.
			bool disallow_uncheck = parameter.BoolParameterSettings?.DisallowUncheck ?? false;

			bool visible = !parameter.Collapsed;

			// Override mode is chosen here by whether overrideValue is present, whereas the
			// initial checked state below takes its override value from the calculator's own
			// parser.
			Action<BooleanControlModel, bool> update_callback =
				this.GetValueUpdatedCallback(parameter, overrideValue.HasValue, overrideValue, defaultValue, cache_parser, value_updated);

			bool actual_checked = this.isCheckedCalculator.GetCheckboxState(parameter);

			// The box can be toggled unless a parent control disabled it.
			return new BooleanControlModel(base_cm, actual_checked, !disabled_from_above, visible,
				disallow_uncheck, update_callback);
		}

		private Action<BooleanControlModel, bool> GetValueUpdatedCallback(Parameter param,
			bool is_override_control, long? overrideValue,
			long? default_value, CacheValueParser cacheValueParser,
			Action<BooleanControlModel, object> value_updated)
		{
			Action<BooleanControlModel, bool> update_callback;

			if (is_override_control)
			{
				update_callback = (cm, new_value) =>
				{
					if (new_value)
					{
						long currentValue =
							config.GetLongValue(param.Id, throw_if_nonimplemented: true);

						// The value held before switching is stored first, so the unchecked branch
						// can put it back.
						cacheValueParser.SetCacheValue(param.Id, currentValue);

						value_updated.Invoke(cm, (ulong) overrideValue.Value);

						return;
					}

					//restore the value formerly set as ssk parameter (default value may be also null if not used in ssk)

					object target_value = (long?)cacheValueParser.GetCacheValue(param.Id) ?? default_value.GetValueOrDefault();

					// Example: a cached 40 restores 40; with no cached value and default_value
					// null, 0 is reported.
					value_updated.Invoke(cm, target_value);
				};
			}
			else
			{
				update_callback = (cm, new_value) =>
				{
					value_updated.Invoke(cm, new_value);
				};
			}

			return update_callback;
		}

		public class IsCheckedCalculator
		{
			public IsCheckedCalculator(IInstanceConfig config_, CommonParameterInfoParser overrideValueParser)
			{
				this.config = config_;
				this.ovr_parser = overrideValueParser;
			}

			private readonly IInstanceConfig config;
			private readonly CommonParameterInfoParser ovr_parser;

			public bool GetCheckboxState(Parameter parameter)
			{
				long? overrideValue = this.ovr_parser.GetOverrideValue(parameter.Id);

				return this.GetCheckboxState(overrideValue.HasValue, parameter.Id, overrideValue);
			}

			private bool GetCheckboxState(bool is_override_control, string parameter_id,
			long? override_value)
			{
				if (is_override_control)
				{
					long current_value =
						Convert.ToInt64(
							config.GetLongValue(parameter_id, throw_if_nonimplemented: true));

					// A null override never matches; with override 254 the box is checked only
					// while the stored value is 254.
					return current_value == override_value.GetValueOrDefault() && override_value != null;
				}
				else
				{
					// Without an override the box mirrors the parameter's boolean value directly.
					return config.GetBoolValue(parameter_id, throw_if_nonimplemented: true);
				}
			}
		}
	}
}
