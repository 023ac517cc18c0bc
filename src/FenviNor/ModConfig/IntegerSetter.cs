/*
 * Writes an action's integer value into a double or integer control, and throws if the value is
 * absent or the control is of another type.
 */
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    using NLog;

    internal class IntegerSetter : IIntegerSetter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void SetInteger(ModConfigAction action, IControlModel control)
        {
            if (!action.IntegerValue.HasValue)
            {
                throw new MissingPatchingInfoException("Action with SetInteger had null IntegerValue");
            }

            long integer_value = action.IntegerValue.Value;

            // A double control receives the long through implicit conversion. Above 2^53 the
            // result may not be exact; for example, 9007199254740993 is stored as
            // 9007199254740992.
            if (control is DoubleControlModel)
            {
                ((DoubleControlModel)control).Value = integer_value;
            }
            else if (control is IntegerControlModel)
            {
                ((IntegerControlModel)control).Value = integer_value;
            }
            else
            {
                throw new PatchingException($"Specified target control for SetInteger is of type {control.GetType()}");
            }
            logger.Debug("SetInteger successful");
        }
    }
}
