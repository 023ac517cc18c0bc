/*
 * Declares one operation: selecting a dropdown control's value in a named group, under a
 * ModConfigAction.
 */
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    internal interface IDropdownChanger
    {
        void SelectDropdown(ModConfigAction action, string groupName, IControlModel control);
    }
}
