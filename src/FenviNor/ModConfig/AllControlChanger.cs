/*
 * Routes a mod-config action to one of five injected handlers according to the action's verb, once
 * the target control is confirmed enabled and visible. DropdownChanger is one such handler: it
 * finds the single dropdown item whose DecimalId equals the action's value and makes it the
 * selected item. Every failure surfaces as an exception rather than a return value, so callers
 * learn of an unapplied change only by catching.
 */
using System;
using System.Linq;
using driver_config_common.src.Driver.Features;
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    class AllControlChanger : IAllControlChanger
    {
        static private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        readonly IDropdownChanger dropdownChanger;
        readonly ITableIntegerChanger tableChanger;
        readonly IFloatSetter floatSetter;
        readonly IIntegerSetter intSetter;
        readonly ICheckboxClicker checkboxClicker;

        /// <summary>
        /// Each handler is injected, so ApplyChangeToControl only routes and keeps no state beyond
        /// these references.
        /// </summary>
        public AllControlChanger(IDropdownChanger dropdownChanger, ITableIntegerChanger tableChanger, IFloatSetter floatSetter, IIntegerSetter intSetter, ICheckboxClicker checkboxClicker)
        {
            this.dropdownChanger = dropdownChanger;
            this.tableChanger = tableChanger;
            this.floatSetter = floatSetter;
            this.intSetter = intSetter;
            this.checkboxClicker = checkboxClicker;
        }

        public void ApplyChangeToControl(string groupName, ModConfigAction action, IControlModel control)
        {
            // This check runs before the verb is looked at, so a hidden or disabled control fails
            // even for a verb that no handler supports.
            if(!control.IsEnabled || !control.Visible)
            {
                throw new PatchingException(string.Format("Target control '{0}' in group '{1}' is disabled or not visible, and the change cannot be applied", control.Label, groupName), false);
            }

            switch (action.Verb)
            {
                case Verb.SetFloat:
                    floatSetter.SetFloat(action, control);
                    break;
                case Verb.SetInteger:
                    intSetter.SetInteger(action, control);
                    break;
                case Verb.ClickCheckbox:
                    // Only the group name and the control are passed here; the checkbox handler
                    // receives nothing from the action.
                    checkboxClicker.ClickCheckbox(groupName, control);
                    break;
                case Verb.SetTableInteger:
                    tableChanger.SetTableInteger(action, groupName, control);
                    break;
                case Verb.SelectDropdown:
                    dropdownChanger.SelectDropdown(action, groupName, control);
                    break;
                default:
                    throw new PatchingException(string.Format("Verb {0} not supported", action.Verb), false);
            }
        }
    }

    class DropdownChanger : IDropdownChanger
        {
        static private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checks run in a fixed order: a missing ID on the action, then the wrong control type,
        /// then zero or several matching items. Only exactly one match gets selected.
        /// </summary>
        public void SelectDropdown(ModConfigAction action, string groupName, IControlModel control)
        {
            if(action.DropdownDecimalIdValue == null)
            {
                throw new MissingPatchingInfoException("Action with SelectDropdown had null DropdownDecimalIdValue");
            }

            if(!(control is IDropdownParameterViewModel vm))
            {
                throw new PatchingException(string.Format("Specified target control for SelectDropdown '{0}' in group '{1}' is of type '{2}', not DropdownParameter", control.Label, groupName, control.GetType()), false);
            }

            // This is a lazy query, so Count() and First() below each scan vm.Items again.
            var matching_options = vm.Items.Where(a => a.DecimalId == action.DropdownDecimalIdValue);

            if (matching_options.Count() == 0)
            {
                throw new PatchingException(string.Format("Did not find any dropdown options with decimal ID value '{0}' in control with group name '{1}' and label '{2}'", action.DropdownDecimalIdValue, groupName, control.Label), false);
            }
            else if (matching_options.Count() > 1)
            {
                // Duplicate IDs throw a different exception type from the no-match case, with the
                // same text passed as both arguments.
                string msg = string.Format("Found {0} dropdown options with decimal ID value '{1}' in control with group name '{2}' and control label '{3}'", matching_options.Count(), action.DropdownDecimalIdValue, groupName, control.Label);
                throw new FeatureGroupConfigurationException(msg, msg);
            }

            vm.SelectedItem = matching_options.First();

            logger.Debug("SelectDropdown successful");
        }
    }
}
