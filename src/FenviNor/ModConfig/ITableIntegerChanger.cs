/*
 * Declares one operation: setting an integer of a table control in a named group.
 */
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    internal interface ITableIntegerChanger
    {
        void SetTableInteger(ModConfigAction action, string groupName, IControlModel control);
    }
}
