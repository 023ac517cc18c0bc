/*
 * Declares one operation: setting a float control's value under a ModConfigAction.
 */
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    internal interface IFloatSetter
    {
        void SetFloat(ModConfigAction action, IControlModel control);
    }
}
