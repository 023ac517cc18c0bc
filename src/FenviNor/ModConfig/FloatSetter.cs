/*
 * Writes an action's float value into a double or integer control, and throws if the value is
 * absent or the control is of another type.
 */
using FenviNor.ViewModels.Controls;
using System;

namespace FenviNor.ModConfig
{
    using NLog;

    internal class FloatSetter : IFloatSetter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void SetFloat(ModConfigAction action, IControlModel control)
        {
            if (!action.FloatValue.HasValue)
            {
                throw new MissingPatchingInfoException("Action with SetFloat had null FloatValue");
            }

            double float_value = action.FloatValue.Value;

            // Integer controls receive the value through Convert.ToInt64, which rounds to the
            // nearest integer with ties to even (2.5 becomes 2, 3.5 becomes 4) and throws
            // OverflowException when the value is out of range.
            if (control is DoubleControlModel)
            {
                ((DoubleControlModel)control).Value = float_value;
            }
            else if (control is IntegerControlModel)
            {
                ((IntegerControlModel)control).Value = Convert.ToInt64(float_value);
            }
            else
            {
                throw new PatchingException($"Specified target control for SetFloat is of type {control.GetType()}");
            }
            logger.Debug("SetFloat successful");
        }
    }
}
