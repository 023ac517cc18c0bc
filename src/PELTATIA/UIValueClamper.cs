/*
 * Keeps UI numbers within optional lower and upper bounds, with zero optionally exempt; bound
 * checks run before rounding half away from zero.
 */
using System;

namespace PELTATIA
{
    public class UIValueClamper : I_IntegerClamper
    {
        /// <summary>
        /// When true, zero is returned as is even if it lies below min_value.
        /// </summary>
        private readonly bool allow_zero;
        private readonly long? min_value;
        private readonly long? max_value;

        public UIValueClamper(bool allow_zero_, long? min_value_, long? max_value_)
        {
            this.allow_zero = allow_zero_;
            this.min_value = min_value_;
            this.max_value = max_value_;
        }

        public double Clamp(double value)
        {
            // Make sure to treat 0 in a special way, not to clamp to min limit in such case
            if (allow_zero && value == 0)
            {
                return 0;
            }

            // With min 10, max 100 and allow_zero false, 0 becomes 10 and 150 becomes 100; bounds
            // are returned without rounding.
            if (min_value != null && (value < min_value))
            {
                return Convert.ToDouble(min_value);
            }

            if (max_value != null && (value > max_value))
            {
                return Convert.ToDouble(max_value);
            }

            // In-range values round half away from zero, so 42.5 gives 43 and -2.5 gives -3.
            return Math.Round(value, MidpointRounding.AwayFromZero);
        }

        public long? Clamp(long? value)
        {
            // Null means no value and is returned before any bound check.
            if (value == null)
            {
                return null;
            }

            long limited_value = (long)value;

            if (allow_zero && limited_value == 0)
            {
                return 0;
            }

            if (min_value != null && (limited_value < min_value))
            {
                return (long)min_value;
            }

            if (max_value != null && (limited_value > max_value))
            {
                return (long)max_value;
            }
            return Convert.ToInt64(Math.Round((double)(limited_value), MidpointRounding.AwayFromZero));
        }
    }
}
