/*
 * Translates between raw values stored in the device model and values shown in the view model,
 * using one converter per kind of parameter with paired ModelToVM and VMToModel methods. Integer
 * results are produced by truncating to two decimals with LimitResolution, then adding 0.5 and
 * casting to long. The double converters return unrounded values to the UI and round half up on
 * the way back. The nullable converters map one sentinel model value to null for display, and null
 * back to that sentinel.
 */
namespace PELTATIA
{
    using Elvotra;
    using driver_config_common.src.Driver.Config;
    using driver_config_common.src.Driver.DeviceParameterMaps;
    using FenviNor;
    using NLog;
    using System;
    using System.Windows.Controls;

    static class ParameterConverterUtils
    {
        /// <summary>
        /// Truncates to two decimals. A caller that wants the nearest integer adds 0.5 and casts to
        /// long. For example, 1E6 / 370 = 2702.7027 becomes 2702.70, and 2702.70 + 0.5 = 2703.20
        /// casts to 2703.
        /// </summary>
        public static double LimitResolution(double inValue)
        {
            // The cast truncates toward zero, so negative inputs move up: -1.234 gives -123.4,
            // which truncates to -123 and becomes -1.23.
            return (long)(inValue * 100) / 100.0;
        }
    }

    /// <summary>
    /// Converts Miredu value to Kelvin value and backwards.
    /// </summary>
    class MiredToKelvin : IIntegerParameterConverter
    {
        /// <summary>
        /// Mired and Kelvin are reciprocals (K = 1,000,000 / mired). Zero or negative input returns
        /// int.MaxValue instead of dividing by zero.
        /// </summary>
        public long ModelToVM(long inValue)
        {
            if (inValue > 0)
            {
                return (long)(ParameterConverterUtils.LimitResolution(1E6 / inValue) + 0.5);
            }
            else
            {
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Uses the same reciprocal, but Convert.ToInt64 rounds to the nearest value with ties to
        /// even: 2703 K gives 369.959, which becomes 370 mired.
        /// </summary>
        public long VMToModel(long inValue)
        {
            if (inValue > 0)
            {
                return Convert.ToInt64((1E6 / inValue));
            }
            else
            {
                return int.MaxValue;
            }
        }
    }

    class RawToLumen : IIntegerParameterConverter
    {
        /// <summary>
        /// One raw step is half a lumen. Raw 5 gives 2.5, and 2.5 + 0.5 = 3.0 casts to 3; VMToModel
        /// doubles 3 to 6, so odd raw values do not round-trip through this overload.
        /// </summary>
        public long ModelToVM(long inValue)
        {
            return (long)(ParameterConverterUtils.LimitResolution(inValue / 2.0) + 0.5);
        }

        /// <summary>
        /// This overload returns the exact half-step value with no rounding.
        /// </summary>
        public double ModelToVM(int inValue)
        {
            return inValue / 2.0;
        }

        public long VMToModel(long inValue)
        {
            return inValue * 2;
        }
    }

    /// <summary>
    /// Converts NLM duty cycle values into percetage values and backwards.
    /// </summary>
    class NLMDutyCycleToPercentageConverter : IDoubleParameterConverter
    {
        const double value_scale = 1.28;

        /// <summary>
        /// Model values are offset by 64 and divided by 1.28: model 0 shows 50%. Model 63 would
        /// give 127 / 1.28 = 99.22%, so it is pinned to 100.
        /// </summary>
        public double ModelToVMDouble(long inValue)
        {
            if (inValue == 63)
            {
                return 100;
            }
            return (inValue + 64) / value_scale;
        }

        public long VMToModelLong(double inValue)
        {
            // Inverse with rounding half up. 50% gives 64.5, which truncates to 64, minus 64 gives
            // 0. 100% gives 128.5, which truncates to 128, minus 64 gives 64, and that is mapped
            // to 63 so that 100% round-trips.
            long val = (long)(inValue * value_scale + 0.5) - 64;
            if (val == 64)
            {
                return 63;
            }
            return val; ;
        }
    }

    /// <summary>
    /// Helps convert array value to percentage value and vise versa.
    /// </summary>

    class LightLevelToPercentage : IDoubleParameterConverter
    {
        private bool allow_zero;
        /// <summary>
        /// Read on every conversion, so a change to the linearDimmingCurve setting affects later
        /// conversions without rebuilding the converter.
        /// </summary>
        private readonly IInstanceConfig config;

        public LightLevelToPercentage(bool allow_zero_, IInstanceConfig config_)
        {
            config = config_;
            allow_zero = allow_zero_;
        }

        public double ModelToVMDouble(long inValue)
        {
            return CalculatePercentageValue((int)inValue);
        }

        public long ModelToVM(long inValue)
        {
            return (long) (ParameterConverterUtils.LimitResolution(CalculatePercentageValue((int)inValue)) + 0.5);
        }
        public double ModelToVM(int inValue)
        {
            return ParameterConverterUtils.LimitResolution(CalculatePercentageValue(inValue));
        }

        private double CalculatePercentageValue(int inValue)
        {
            // The curve choice defaults to non-linear when the config has no linearDimmingCurve
            // value.
            bool linearDimming = config.GetBoolValue("linearDimmingCurve", false);

            return DirectControlValueCalculator.DimValueToPercentage((byte)inValue, linearDimming);
        }
        public long VMToModelLong(double inValue)
        {
            // With allow_zero set, an exact 0% maps to model 0 without consulting the curve;
            // otherwise 0 goes through DimPercentageToInternal like any other value.
            if (allow_zero && inValue == 0)
            {
                return 0;
            }

            bool linearDimming = config.GetBoolValue("linearDimmingCurve", false);

            return DirectControlValueCalculator.DimPercentageToInternal(inValue, linearDimming);

        }
    }

    /// <summary>
    /// c2BytePoLL 0-65534 <> 0.0 - 100.0
    /// </summary>
    class c2BytePoLLToPercentage : IDoubleParameterConverter
    {
        /// <summary>
        /// Full scale 65534 divided by 100 gives 655.34 model units per percent, so 32767 shows 50
        /// and 65534 shows 100.
        /// </summary>
        const double value_scale = 655.34;

        public double ModelToVMDouble(long inValue)
        {
            return inValue / value_scale;
        }

        public long ModelToVM(long inValue)
        {
            return (long)(ParameterConverterUtils.LimitResolution(inValue / value_scale) + 0.5);
        }
        public double ModelToVM(int inValue)
        {
            return ParameterConverterUtils.LimitResolution(inValue / value_scale);
        }

        public long VMToModelLong(double inValue)
        {
            // Adding 0.5 before truncating rounds half up: 33.33% gives 21842.48, plus 0.5 is
            // 21842.98, which truncates to 21842.
            return (long)((inValue * value_scale) + 0.5);
        }
    }

    /// <summary>
    /// Helps convert two byte PoLL value to dali light level and vise versa.
    /// </summary>
    class c2BytePoLLToDaliLevel : IIntegerParameterConverter
    {
        /// <summary>
        /// Scales the two-byte range 0–65534 onto DALI levels 0–254; 32767 maps to exactly 127.
        /// </summary>
        const double value_scale = 254.0 / 65534.0;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public long ModelToVM(long inValue)
        {
            // Convert.ToInt64 rounds to the nearest level with ties to even, unlike the truncating
            // casts used elsewhere in this file.
            long ret = Convert.ToInt64((inValue) * value_scale);
            logger.Trace($"ModelToVMULong with in: {inValue}, out: {ret}");
            return ret;
        }

        public double ModelToVM(int inValue)
        {
            double ret = inValue * value_scale;
            logger.Trace($"ModelToVM with in: {inValue}, out: {ret}");
            return ret;
        }

        public long VMToModel(long inValue)
        {
            // Inverse scaling: level 127 gives 32767, and level 254 gives 65534.
            long ret = Convert.ToInt64(inValue / value_scale);
            logger.Trace($"ModelToVM with in: {inValue}, out: {ret}");
            return ret;
        }
    }
    

    /// <summary>
    /// Add +1 to value on model <> vm
    /// </summary>
    class AddOne : IIntegerParameterConverter
    {
        /// <summary>
        /// Shows a zero-based model value as one-based: model 0 displays as 1, and view value 1 is
        /// stored as 0.
        /// </summary>
        public long ModelToVM(long inValue)
        {
            return inValue + 1;
        }

        public long VMToModel(long inValue)
        {
            return inValue - 1;
        }
    }

    /// <summary>
    /// Wraps an integer converter as a nullable converter that doesn't accept null values
    /// </summary>
    class StubNullableWrapperConverter : IIntegerNullableParameterConverter
    {
        private readonly IIntegerParameterConverter converter;

        public StubNullableWrapperConverter(IIntegerParameterConverter converter)
        {
            this.converter = converter;
        }

        /// <summary>
        /// Never returns null; the wrapped converter's long result converts implicitly to long?.
        /// </summary>
        public long? ModelToVM(long internalValue)
        {
            return converter.ModelToVM(internalValue);
        }

        public long VMToModel(long? vmValue)
        {
            // The wrapped converter has no way to represent an empty UI value, so null throws
            // instead of a value being chosen for it.
            if (!vmValue.HasValue)
            {
                throw new Exception("StubNullableWrapperConverter can't handle null values");
            }
            return converter.VMToModel(vmValue.Value);
        }
    }

    /// <summary>
    /// Adds a given amount to value on model <> vm or masks value
    /// </summary>
    class SumInteger : IIntegerNullableParameterConverter
    {
        private readonly long to_sum_for_vm;
        private readonly long null_displayed_on;

        public SumInteger(long to_sum_for_vm, long null_displayed_on)
        {
            this.to_sum_for_vm = to_sum_for_vm;
            this.null_displayed_on = null_displayed_on;
        }

        public long? ModelToVM(long internalValue)
        {
            // The sentinel is checked before the offset is added. With an offset of 1 and a
            // sentinel of 255, model 255 shows blank and model 4 shows 5.
            if (internalValue == null_displayed_on)
            {
                return null;
            }
            return internalValue + to_sum_for_vm;
        }

        public long VMToModel(long? vmValue)
        {
            // A blank UI value writes the sentinel back, so in the same example null is stored as
            // 255.
            if (vmValue == null)
            {
                return null_displayed_on;
            }
            return vmValue.Value - to_sum_for_vm;
        }
    }

    /// <summary>
    /// Passthrough or masks value
    /// </summary>
    class NullablePassthrough : IIntegerNullableParameterConverter
    {
        private readonly long mask_value;

        public NullablePassthrough(long mask_value)
        {
            this.mask_value = mask_value;
        }

        /// <summary>
        /// Same sentinel handling as SumInteger, with no offset applied to other values.
        /// </summary>
        public long? ModelToVM(long internalValue)
        {
            if (internalValue == mask_value)
            {
                return null;
            }
            return internalValue;
        }

        public long VMToModel(long? vmValue)
        {
            if (vmValue == null)
            {
                return mask_value;
            }
            return vmValue.Value;
        }
    }
}
