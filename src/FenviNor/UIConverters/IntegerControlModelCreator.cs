/*
 * Builds an IntegerControlModel for one integer parameter. It picks a value converter by the
 * parameter's converter name, then reads the stored value from the instance config and an optional
 * cache value. From these it derives the UI value and the enabled and valid states, taking
 * override and mask values into account. The clamper and the value-updated callback are wrapped
 * with the same converter, so the UI works in converted units while values passed back out are in
 * stored units.
 */
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using PELTATIA;
using FenviNor.ViewModels.Controls;
using NLog;
using System;

namespace FenviNor.UIConverters
{
    internal class IntegerControlModelCreator
    {
        static private Logger logger = LogManager.GetCurrentClassLogger();
        private IInstanceConfig config;

        public IntegerControlModelCreator(IInstanceConfig config_)
        {
            config = config_;
        }

        internal IntegerControlModel Create(long? override_value, CacheValueParser cacheValueParser, UIValueClamper clamper, ControlModel base_cm, Parameter parameter, ConflictCallbacks conflictCallback, bool disabled_from_above, Action<IntegerControlModel, object> value_updated)
        {
            IIntegerNullableParameterConverter converter = null;

            // With no converter name, values pass through unchanged; an unknown name throws
            // instead of falling back.
            if(parameter.Converter != null)
            {
                switch (parameter.Converter)
                {
                    case "AddOne":
                        converter = new PELTATIA.StubNullableWrapperConverter(new AddOne());
                        break;
                    case "Subtract60":
                        converter = new SumInteger(-60, parameter.Mask.Value);
                        break;
                    case "MiredToKelvin":
                        converter = new PELTATIA.StubNullableWrapperConverter(new MiredToKelvin());
                        break;
                    case "RawToLumen":
                        converter = new PELTATIA.StubNullableWrapperConverter(new RawToLumen());
                        break;
                    case "2BytePoLLToDaliLevel":
                        converter = new PELTATIA.StubNullableWrapperConverter(new c2BytePoLLToDaliLevel());
                        break;
                    case "NullablePassthrough":
                        converter = new NullablePassthrough(parameter.Mask.Value);
                        break;
                    default:
                        throw new Exception("Converter not found: " + parameter.Converter);
                }
            }

            // The stored value is read once here and reused for the value, enabled and valid
            // checks, so all three agree.
            long internal_value = Convert.ToInt64(config.GetValue(parameter.Id, true));
            long? cache_value = GetCacheValue(parameter, cacheValueParser);

            long? ui_value = CalculateValue(internal_value, converter, override_value, cache_value, parameter.Mask);
            // A stored value equal to override_value disables the control. When override_value is
            // null, this comparison is false.
            bool enabled = IsEnabled(disabled_from_above, internal_value == override_value, parameter);
            bool valid = CalculateValidState(conflictCallback, internal_value, override_value, parameter.Mask);

            // A mask gives the parameter an empty state, which the control must be able to hold as
            // null.
            bool allows_null_value = parameter.Mask != null;

            I_IntegerClamper convertingClamper = new ConvertingIntegerClamper(clamper, converter);

            var updated = GetUIValueUpdatedCallback(converter, converter == null, value_updated);

            logger.Trace("Creating Integer CM for label {} based on parameter ID {} with value {}, UI value '{}', enabled: {}, valid: {}, allows null: {}",
                base_cm.Label, parameter.Id, internal_value, ui_value, enabled, valid, allows_null_value);

            return new IntegerControlModel(base_cm, ui_value, convertingClamper, valid, enabled, allows_null_value, updated, parameter.Length, parameter.Maxdigit);
        }

        /// <summary>
        /// Override and mask values skip the conflict check and count as valid; otherwise the
        /// callback decides. For example, with stored value 7, no override or mask, and the
        /// callback reporting a conflict for 7, the result is invalid.
        /// </summary>
        private bool CalculateValidState(ConflictCallbacks conflictCallback, long internal_value, long? override_value, long? mask_value)
        {
            if (conflictCallback == null)
                return true;

            if (internal_value == override_value)
                return true;

            if (internal_value == mask_value)
                return true;

            return !conflictCallback.integer_has_conflict((int)internal_value);
        }

        private long? GetCacheValue(Parameter parameter, CacheValueParser cacheValueParser)
        {
            var val = cacheValueParser.GetCacheValue(parameter.Id);

            if (val == null)
                return null;

            return Convert.ToInt64(val);
        }

        /// <summary>
        /// The returned callback receives UI-side values. When there is a converter, it turns them
        /// back into stored values through VMToModel before value_updated sees them.
        /// </summary>
        private Action<IntegerControlModel, long?> GetUIValueUpdatedCallback(IIntegerNullableParameterConverter converter, bool is_passthrough, Action<IntegerControlModel, object> value_updated)
        {
            if (is_passthrough)
                return (dcm, ui_value) =>
                    {
                        value_updated.Invoke(dcm, ui_value);
                    };

            else
                return (dcm, ui_value) =>
                    {
                        var internal_value = converter.VMToModel(ui_value);
                        value_updated.Invoke(dcm, internal_value);
                    };
        }

        /// <summary>
        /// A fixed Max takes precedence over MaxId, whose bound is read from another config value.
        /// GetMinValue follows the same rule.
        /// </summary>
        private long? GetMaxValue(Parameter parameterData)
        {
            if (parameterData.Max != null)
            {
                return parameterData.Max;
            }
            else if (parameterData.MaxId != null)
            {
                return Convert.ToInt64(config.GetValue(parameterData.MaxId, false));
            }

            return null;
        }

        private long? GetMinValue(Parameter parameterData)
        {
            if (parameterData.Min != null)
            {
                return parameterData.Min;
            }
            else if (parameterData.MinId != null)
            {
                return Convert.ToInt64(config.GetValue(parameterData.MinId, false));
            }

            return null;
        }

        /// <summary>
        /// Any one disabling reason is enough; a missing Readonly flag counts as writable.
        /// </summary>
        public bool IsEnabled(bool disabled_from_above, bool matches_override_value, Parameter parameter)
        {
            if (matches_override_value)
                return false;

            if (disabled_from_above)
                return false;

            return !(parameter.Readonly ?? false);
        }

        /// <summary>
        /// A stored value equal to the override shows the cache value, or null when there is none.
        /// A stored value equal to the mask shows null. Otherwise the stored value shows. The
        /// converter runs only on a shown value, so nulls never reach ModelToVM. With override 0,
        /// cache 40 and stored value 0, the UI gets 40, converted.
        /// </summary>
        public long? CalculateValue(long internal_value, IIntegerNullableParameterConverter converter, long? override_value, long? cache_value, long? mask_value)
        {
            long output_value;

            if(internal_value == override_value)
            {
                if (cache_value == null)
                {
                    return null;
                }
                else
                {
                    output_value = cache_value.Value;
                }
            }else if(internal_value == mask_value)
            {
                return null;
            }
            else
            {
                output_value = internal_value;
            }

            if (converter != null)
            {
                return converter.ModelToVM(output_value);
            }

            return output_value;
        }
    }
}
