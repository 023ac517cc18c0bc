using System;

namespace Elvotra
{
    class DirectControlValueCalculator
    {
        /// <summary>
        /// The value 255 means "maintain" and carries no percentage. Every other byte is converted,
        /// with 0 giving 0%.
        /// </summary>
        public static (bool isMaintainRequested,double? value) GetPercentageAndIfValid(byte inValue, bool linearDimmingCurve)
        {
            if(inValue == 255)
            {
                return(true, null);
            }
            else
            {
                return (false, DimValueToPercentage(inValue, linearDimmingCurve));
            }
        }

        public static double DimValueToPercentage(byte inValue, bool linearDimmingCurve)
        {
            // On the linear curve, 254 maps to 100% and 127 to 50%.
            if (linearDimmingCurve)
            {
                //normalize input value
                double normalized = inValue/2.54;
                return normalized;
            }
            else
            { 
                //normalize input value
                //(no need to map to range from 1..254, as 0 and 0xFF are handled as "off" and "maintain" respectively)
                // To convert between logarithmic and percentage, the conversion rate is "A = pow(10,(B-1)*3/253-1)" where A is percentage and B is logarithmic at levels [1...254]
                if (inValue == 0)
                {
                    return 0;
                }
                else
                {
                    // For example, 1 gives 10^-1 = 0.1%, 254 gives 10^2 = 100%, and 128 gives
                    // about 3.21%.
                    return Math.Pow(10, (((double) inValue - 1) * 3 / 253) - 1);
                }
            }
        }

        public static byte DimPercentageToInternal(double inValue, bool linearDimmingCurve)
        {
            // Input is clamped to 1..100. On the log curve the lowest result is therefore 86,
            // because 1% gives 86.33, which rounds to 86.
            if (inValue > 100.0)
            {
                inValue = 100.0;
            }
            if (inValue < 1)
            {
                inValue = 1.0;
            }
            if (linearDimmingCurve)
            {
                // The cast truncates, so 1% gives 2 (from 2.54) and 100% gives 254.
                return ((byte)(inValue * 2.54));
            }
            else
            {
                //No need to map to range from 1 to 254 as 255 and 0 are saturated above
                return (byte) Math.Round((Math.Log10(inValue) + 1) * 253 / 3 + 1, MidpointRounding.AwayFromZero);
            }
        }
    }
}
