using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    internal interface IAllControlChanger
    {
        /// <summary>
        /// Applies the action to the control by its verb; throws the ModConfig exceptions on failure.
        /// </summary>
        void ApplyChangeToControl(string groupName, ModConfigAction action, IControlModel control);
    }
}
