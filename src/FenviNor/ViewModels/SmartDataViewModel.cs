/*
 * Shows a list of smart data rows and tracks the user's edits to them. Each row pairs a
 * SmartDataEntryCell with a reset action and a group id. Each cell gets a callback that records
 * its edit in EditedEntries, keeping the first before value for each parameter. UpdateData and
 * DiscardEdits replace a row that matches on name, channel and mode by assigning a fresh copy of
 * the list. A polling checkbox, enabled when constructed for DALI, reports its state through a
 * callback, and rows cannot be edited while polling is on.
 */
using driver_config_common.MVVM;
using driver_config_common.src.Driver;
using FenviNor.Models;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace FenviNor.ViewModels
{
    public class SmartDataViewModel : ISmartDataViewModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Rebuilt from internal_smartDataList on every read. It carries only the cells and drops
        /// the reset actions and group ids.
        /// </summary>
        public List<SmartDataEntryCell> smartDataList => internal_smartDataList.Select(a => a.editable_and_report).ToList();

        // which entries to show
        [AlsoNotifyFor(nameof(smartDataList), nameof(SelectedSmartDataRow),
                       nameof(ResetValueButtonEnabled), nameof(ResetCommand))]
        public List<(SmartDataEntryCell editable_and_report, Action onReset, string group_id)> internal_smartDataList
        {
            // Replacing the whole list, not editing it in place, is what raises notification for
            // the dependent properties listed above.
            get; set;
        }

        private readonly Action<bool> smartDataPollToggled;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        [AlsoNotifyFor(nameof(PollValuesCheckBoxUpdated))]
        public bool DaliAutomaticSmartDataUpdateCheckboxEnabled { get; set; }

        public bool DaliAutomaticSmartDataUpdateToggleState { get; set; }

        [AlsoNotifyFor(nameof(SelectedSmartDataRow),
                               nameof(ResetValueButtonEnabled),
                               nameof(ResetCommand))]
        public int SelectedSmartDataIndex { get; set; }

        /// <summary>
        /// Null means no pending edits. The list is created on the first edit and set back to null
        /// by DiscardEdits and ConfirmEditsCopied.
        /// </summary>
        public List<(DriverMode mode, GroupInstance instance, string group_id, string param_id, EditedEntry edit)> EditedEntries { get; private set; }

        /// <summary>
        /// ElementAtOrDefault yields null for a negative or too-large index, which disables reset.
        /// </summary>
        public SmartDataEntryCell SelectedSmartDataRow => smartDataList.ElementAtOrDefault(SelectedSmartDataIndex);

        public bool ResetValueButtonEnabled => SelectedSmartDataRow != null && SelectedSmartDataRow.IsResettable;

        public ICommand ResetCommand => new RelayCommand(param =>
        {
            // The index is checked against the current list length before the row's reset action
            // is looked up. A row without an action does nothing.
            if (internal_smartDataList.Count > SelectedSmartDataIndex)
            {
                internal_smartDataList[SelectedSmartDataIndex].onReset?.Invoke();
            }
        },
        param => SelectedSmartDataRow != null && SelectedSmartDataRow.IsResettable);

        public ICommand PollValuesCheckBoxUpdated => new RelayCommand(param =>
        {
            // The command parameter is cast to bool, so a null or non-bool parameter throws here.
            var pollingIsOn = (bool)param;
            DaliAutomaticSmartDataUpdateToggleState = pollingIsOn;
            smartDataPollToggled?.Invoke(pollingIsOn);
        },
        param => DaliAutomaticSmartDataUpdateCheckboxEnabled);

        public SmartDataViewModel() // no device: for design-time
        {
            internal_smartDataList = new List<(SmartDataEntryCell, Action, string)>()
            {
                (new SmartDataEntryCell(new SmartDataEntry(DriverMode.Absolute, "Channel 1", "Parameter 1", "A", 12345.6.ToString(), false, null), null), null, null),
                (new SmartDataEntryCell(new SmartDataEntry(DriverMode.Absolute, "Channel 1", "Parameter 1", "x", 55d, false, null), null), null, null),
            };
            DaliAutomaticSmartDataUpdateCheckboxEnabled = true;
        }

        public SmartDataViewModel(IEnumerable<(DriverMode mode, GroupInstance instance, string group, string id, SmartDataEntry newData, Action onReset)> new_data, bool is_dali, Action<bool> smartDataPollToggledCallback)
        {
            // Each cell's callback captures its own data point's id, mode, instance and group, so
            // an edit in that cell is recorded under those keys.
            internal_smartDataList = new_data.Select(data_point => (new SmartDataEntryCell(data_point.newData,
                                                                                            args => UpdateEditedEntries(data_point.id,
                                                                                                                        data_point.mode,
                                                                                                                        data_point.instance,
                                                                                                                        data_point.group,
                                                                                                                        args.Item1,
                                                                                                                        args.Item2)
                                                                                            ),
                                                                     data_point.onReset,
                                                                     data_point.group)).ToList();

            DaliAutomaticSmartDataUpdateCheckboxEnabled = is_dali;
            smartDataPollToggled = smartDataPollToggledCallback;
        }

        /// <summary>
        /// Turns polling off from code, updating the toggle state and notifying the callback
        /// whether or not the checkbox is enabled.
        /// </summary>
        public void SetSmartPollingOff()
        {
            DaliAutomaticSmartDataUpdateToggleState = false;
            smartDataPollToggled?.Invoke(false);
        }

        private bool UpdateEntry(string param_id, DriverMode mode, GroupInstance instance, string group_id, SmartDataEntry new_entry)
        {
            // Works on a copy and assigns it back only on a match, so the property setter runs and
            // notifies bound views.
            var newInternalSmartDataList = new List<(SmartDataEntryCell editable_and_report, Action onReset, string group_id)>(internal_smartDataList);
            for (int i = 0; i < newInternalSmartDataList.Count; i++)
            {
                var data_point = newInternalSmartDataList[i];
                // Only the first row whose name, channel and mode all match is replaced. The row
                // keeps its reset action and group id, while param_id, instance and group_id only
                // feed the new cell's edit callback.
                if (data_point.editable_and_report.Name == new_entry.Name &&
                    data_point.editable_and_report.Channel == new_entry.Channel &&
                    data_point.editable_and_report.Mode == new_entry.Mode)
                {
                    newInternalSmartDataList[i] = (new SmartDataEntryCell(new_entry,
                                                                          args => UpdateEditedEntries(param_id, mode, instance, group_id, args.Item1, args.Item2)),
                                                   data_point.onReset,
                                                   data_point.group_id);
                    internal_smartDataList = newInternalSmartDataList;
                    return true;
                }
            }
            // When nothing matches, the list is left untouched; UpdateData logs this case.
            return false;
        }

        public void DiscardEdits()
        {
            if (EditedEntries == null)
            {
                return;
            }
            // Each edit's before value is written back into its row as a new cell, restoring what
            // was shown before editing.
            foreach (var entry in EditedEntries)
            {
                UpdateEntry(entry.param_id, entry.mode, entry.instance, entry.group_id, entry.edit.before);
            }
            // Cleared so that no edits remain pending.
            EditedEntries = null;
        }

        /// <summary>
        /// Forgets the pending edits but leaves the shown values as they are.
        /// </summary>
        public void ConfirmEditsCopied()
        {
            EditedEntries = null;
        }

        private void UpdateEditedEntries(string param_id, DriverMode mode, GroupInstance instance, string group_id, SmartDataEntry old_val, SmartDataEntry new_val)
        {
            if (EditedEntries == null)
            {
                EditedEntries = new List<(DriverMode mode, GroupInstance instance, string group_id, string param_id, EditedEntry edit)>();
            }

            // if we've already got an edit stashed for this one, keep its original value
            for (int i = EditedEntries.Count() - 1; i >= 0; i--)
            {
                var old_edit = EditedEntries[i];
                // An edit matches on param_id, mode and instance; group_id is not compared.
                // Editing a value from 5 to 7 and then to 9 leaves one record with before 5 and
                // after 9.
                if (old_edit.param_id == param_id && old_edit.mode == mode && old_edit.instance == instance)
                {
                    EditedEntries[i] = (mode, instance, group_id, param_id, new EditedEntry(old_edit.edit.before, new_val)); // keep the original value, but this new value
                    return;
                }
            }
            //  didn't find an existing modification, so add a new one
            EditedEntries.Add((mode, instance, group_id, param_id, new EditedEntry(old_val, new_val)));
        }

        public void UpdateData(IEnumerable<(string id, DriverMode mode, GroupInstance instance, string group, SmartDataEntry newDatum)> smartDatas)
        {
            // Each update is applied on its own. An entry that matches no row is logged and
            // skipped, and the remaining entries still apply.
            foreach (var (id, mode, instance, group, newDatum) in smartDatas)
            {
                if (!UpdateEntry(id, mode, instance, group, newDatum))
                {
                    logger.Error("Couldn't find existing match for Name '" + newDatum.Name + "' to update smart data for");
                }
            }
        }

        public bool IsDataGridRowEditable(object row_candidate)
        {
            // Editing is blocked while polling is on. A null row or one that is not a
            // SmartDataEntryCell is never editable, because null does not equal false.
            return !DaliAutomaticSmartDataUpdateToggleState && ((row_candidate as SmartDataEntryCell)?.IsReadOnly == false);
        }
    }

    /// <summary>
    /// Immutable pair of the values before and after a user edit. The before value is what
    /// DiscardEdits restores.
    /// </summary>
    public class EditedEntry
    {
        public EditedEntry(SmartDataEntry before_, SmartDataEntry after_)
        {
            before = before_;
            after = after_;
        }

        public SmartDataEntry before { get; }
        public SmartDataEntry after { get; }
    }
}
