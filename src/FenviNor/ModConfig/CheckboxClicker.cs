using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    using NLog;

    /// <summary>
    /// WORKAROUND: This is required because the checkbox views need user input to get fully updated
    /// to internally represent their state. As a result, the actual checkbox in the mod config might have been
    /// changed, but not the actual underlying display values. If anyone does:
    /// 
    /// - Refuse change: no checkbox value changes, output is same as original
    /// - Accept change: checkbox value changes, problem does not exist
    /// - Manually reverse change: checkbox value is same, but underlying storage is not updated:
    /// 
    ///     (1) Accept config format: underlying value has changed, so config does not include reversion
    ///     (2) Also default format: underlying value is not saved, so config does not include reversion
    ///     
    /// Instead this specific Subclass of ControlModel will be changed directly so that the expected change occurs
    /// </summary>
    internal class CheckboxClicker : ICheckboxClicker
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void ClickCheckbox(string groupName, IControlModel control)
        {
            // The toggle goes through the view model setter, so the control's update handling runs
            // as if the user had clicked it.
            if (control is BooleanControlModel cm)
            {
                bool before = cm.IsChecked;
                cm.IsChecked = !cm.IsChecked;
                // If the setter rejects the change, the value stays the same. That is reported as
                // an error rather than passing silently as a no-op.
                if (cm.IsChecked == before)
                {
                    throw new PatchingException($"The state of checkbox control '{control.Label}' in group '{groupName}' could not be toggled, please check if the Checkbox can be unchecked via UI");
                }
            }
            else
            {
                throw new PatchingException($"Specified target control for ClickCheckbox is of type {control.GetType()}, not BooleanControlModel");
            }
            logger.Debug("ClickCheckbox successful");
        }
    }
}
