/*
 * Declares one operation: clicking a checkbox control in a named group.
 */
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    internal interface ICheckboxClicker
    {
        void ClickCheckbox(string groupName, IControlModel control);
    }
}
