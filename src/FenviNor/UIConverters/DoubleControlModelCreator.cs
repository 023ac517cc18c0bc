/*
 * Builds the view model for a numeric parameter shown as a double. The raw config value is read as
 * a long when a converter exists and as a double for pass-through. The displayed value, enabled
 * state and validity are derived from it. The update callback converts edits back to model longs
 * unless the parameter is pass-through. While the stored integer equals the override value, the
 * control is disabled and shows the cached or default value instead.
 */
using System;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using PELTATIA;
using FenviNor.ViewModels.Controls;

namespace FenviNor.UIConverters
{
	/// <summary>
	/// Holds the raw value in one of two forms: IntegerValue when a converter is used, DoubleValue
	/// for pass-through; the other stays null.
	/// </summary>
	class InternalDoubleValues
	{
		public double? DoubleValue { get; set; }
		public long? IntegerValue { get; set; }

		public bool MatchesOverrideValue(long? override_value)
		{
			// A null override never matches; a pass-through double matches only when equal.
			return this.IntegerValue != null ?
				override_value.GetValueOrDefault() == Convert.ToInt64(this.IntegerValue) && override_value != null :
				override_value != null && override_value.GetValueOrDefault() == this.DoubleValue;
		}
	}

	internal class DoubleControlModelCreator
	{
		private readonly IInstanceConfig config;

		public DoubleControlModelCreator(IInstanceConfig config_)
		{
			this.config = config_;
		}

		internal DoubleControlModel Create(long? override_value,
			long? default_value,
			CacheValueParser cache_parser, UIValueClamper clamper,
			ControlModel base_cm, 
			Parameter parameter, IDoubleParameterConverter converter, bool isPassThrough,
			ConflictCallbacks conflictCallback, bool disabled_from_above, Action<DoubleControlModel, object> value_updated)
		{
			InternalDoubleValues internal_value = new InternalDoubleValues();
			if (converter != null)
			{
				internal_value.IntegerValue = this.config.GetLongValue(parameter.Id, throw_if_nonimplemented: true);
			}
			else
			{
				internal_value.DoubleValue = Convert.ToDouble(config.GetValue(parameter.Id, throw_if_nonimplemented: true));
			}

			long? cacheValue = this.GetCacheValue(parameter, cache_parser);

			double displayed_value = this.CalculateValue(internal_value, isPassThrough, converter, override_value, default_value, cacheValue);

			// A parameter currently holding its override value is locked, even when nothing
			// disables it from above.
			bool is_enabled = this.IsEnabled(disabled_from_above, internal_value.MatchesOverrideValue(override_value), parameter);

			bool is_valid = this.CalculateValidState(converter, conflictCallback, internal_value, override_value);

			PELTATIA.ConvertingDoubleClamper convertingClamper = null;
			if(clamper != null)
			{
				// The clamper is wrapped together with the converter; with no clamper, edits are
				// not clamped.
				convertingClamper = new ConvertingDoubleClamper(clamper, converter);
			}

			Action<DoubleControlModel, double> update_callback = GetUIValueUpdatedCallback(converter, isPassThrough, value_updated);

			return new DoubleControlModel(base_cm, displayed_value, convertingClamper, is_valid, is_enabled, update_callback);
		}

		private bool CalculateValidState(IDoubleParameterConverter converter,
			ConflictCallbacks conflictCallback, InternalDoubleValues currentValues, long? override_value)
		{
			if (conflictCallback == null)
			{
				return true;
			}

			if (converter == null)
			{
				// Pass-through values are checked with the double conflict callback, which needs
				// DoubleValue to be set.
				return !conflictCallback.double_has_conflict.Invoke(currentValues.DoubleValue.Value);
			}
			else
			{
				// With a converter, a value equal to the override counts as valid whatever the
				// integer conflict callback would say; otherwise it is valid only without a
				// conflict.
				return Convert.ToInt64(currentValues.IntegerValue) == override_value.GetValueOrDefault() && override_value != null
				|| !conflictCallback.integer_has_conflict.Invoke((int)currentValues.IntegerValue.Value);
			}
		}

		private Action<DoubleControlModel, double> GetUIValueUpdatedCallback(IDoubleParameterConverter converter, 
			bool is_passthrough,
			Action<DoubleControlModel, object> value_updated)
		{
			if (!is_passthrough)
			{
				return (dcm, ui_value) =>
				{
					// The UI double is converted back to the model's long form before it is
					// reported.
					long internal_value = converter.VMToModelLong(ui_value);
					value_updated.Invoke(dcm, internal_value);
				};
			}
			else
			{
				return (dcm, ui_value) =>
				{
					value_updated.Invoke(dcm, ui_value);
				};
			}
		}

		private long? GetCacheValue(Parameter parameter, CacheValueParser cacheValueParser)
		{
			object cache_value = cacheValueParser.GetCacheValue(parameter.Id);
			return cache_value == null ? (long?)null : Convert.ToInt64(cache_value);
		}

		/// <param name="cacheValue">the value cached for a parameter formerly used as override control (overriding this control).</param>
		public double CalculateValue(InternalDoubleValues internal_value, bool isPassThrough, IDoubleParameterConverter converter,
			long? override_value, long? default_value, long? cacheValue)
		{
			if (!isPassThrough)
			{
				uint internal_int = Convert.ToUInt32(internal_value.IntegerValue);

				// Example: stored 255, override 255, no cached value and default 100 displays
				// converter.ModelToVMDouble(100). A cached value wins over the default, and a null
				// default gives 0.
				if (internal_int == override_value.GetValueOrDefault() && override_value != null)
				{
					long targetValue = cacheValue ?? default_value.GetValueOrDefault();

					return converter.ModelToVMDouble(targetValue);
				}

				return converter.ModelToVMDouble(internal_int);
			}
			else
			{
				return internal_value.DoubleValue.Value;
			}
		}

		/// <summary>
		/// Checks run in order: override match, disabling from above, then Readonly, which counts
		/// as false when unset.
		/// </summary>
		public bool IsEnabled(bool disabled_from_above, bool matches_override_value, Parameter parameter)
		{
			if (matches_override_value)
			{
				return false;
			}

			if (disabled_from_above)
			{
				return false;
			}

			return !parameter.Readonly.GetValueOrDefault();
		}
	}
}
