/*
 * Declares one operation: setting an integer control's value under a ModConfigAction.
 */
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    internal interface IIntegerSetter
    {
        void SetInteger(ModConfigAction action, IControlModel control);
    }
}
