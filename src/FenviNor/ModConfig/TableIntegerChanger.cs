/*
 * Applies per-switch-setting current values to a table-integer control. SetTableInteger checks the
 * action and the control, then picks the dual or triple dipswitch helper by table type. Each
 * helper finds the single table entry whose switch positions equal those of the change and
 * overwrites its UiCurrent_mA. Missing input raises MissingPatchingInfoException, a wrong control
 * or an unmatched entry raises PatchingException, and duplicate entries raise
 * FeatureGroupConfigurationException; ConfigPatcher maps each of these to its own return code.
 */
using FenviNor.ViewModels.Controls;

namespace FenviNor.ModConfig
{
    using NLog;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// WORKAROUND: This is required because the table integer views are dipswitch views, but need special handling
    /// since the underlying data (i.e. parameter value) is no longer changeable (integer has been removed).
    /// 
    /// If the table integer UI view is a dipswitch view, and an entry in the dipswitch is changed, the underlying
    /// parameter will be updated to fit the entry. In normal useage this is okay since the parameter value is what
    /// the user is trying to change. With the TableInteger, changing the underlying parameter has no effect.
    /// Instead this specific Subclass of ControlModel will be changed directly.
    /// </summary>
    internal class TableIntegerChanger : ITableIntegerChanger
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public void SetTableInteger(ModConfigAction action, string groupName, IControlModel control)
        {
            if (action.TableIntegerChanges == null)
            {
                throw new MissingPatchingInfoException("Action with SetTableInteger had null TableIntegerChanges");
            }

            // The control type is checked before the table type, so a non-table control is
            // reported even when the per-type change list is also missing.
            if (!(control is ITableIntegerParameterViewControlModel table_integer_control_model))
            {
                throw new PatchingException($"Specified target control for SetTableInteger '{control.Label}' in group '{groupName}' is of type {control.GetType()}, not TableInteger");
            }

            // Only ds_2 and ds_3 are handled. The matching list (DualDSChanges or TripleDSChanges)
            // is passed on as it is and may be null, which the helper rejects.
            switch (action.TableIntegerChanges.TableIntegerType)
            {
                case TableIntegerType.ds_2:
                    SetTableIntegerForDualDipswitch(table_integer_control_model.DipSwCurrentTableViewModel, action.TableIntegerChanges.DualDSChanges, control.Label, groupName);
                    break;
                case TableIntegerType.ds_3:
                    SetTableIntegerForTripleDipswitch(table_integer_control_model.DipSwCurrentTableViewModel, action.TableIntegerChanges.TripleDSChanges, control.Label, groupName);
                    break;
                default:
                    throw new PatchingException($"Given table integer type {action.TableIntegerChanges.TableIntegerType} is not supported");
            }

            logger.Debug("SetTableInteger successful");
        }

        /// <summary>
        /// Changes are applied one at a time, so if a later change finds no entry, the earlier ones
        /// in the same action are already set on the view model. An empty list changes nothing but
        /// still succeeds.
        /// </summary>
        private static void SetTableIntegerForDualDipswitch(DipSwCurrentViewModel dipswVM, IEnumerable<DualDipswitchTableControlChange>? changes, string controlLabel, string groupName)
        {
            // The current view model must be the dual kind. This is checked before the change
            // list, so a mismatched control is reported ahead of missing ds_2 data.
            if (!(dipswVM is DualDipSwCurrentViewModel vm))
                throw new PatchingException("Specified control '" + controlLabel +"' did not contain dual dipswitch entries");
            if (changes == null)
                throw new MissingPatchingInfoException("TableIntegerChanges states type ds_2 but did not define ds_2_changes");

            foreach (var table_change in changes)
            {
                // An entry matches only when both its Sw1 and Sw2 equal those of the change. The
                // query is deferred and is evaluated again by each Count and First call below.
                var matching_entries = vm.DipswitchEntries.Where(a => a.Sw1 == table_change.Sw1 && a.Sw2 == table_change.Sw2);
                if (matching_entries.Count() == 0)
                {
                    throw new PatchingException(string.Format("No dual dip switch table entries found for control '{0}' in group '{1}' with Sw1:{2} and Sw2:{3}",
                                                    controlLabel, groupName, table_change.Sw1, table_change.Sw2));
                }

                // More than one match means the table itself is inconsistent. It is therefore
                // treated as a configuration error with a user message rather than as a bad
                // request.
                if (matching_entries.Count() != 1)
                {
                    throw new FeatureGroupConfigurationException(string.Format("Multiple dipswitch table entries found for control '{0}' in group '{1}' with Sw1:{2} and Sw2:{3}",
                                                                    controlLabel, groupName, table_change.Sw1, table_change.Sw2), user_message: "Internal configuration for control '" + controlLabel + "' in group '" + groupName + "' is corrupt.");
                }

                matching_entries.First().UiCurrent_mA = table_change.Current;
            }
        }

        /// <summary>
        /// Follows the same steps as the dual case, but matches on all three switch positions.
        /// </summary>
        private static void SetTableIntegerForTripleDipswitch(DipSwCurrentViewModel dipswVM, IEnumerable<TripleDipswitchTableControlChange>? changes, string controlLabel, string groupName)
        {
            if (!(dipswVM is TripleDipSwCurrentViewModel vm))
                throw new PatchingException("Specified control '" + controlLabel + "' did not contain triple dipswitch entries");
            if (changes == null)
                throw new MissingPatchingInfoException("TableIntegerChanges states type ds_3 but did not define ds_3_changes");

            foreach (var table_change in changes)
            {
                var matching_entries = vm.DipswitchEntries.Where(a => a.Sw1 == table_change.Sw1 && a.Sw2 == table_change.Sw2 && a.Sw3 == table_change.Sw3);
                if (matching_entries.Count() == 0)
                {
                    throw new PatchingException(string.Format("No triple dip switch table entries found for control '{0}' in group '{1}' with Sw1:{2}, Sw2:{3} and Sw3:{4}",
                                                    controlLabel, groupName, table_change.Sw1, table_change.Sw2, table_change.Sw3));
                }

                // Zero matches point at the request and yield ERROR_COULD_NOT_APPLY_CHANGE.
                // Several matches point at the table and yield ERROR_UNKNOWN via
                // FeatureGroupConfigurationException.
                if (matching_entries.Count() != 1)
                {
                    throw new FeatureGroupConfigurationException(string.Format("Multiple dipswitch table entries found for control '{0}' in group '{1}' with Sw1:{2}, Sw2:{3} and Sw3:{4}",
                                                                    controlLabel, groupName, table_change.Sw1, table_change.Sw2, table_change.Sw3), user_message: "Internal configuration for control '" + controlLabel + "' in group '" + groupName + "' is corrupt.");
                }

                // Only the single matching entry receives the new current, copied from the
                // change's Current into UiCurrent_mA for that switch setting.
                matching_entries.First().UiCurrent_mA = table_change.Current;
            }
        }
    }
}
