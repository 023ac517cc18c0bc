using System;
using System.Windows.Controls;

namespace PELTATIA
{
    /*
     * Class which combines a ValueClamper object with convert classes to form I_IntegerClamper classes
     * This sharing of the ValueClamper object means that valueclamper validation behaviour only needs to be written once
     * regardless of the UIs being connected to this validation
     * each UI can have its own IntegerClamper int or long version, and only the conversion algorithms need to be written
     * and can share behaviour/functionality, especially if a base Converter is defined.
     * See how they share: <see cref="AdjustClampedRangeConverter"/> and <see cref="TCIConverter"/>
     */
    internal class ConvertingIntegerClamper : I_IntegerClamper
    {
        private readonly UIValueClamper clamper;
        private readonly IIntegerNullableParameterConverter converter;

        public ConvertingIntegerClamper(UIValueClamper uIValueClamper, IIntegerNullableParameterConverter parameterConverter)
        {
            this.clamper = uIValueClamper;
            this.converter = parameterConverter;
        }

        public long? Clamp(long? to_clamp)
        {
            // Without a converter the value is already in model units, so it is clamped directly
            // and null passes through unchanged.
            if (converter == null) return clamper.Clamp(to_clamp);
            // The range is held in model units, so the view value is converted down first, clamped
            // there, and converted back up for display.
            long modelValue = converter.VMToModel(to_clamp);
            return converter.ModelToVM(Convert.ToInt64(clamper.Clamp((long?)modelValue)));
        }
    }

    internal class ConvertingDoubleClamper : I_DoubleClamper
    {
        private readonly UIValueClamper clamper;
        private readonly IDoubleParameterConverter converter;

        public ConvertingDoubleClamper(UIValueClamper uIValueClamper, IDoubleParameterConverter parameterConverter)
        {
            clamper = uIValueClamper;
            converter = parameterConverter;
        }

        public double Clamp(double to_clamp)
        {
            // Without a converter the view value is treated as already being in the clamper's own
            // units.
            if (converter == null) return clamper.Clamp(to_clamp);

            // The clamp happens on the whole-number model value, so the returned double is
            // whatever the converter maps that model value back to.
            long modelValue = converter.VMToModelLong(to_clamp);
            return converter.ModelToVMDouble(Convert.ToInt64(clamper.Clamp((long?)modelValue)));
        }
    }
}
