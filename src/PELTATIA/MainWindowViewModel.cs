/*
 * Builds and maintains the smart data tab of the main window view model. For each editable driver
 * mode and group instance it collects the smart_ variables and read-only feature group parameters
 * from the configuration, orders them by a parameter map when memory map versions are known, and
 * either creates the SmartDataViewModel or pushes new data into the existing one. When the user
 * leaves the tab with pending edits, a dialog chooses cancel, discard, save for later or write
 * now. Writing copies the edited values into displayedConfig and writes the affected feature
 * groups; on failure it either keeps the values for a later write or restores a backup. Polling
 * requests update the status line, the poll flag and the DALI poller in that order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using driver_config_common.src.Driver;
using NLog;
using System.Collections.Immutable;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using System.Linq;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.MVVM;
using System.ComponentModel;
using Newtonsoft.Json;
using FenviNor;
using FenviNor.Models;
using FenviNor.ViewModels;
using FenviNor.Views;
using FenviNor.SmartParameters;
using driver_config_common.Ports;
using driver_config_common;
using driver_config_common.src.Driver.ParameterMaps;
using System.Windows.Controls;

namespace PELTATIA {
    internal partial class MainWindowViewModel : IMainVMToView, INotifyPropertyChanged {

        private void UpdateSmartDataViewModel(Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config,
            ImmutableDictionary<string, FeatureGroup> groupsJson, 
            ProductDescription productDescription, List<(DriverMode, GroupInstance, AutoSmartDataParameter)> asp_list) {
            List<(DriverMode, GroupInstance, string, string, SmartDataEntry)> data = new List<(DriverMode, GroupInstance, string, string, SmartDataEntry)>();
            // The mode comes from displayedProductDescription and displayedConfig rather than from
            // the parameters, and it alone decides which modes are editable and therefore shown.
            DriverMode displayedMode = driverModeFinder.GetDriverMode(displayedProductDescription.MultiModeBootstrapInfo, displayedConfig);

            foreach (DriverMode mode in availableModeCalculator.GetEditableModes(displayedMode)) {
                // Instances are taken from the passed productDescription, so config must hold an
                // entry for every mode and instance found here or the lookup below throws
                // KeyNotFoundException.
                foreach (GroupInstance instance in productDescription.ModeDescriptions[mode].Keys) {
                    // LOAD_RELAY instances are left out of the smart data display in every mode
                    // except LEGACY.
                    if (instance == GroupInstance.LOAD_RELAY && mode != DriverMode.LEGACY)
                        continue;

                    var instance_group_ids = productDescription.ModeDescriptions[mode][instance].Groups;
                    // Only groups listed for this instance and typed SMART_PARAMETERS or READ_ONLY
                    // count; the Where is lazy and is enumerated again by each consumer below.
                    var relevantFeatureGroups = groupsJson.Where(fg => instance_group_ids.
                        Contains(fg.Key) && (fg.Value.Type == FeatureGroup.GroupType.SMART_PARAMETERS ||
                        fg.Value.Type == FeatureGroup.GroupType.READ_ONLY)
                    );
                    // The result holds smart_ variables first, followed by values of read-only
                    // group parameters.
                    var variables = GetVariablesForSmartDataDisplay(config[mode][instance].AsDictionary!,
                        relevantFeatureGroups);
                    var unorderedSmartParams = new List<(string, string,dynamic,ISmartParameter)>();
                    foreach (KeyValuePair<string,dynamic> variable in variables) {
                        var name = variable.Key;
                        (string, ISmartParameter) nameAndParam = SearchForSmartParameter(relevantFeatureGroups,
                            asp_list?.Where(a=>a.Item1==mode && a.Item2 == instance).Select(a=>a.Item3),name);
                        
                        // RunSmartDataChangesWrite treats a null group name as an auto smart
                        // parameter entry and refuses to write it.
                        string groupName = nameAndParam.Item1;
                        ISmartParameter param = nameAndParam.Item2;
                        unorderedSmartParams.Add((groupName, name, variable.Value, param));
                    }

                    // Without memory map versions the rows keep the order produced by
                    // GetVariablesForSmartDataDisplay.
                    IEnumerable<(string, string, dynamic, ISmartParameter)> orderedSmartParams = unorderedSmartParams;
                    if (CurrentInfo.MemMapVersions != null) {

                        // A new orderer is built for every mode and instance, each time loading
                        // the parameter map for the current memory map versions.
                        var orderer = new SmartParameterOrderer(
                            new DaliInfoRetriever(
                                parameterMapLoader.GetParameterMap(CurrentInfo.MemMapVersions)));


                        orderedSmartParams = orderer.OrderSmartParameters(unorderedSmartParams);
                    }

                    foreach ((string groupName, string name, dynamic value, ISmartParameter param) in orderedSmartParams) {
                        data.Add((mode, instance, groupName, name, SmartParameterToSmartDataEntryConverter.Convert(mode, instance, param, value)));
                    }
                }
            }

            // The first call that yields data creates the view model; if there is no data, none is
            // created and a later call can still create it. Once it exists, every later call only
            // updates it.
            if (ActiveSmartDataViewModel == null) {
                if (data.Count > 0) {
                    List<(DriverMode, GroupInstance, string, string, SmartDataEntry, Action)> tuples = new List<(DriverMode, GroupInstance, string, string, SmartDataEntry, Action)>();
                    foreach (var entry in data) {
                        tuples.Add((entry.Item1, entry.Item2, entry.Item3, entry.Item4, entry.Item5, 
                            () => {
                                ResetSmartDataValuesInDevice(entry.Item1, entry.Item2, entry.Item3, 
                                    entry.Item4);
                            }));

                    }
                    // The second argument is true only when the selected port is an
                    // ICompatibleDaliPort.
                    ActiveSmartDataViewModel = new SmartDataViewModel(tuples, SelectedPort is ICompatibleDaliPort, OnSmartDataPollingRequested);
                }
            } else {
                // Creation above runs on the calling thread, while updates are handed to the
                // dispatcher and reorder each tuple as (name, mode, instance, group, entry).
                dispatcher.Dispatch(() => {

                    ActiveSmartDataViewModel.UpdateData(
                        data.Select(a => (a.Item4, a.Item1, a.Item2, a.Item3, a.Item5))
                    );
                });
            }
        }

        /// <summary>
        /// This method returns the variables for smart data tab display from the given dynamic variables.
        /// Since variables in features.json are handled differently for smart data display, it must be checked if the dynamicVariables list contains a variable/SP defined in the feature.json ReadOnly FeatureGroup
        /// </summary>
        private static IEnumerable<KeyValuePair<string,dynamic>> GetVariablesForSmartDataDisplay(Dictionary<string, dynamic> dynamicVariables,
            IEnumerable<KeyValuePair<string,FeatureGroup>> relevantFeatureGroups) {

            // Example: for keys smart_a, b and c with a read-only group listing b, the result is
            // [smart_a, b]; a smart_ key also listed by a read-only group appears twice.
            List< KeyValuePair<string, dynamic>> original = dynamicVariables.Where(a => a.Key.StartsWith("smart_")).ToList();
            var read_only_groups =
                relevantFeatureGroups.Where(a =>
                    a.Value.Type == FeatureGroup.GroupType.READ_ONLY);

            var extra_ids = new List<string>();

            foreach (KeyValuePair<string,FeatureGroup> group in read_only_groups) {
                // Ids from every read-only group are pooled, so a key listed in two groups is
                // still added only once by the Contains check below.
                extra_ids.AddRange(group.Value.SmartParameters.Select(a=>a.Id));
            }
            original.AddRange(dynamicVariables.Where(a => extra_ids.Contains(a.Key)));
            return original;
        }

        private void OnSmartDataPollingRequested(bool state) {
            // The status message is shown first, then the flag is set, then the DALI poller is
            // switched.
            UpdateSmartDataPollingToConsole(state);
            SmartDataPollActive = state;
            SetDALISmartDataPoller(state);
        }

        private void UpdateSmartDataPollingToConsole(bool state) {
            if (state) {
                Status("Polling smart data values - Disable polling to enable other operations",
                    White);
            } else {
                Status(
                    "Smart data polling disabled", White);
            }
        }

        public bool SmartDataTabOpen {
            get {
                return _smartDataTabOpenValue;
            }
            set {
                // Setting the same value again does nothing and raises no change notification.
                if (_smartDataTabOpenValue == value) return;

                // When the tab closes, polling is turned off in the view model if a poller exists,
                // then pending edits are handled with write-later allowed and a non-blocking
                // write. The handler's result is ignored, so the flag becomes false even when the
                // user picks Cancel.
                if (!value) {
                    if (smartDataPoller != null) {
                        ActiveSmartDataViewModel.SetSmartPollingOff();
                    }

                    HandleNavigateAwayFromSmartDataTab(true, false);
                   
                }

                _smartDataTabOpenValue = value;
                OnPropertyChanged(nameof(SmartDataTabOpen));
            }
        }

        /// <summary>
        /// The scan button shows only while a DALI adapter is selected and no operation is running.
        /// </summary>
        public bool ScanButtonVisible => DaliAdapterSelected && !OperationOngoing;

        /// <summary>
        /// Returns true if tab change should be done, otherwise false
        /// </summary>
        private bool HandleNavigateAwayFromSmartDataTab(bool can_be_written_later, bool write_should_block) {
            bool retval = true;
            // Edited
            if (ActiveSmartDataViewModel?.EditedEntries?.Count > 0) {
                var entries = ActiveSmartDataViewModel.EditedEntries;
                // The result starts as Cancel, which is what the switch sees if the dialog never
                // sets it.
                EditedSmartDataActionView.ResultType result = EditedSmartDataActionView.ResultType.Cancel;
                // Each dialog row shows the entry name with its value before and after the edit.
                dispatcher.Dispatch(() => {
                    EditedSmartDataActionView view = new EditedSmartDataActionView(entries.Select(a => (a.Item5.after.Name,
                            a.Item5.before.GetValue(), a.Item5.after.GetValue()))
                        , can_be_written_later);
                    view.ShowDialog();
                    result = view.Result;
                });
                switch (result) {
                    case EditedSmartDataActionView.ResultType.Cancel:

                        // Do nothing, stay on tab
                        logger.Debug("EditedSmartData popup chose cancel");
                        retval = false;
                        break;
                    case EditedSmartDataActionView.ResultType.Discard:

                        ActiveSmartDataViewModel.DiscardEdits();
                        logger.Debug("EditedSmartData popup chose to discard edits");
                        Status("Smart Data changes discarded", White);
                        break;
                    case EditedSmartDataActionView.ResultType.WriteLater:

                        logger.Debug("EditedSmartData popup chose to write changes later");
                        Status("Smart Data saved to be written later", White);
                        // The status message is already shown before this check can throw.
                        if (!can_be_written_later) {
                            throw new InvalidOperationException("Can't write later now");
                        }

                        // Edited values go into displayedConfig without touching the device, and
                        // the view model then treats the edits as copied.
                        AddToEditedSmartDataToDynamicVariables(entries);
                        ActiveSmartDataViewModel.ConfirmEditsCopied();
                        break;
                    case EditedSmartDataActionView.ResultType.WriteNow:

                        logger.Debug("EditedSmartData popup chose to write changes immediately");
                        // A blocking write returns false on failure so the caller stays on the
                        // tab.
                        if (write_should_block) {
                            if (!RunSmartDataChangesWrite(entries, can_be_written_later)) {
                                retval = false;
                            }
                        }
                        else {
                            // A non-blocking write is started through a command built by
                            // CreateDelegateCommand, and the method returns false whatever the
                            // write's outcome.
                            Action a = () => {
                                RunSmartDataChangesWrite(entries, can_be_written_later);
                            };

                            CreateDelegateCommand(a).Execute(null);
                            retval = false;
                        }
                        break;
                }
                logger.Info("Got result from editedsmartdataview");

            }
            return retval;
        }

        /// <summary>
        /// Returns true if edits were written, false if an error occured
        /// </summary>
        private bool RunSmartDataChangesWrite(List<(DriverMode, GroupInstance, string, string, EditedEntry)> entries, 
            bool can_be_written_later) {

            // Any entry without a group name aborts the whole write before any value is applied.
            if (entries.Where(a => a.Item3 == null).Any()) {
                throw new InvalidProgramException("Writing Smart Data changes for autosmartparameters is not supported");
            }


            Status("Writing Smart Data changes...", White);
            bool retval = true;
            // First we keep a copy of the config in the state before we apply new values, then we try to write
            // the configuration to the driver. When writing to the driver succeeds we get rid of the previous version
            // and keep the new version. If any of the logic below fails we revert the driver's 
            // configuration back to the previous state stored here
            Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> backup = new Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>();
            // Group names are added once per entry, so duplicates can occur; only the mode and
            // instance keys are read later.
            Dictionary<DriverMode, Dictionary<GroupInstance, List<string>>> keys_to_groups = new Dictionary<DriverMode, Dictionary<GroupInstance, List<string>>>();

            foreach ((DriverMode mode, GroupInstance instance, string groupName, string key, EditedEntry value) in entries) {
                if (!backup.ContainsKey(mode)) {
                    backup.Add(mode,new Dictionary<GroupInstance, IInstanceConfig>());
                }
                // The backup copy of an instance is taken before its first edited value is
                // applied, so it holds the values as they were before this write.
                if (!backup[mode].ContainsKey(instance)) {
                    backup[mode].Add(instance,new
                        InstanceConfig(displayedConfig[mode][instance].AsDictionary!));
                }
                if (!keys_to_groups.ContainsKey(mode)) {
                    keys_to_groups.Add(mode,new Dictionary<GroupInstance, List<string>>());
                }

                if (!keys_to_groups[mode].ContainsKey(instance)) {
                    keys_to_groups[mode].Add(instance,new List<string>());
                }
                keys_to_groups[mode][instance].Add(groupName);
                // New values enter displayedConfig before any write, so the device receives them
                // and a failure must either keep or revert them.
                displayedConfig[mode][instance].SetValue(key, value.after.GetInternalObject(), true);
            }

                // We don't know which featuregroups are applied to which group instance, so if we have an entry from
                // load group 2, we call write for all featuregroups, for all groups in same mode
                // if we had entries from load groups 1 and 2
                // then we write featuregroups from 1 to load groups 1 and 2, and featuregroups of 2 to load groups 
                // 1 and 2
                bool all_writes_successful = true;
            // Every edited instance is written with the distinct group names of all entries across
            // all modes. Example: entries (A, g1, x) and (A, g2, y) write groups x and y to both
            // g1 and g2. The first failed write stops the remaining instances and modes.
            foreach (DriverMode mode in keys_to_groups.Keys) {
                bool this_mode_successful = true;
                foreach (GroupInstance instance in keys_to_groups[mode].Keys) {
                    if (!WriteSpecificGroups(mode, instance,
                        entries.Select(a => a.Item3)
                            .Distinct())) {
                        this_mode_successful = false;
                        break;
                    }
                }

                if (!this_mode_successful) {
                    all_writes_successful = false;
                    break;
                }
            }

            if (!all_writes_successful) {
                string error_message;
                // When a later write is allowed, the new values stay in displayedConfig for the
                // Write button and the edits are marked copied; the method still returns true.
                if (can_be_written_later) {
                    logger.Debug("Write failure, saving values to active configuration");
                    error_message = "Error writing Smart Data values to driver. Changes can be written with 'Write' button.";
                    ActiveSmartDataViewModel.ConfirmEditsCopied();
                }
                else {
                    logger.Debug("Dynamic variables are being reset from backup due to write failure");
                    foreach (DriverMode mode in backup.Keys) {
                        foreach (GroupInstance instance in backup[mode].Keys) {
                            // Only instances that had edits are restored; their backups replace
                            // the config objects.
                            displayedConfig[mode][instance] = backup[mode][instance];
                        }
                    }
                    retval = false;
                    error_message = "Error writing Smart Data values to driver. Canceling operation.";
                }
               
                Status(
                    error_message,
                    Red);


            } else {
                Status("Smart Data written successfully",
                    Green);
                
                // Only a fully successful write or a kept-for-later failure confirms the edits; a
                // reverted failure leaves them pending in the view model.
                ActiveSmartDataViewModel.ConfirmEditsCopied();

            }

            return retval;
        }

        private void AddToEditedSmartDataToDynamicVariables(IEnumerable<(DriverMode, GroupInstance, string, string, EditedEntry)> entries) {
            // The group name is ignored; values are stored by key alone and no write to the driver
            // happens here.
            foreach ((DriverMode mode, GroupInstance instance, string _, string key, EditedEntry value) in entries) {
                displayedConfig[mode][instance].SetValue(key,value.after.GetInternalObject(), true);
            }
        }
    }
}
