/*
 * Holds one displayable value, of type double, long or string, together with its unit, and turns
 * it into display text and a display unit. SmartDataEntry is immutable: WithValue and
 * WithStringValue build new entries. WithStringValue parses user text according to whichever
 * backing value the entry holds and checks it against an inclusive range. TimeFormat renders
 * second counts as clock-like text, and MetricPrefix scales doubles to k or M. GetValue and Unit
 * choose between these with the same unit checks, so the text and the unit agree.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Features;
using System;
using System.Globalization;

namespace FenviNor.Models
{
    public class SmartDataEntry
    {
        /// <summary>
        /// Bounds are inclusive at both ends. The double overload compares against the long bounds,
        /// so with 0..100, 100.0 passes and 100.5 fails.
        /// </summary>
        public class EditableValidator
        {
            private long max;
            private long min;

            public bool IsValid(long candidate)
            {
                return candidate <= max && candidate >= min;
            }

            public bool IsValid(double candidate)
            {
                return candidate <= max && candidate >= min;
            }

            public EditableValidator(long minimum, long maximum)
            {
                this.min = minimum;
                this.max = maximum;
            }
        }

        private EditableValidator editableValidator;

        /// <summary>
        /// Each constructor fills exactly one of value_double, value_int or value_string and leaves
        /// the others null. That choice drives GetValue, Unit, GetInternalObject and
        /// WithStringValue.
        /// </summary>
        public SmartDataEntry(DriverMode mode, string channel, string name, string unit, double value, bool isResettable, EditableValidator editable)
        {
            Mode = mode;
            Channel = channel;
            Name = name;
            unit_internal = unit;
            IsResettable = isResettable;
            this.editableValidator = editable;

            value_double = value;
        }

        /// <summary>
        /// When mask_value is set, it is the integer that stands for an empty value: GetValue shows
        /// it as an empty string, and WithStringValue maps empty input back to it.
        /// </summary>
        public SmartDataEntry(DriverMode mode, string channel, string name, string unit, long value, bool isResettable, long? mask_value, EditableValidator editable)
        {
            Mode = mode;
            Channel = channel;
            Name = name;
            unit_internal = unit;
            IsResettable = isResettable;
            this.mask_value = mask_value;
            this.editableValidator = editable;

            value_int = value;
        }

        public SmartDataEntry(DriverMode mode, string channel, string name, string unit, string valueString, bool isResettable, EditableValidator editable)
        {
            Mode = mode;
            Channel = channel;
            Name = name;
            unit_internal = unit;
            IsResettable = isResettable;
            this.editableValidator = editable;

            value_string = valueString;
        }

        /// <summary>
        /// Copies the mode, channel, name, resettable flag and validator into a new entry; the long
        /// overload also carries mask_value over.
        /// </summary>
        public SmartDataEntry WithValue(double value)
        {
            return new SmartDataEntry(this.Mode, this.Channel, this.Name, this.Unit, value, this.IsResettable, this.editableValidator);
        }

        public SmartDataEntry WithValue(long value)
        {
            return new SmartDataEntry(this.Mode, this.Channel, this.Name, this.Unit, value, this.IsResettable, this.mask_value, this.editableValidator);
        }

        public SmartDataEntry WithValue(string value)
        {
            return new SmartDataEntry(this.Mode, this.Channel, this.Name, this.Unit, value, this.IsResettable, this.editableValidator);
        }

        /// <summary>
        /// Returns null whenever the text can't become a valid value: when it can't be parsed, is
        /// out of long range, or lies outside the validator's bounds. For example, with value_int
        /// set, mask 0 and range 1..10, "" gives the masked 0 without a range check, "7" gives 7,
        /// and "12" and "x" give null.
        /// </summary>
        public SmartDataEntry WithStringValue(string value)
        {
            try
            {
                if (value_int != null)
                {
                    if(mask_value != null && value == string.Empty)
                    {
                        return WithValue(mask_value.Value);
                    }

                    // Parsed with the current culture, unlike the double branch below, which uses
                    // the invariant culture so that "1.5" always reads as one and a half.
                    long new_value = Convert.ToInt64(value);

                    if(editableValidator.IsValid(new_value))
                        return WithValue(new_value);
                }

                // An integer outside the bounds falls through to here. Because only one backing
                // value is ever set, it ends at return null.
                if (value_double != null)
                {
                    var new_value = Convert.ToDouble(value, CultureInfo.InvariantCulture);

                    if (editableValidator.IsValid(new_value))
                        return WithValue(new_value);
                }

                if (value_string != null)
                {
                    return WithValue(value);
                }

                return null;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        public DriverMode Mode { get; }
        public string Channel { get; }
        public string Name { get; }
        public bool IsResettable { get; }
        public bool IsEditable { get => editableValidator != null; }


        private double? value_double { get; }
        private long? value_int { get; }
        private long? mask_value { get; }
        private string value_string { get; }
        private string unit_internal { get; }

        /// <summary>
        /// Branch order matters. A string value wins first. Next come mA doubles rounded to whole
        /// numbers (12.6 gives "13"), then other doubles with a metric prefix, then integers by
        /// unit. The "h" unit is hours converted to seconds for TimeFormat, so 30 h shows "01:06".
        /// "raw_h" shows the bare number.
        /// </summary>
        public string GetValue()
        {
            if(value_string != null)
            {
                return value_string;
            }else if(unit_internal == "mA" && value_double != null)
            {
                return value_double.Value.ToString("F0", CultureInfo.InvariantCulture);
            }
            else if (value_double != null)
            {
                return MetricPrefix.GetPrefixedDoubleValueString(value_double.Value);
            }
            else if (unit_internal == "s")
            {
                return TimeFormat.GetFormattedTimeValue(value_int.Value);
            }
            else if (unit_internal == "h")
            {
                return TimeFormat.GetFormattedTimeValue(value_int.Value * 3600);
            }
            else if (unit_internal == "raw_h")
            {
                return value_int.ToString();
            }
            else if(mask_value != null && value_int == mask_value)
            {
                // Reached only for integers whose unit isn't s, h or raw_h, so a masked time value
                // still shows as a time.
                return string.Empty;
            }
            else
            {
                return value_int.ToString();
            }
        }


        /// <summary>
        /// Mirrors GetValue's branches so that the unit matches the text. mA doubles keep "mA"
        /// unscaled, other doubles get the prefix chosen for the same value, time units become
        /// "d:h" or "h:m:s", and "raw_h" becomes "h".
        /// </summary>
        public string Unit
        {
            get
            {
                if (value_double != null && unit_internal != "mA")
                {
                    return MetricPrefix.GetDoubleUnitString(value_double.Value, unit_internal);
                }
                else if (unit_internal == "s")
                {
                    return TimeFormat.FormattedTimeUnit(value_int.Value);
                }
                else if (unit_internal == "h")
                {
                    return TimeFormat.FormattedTimeUnit(value_int.Value * 3600);
                }
                else if (unit_internal == "raw_h")
                {
                    return "h";
                }
                else
                {
                    return unit_internal;
                }
            }
        }

        /// <summary>
        /// Returns the raw value boxed, in the same string, double, long priority as GetValue, or
        /// null when none is set.
        /// </summary>
        public object GetInternalObject()
        {
            if (value_string != null)
                return value_string;

            if (value_double != null)
                return value_double;

            if (value_int != null)
                return value_int;

            return null;
        }
    }

    /// <summary>
    /// Switches from h:m:s to d:h once a span reaches 24 hours, so 86400 s shows "01:00".
    /// </summary>
    public class TimeFormat
    {
        /// <summary>
        /// Takes a count of seconds, so 3725 gives "01:02:05". At one day or more, only days and
        /// hours show, and minutes and seconds are dropped.
        /// </summary>
        internal static string GetFormattedTimeValue(long value_int)
        {
            TimeSpan value = TimeSpan.FromSeconds(value_int);
            if (IsBigTime(value))
            {
                return string.Format("{0:dd\\:hh}", value);
            }
            else
            {
                return string.Format("{0:hh\\:mm\\:ss}", value);
            }
        }

        internal static string FormattedTimeUnit(long value_int)
        {
            TimeSpan value = TimeSpan.FromSeconds(value_int);

            if (IsBigTime(value))
                return "d:h";
            else
                return "h:m:s";
        }

        private static bool IsBigTime(TimeSpan ts)
        {
            return ts >= TimeSpan.FromHours(24);
        }

    }

    public class MetricPrefix
    {
        enum Prefix
        {
            None,
            Kilo,
            Mega,
        }

        /// <summary>
        /// Divides by the factor of the prefix chosen for the value and prints one decimal: 2500000
        /// gives "2.5", 1500 gives "1.5", and 1000 stays "1000.0".
        /// </summary>
        internal static string GetPrefixedDoubleValueString(double value)
        {
            Prefix pre = GetDoubleScaling(value);

            double prefix_divider = GetPrefixDivider(pre);

            return GetDoubleValueString(value / prefix_divider);
        }

        internal static string GetDoubleUnitString(double value, string base_unit)
        {
            return GetPrefixString(GetDoubleScaling(value)) + base_unit;
        }

        private static string GetDoubleValueString(double value)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static double GetPrefixDivider(Prefix pre)
        {
            switch (pre)
            {
                case Prefix.None:
                    return 1;
                case Prefix.Kilo:
                    return 1000;
                case Prefix.Mega:
                    return 1000000;
                default:
                    throw new System.InvalidProgramException("Unknown prefix!");

            }
        }

        private static string GetPrefixString(Prefix pre)
        {
            switch (pre)
            {
                case Prefix.None:
                    return "";
                case Prefix.Kilo:
                    return "k";
                case Prefix.Mega:
                    return "M";
                default:
                    throw new System.InvalidProgramException("Unknown prefix!");
            }
        }

        /// <summary>
        /// Thresholds are strict, so exactly 1000 or 1000000 stays at the lower prefix, and
        /// negative values never get a prefix.
        /// </summary>
        private static Prefix GetDoubleScaling(double value)
        {
            if (value > 1000000)
                return Prefix.Mega;
            else if (value > 1000)
                return Prefix.Kilo;
            else
                return Prefix.None;
        }
    }
}
