/*
 * Turns stored driver configuration into a flat list of printable label/value pairs. For each
 * editable mode and each of its instances, it walks the config entries, drops internal keys, and
 * finds the control group that owns each key. It then builds the label from a channel prefix plus
 * the control's label, and the value from the control model's type. Entries with no owning group
 * are skipped. Both dictionaries must hold entries for every editable mode and config instance, or
 * the indexers throw.
 */
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver;
using FenviNor.ViewModels;
using FenviNor.ViewModels.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor {
    public class ParameterListCreator {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public List<ParameterInfo> CreateParameterList(IEnumerable<DriverMode> editable_modes,
            Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config,
            Dictionary<DriverMode, Dictionary<GroupInstance, IEnumerable<IParameterGroupModel>>> groups
            )
        {
            List<ParameterInfo> locked_params = new List<ParameterInfo>();
            foreach (DriverMode mode in editable_modes)
            {
                // The number of instances in this mode decides whether labels get a channel
                // prefix. With one instance, no prefix is added.
                int mode_instance_count = config[mode].Count;

                foreach (GroupInstance instance in config[mode].Keys)
                {
                    var instance_pars = config[mode][instance];
                    string prefix = CalculateLabelInstancePrefix(mode, instance, mode_instance_count);

                    foreach (KeyValuePair<string, object> kvpair in instance_pars.AsDictionary)
                    {                                  //for each config item:
                        // the are some parameters that are internal and not visible in UI, and are to
                        // be excluded from config file:
                        if ((kvpair.Key.StartsWith("_") && !kvpair.Key.StartsWith("_vis")) ||
                            (kvpair.Key.StartsWith("smart_")) || (kvpair.Key.StartsWith("statistics_"))) //don't save internal variables
                        {
                            // Keys starting with "_vis" pass this filter; other "_" keys and keys
                            // starting with "smart_" or "statistics_" only reach this trace and
                            // are left out of the list.
                            logger.Trace("not included: " + kvpair.Key);
                            continue;
                        }

                        string id = kvpair.Key;

                        // Get the _control_ model correspondig to the config data:
                        ParameterGroupModel group = FindGroupForId(id, groups[mode][instance]);
                        
                        // Config keys with no matching control in this mode and instance are
                        // dropped. Only the trace log shows them.
                        if(group == null)
                        {
                            logger.Trace($"No controls found for id {id} in mode {mode}, instance {instance}");
                            continue;
                        }

                        // Example label: "Channel 2 - " followed by the control's label. A null
                        // label from CalculateLabel concatenates as empty, so only the prefix
                        // remains.
                        var label = prefix + CalculateLabel(group, kvpair.Key);
                        var printable_value = CalculateValue(kvpair.Value, group, kvpair.Key);

                        locked_params.Add(new ParameterInfo(label, printable_value));

                        logger.Trace("parameterlist: mode {}, instance {}, id {}", mode, instance, kvpair.Key);
                    }
                }

            }
            return locked_params;
        }

        //Get the actual selected value of parameter
        private string CalculateValue(object current_value, ParameterGroupModel group, string Id)
        {
            if (group == null)
            {
                return null;
            }

            // Precedence is integer, double, boolean, then single dropdown or dipswitch table.
            // Only the boolean case reads current_value; integer and double text comes from the
            // control model's own state.
            var controls = group.Controls.Where(a => a.Item1 == Id).Select(a => a.Item2);
            var boolControl = (BooleanControlModel)controls.Where(a => a is BooleanControlModel).FirstOrDefault();
            var intControl = controls.Where(a => a is IntegerControlModel).FirstOrDefault();
            var doubleControl = controls.Where(a => a is DoubleControlModel).FirstOrDefault();

            if (intControl != null)
            {
                return ((IntegerControlModel)intControl).ValueToString();
            }
            if (doubleControl != null)
            {
                return ((DoubleControlModel)doubleControl).ValueToString();
            }
            if (boolControl != null)
            {
                // The cast throws if a key bound to a boolean control holds a non-bool value.
                return (bool)current_value == false ? "FALSE" : "TRUE";
            }
            // A dropdown is used only when it is the sole control bound to this id. An unselected
            // dropdown yields null rather than "---".
            if(controls.Count() == 1)
            {
                if (controls.First() is DropdownParameterViewModel)
                {
                    return ((DropdownParameterViewModel)controls.First()).SelectedItem?.ToString();
                }
            }
            if (controls.Count() == 1)
            {
                if (controls.First() is TableIntegerParameterViewControlModel)
                {
                    // Item3 of the first tuple for this id is used as the index into the dipswitch
                    // table. The matching entry's current is printed.
                    var selecteditem_index = group.Controls.Where(a => a.Item1 == Id).FirstOrDefault().Item3;
                    var dipsw_table_as_list = ((TableIntegerParameterViewControlModel)controls.First()).DipSwCurrentTableViewModel.CommonDipswitchEntries;
                    var selectedItem = dipsw_table_as_list.ElementAt((int)selecteditem_index);
                    return selectedItem.Current_mA.ToString();
                }
            }
            // Fallback text when no rule matched, for example when several non-numeric controls
            // share the id.
            return "---";
        }

        /// <summary>
        /// Yields "Channel 1 - " or "Channel 2 - " under the same rule as group names, else an
        /// empty prefix.
        /// </summary>
        private string CalculateLabelInstancePrefix(DriverMode mode, GroupInstance instance, int mode_instance_count){
            string instance_name = ParameterGroupModelNameGenerator.GetInstanceName(mode, mode_instance_count, instance);
            if (instance_name != string.Empty)
            {
                return instance_name + " - ";
            }
            return string.Empty;
        }


        //Find the human readable label name of a parameter.:
        private string CalculateLabel(ParameterGroupModel group, string Id)
        {
            
            if (group == null)
            {
                return null;
            }

            // Label precedence matches CalculateValue, but dropdowns and dipswitch tables are
            // found even when other controls share the id.
            var controls = group.Controls.Where(a => a.Item1 == Id).Select(a => a.Item2);
            var intControl = controls.Where(a => a is IntegerControlModel).FirstOrDefault();
            var doubleControl = controls.Where(a => a is DoubleControlModel).FirstOrDefault();
            var boolControl = controls.Where(a => a is BooleanControlModel).FirstOrDefault();
            var dropdown = controls.Where(a => a is DropdownParameterViewModel).FirstOrDefault();
            var dipswitch = controls.Where(a => a is TableIntegerParameterViewControlModel).FirstOrDefault();


            if (intControl != null)
            {
                return intControl.Label;
            }
            if (doubleControl != null)
            {
                return doubleControl.Label;
            }
            if (boolControl != null)
            {
                return boolControl.Label;
            }
            if (dropdown != null)
            {
                return dropdown.Label;
            }
            if (dipswitch != null)
            {
                // The label lists the selected entry's switch positions joined by "-", so
                // positions 1 and 3 give "Dipswitch 1-3".
                var selecteditem_index = group.Controls.Where(a => a.Item1 == Id).FirstOrDefault().Item3;
                var dipsw_table_as_list = ((TableIntegerParameterViewControlModel)dipswitch).DipSwCurrentTableViewModel.CommonDipswitchEntries;
                var selectedItem = dipsw_table_as_list.ElementAt((int)selecteditem_index);

                return "Dipswitch " + String.Join("-", selectedItem.DipswitchPositions);
            }
            return null;
        }

        /// <summary>
        /// Returns the first group, in enumeration order, that has a control tuple whose Item1
        /// equals id, or null. The foreach casts each item to ParameterGroupModel, so any other
        /// IParameterGroupModel implementation throws InvalidCastException.
        /// </summary>
        public ParameterGroupModel FindGroupForId(string id, IEnumerable<IParameterGroupModel> groups)
        {
            foreach (ParameterGroupModel group in groups)
            {
                foreach(var tup in group.Controls)
                {
                    if(tup.Item1 == id)
                    {
                        return group;
                    }
                }
            }
            return null;
        }
    }
}
