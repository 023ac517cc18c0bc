/*
 * Builds display names for parameter groups from three parts: the group's own name, a port-mode
 * hint when the group is "Multifunction", and a channel suffix. The suffix rule lives in the
 * static GetInstanceName, which ParameterListCreator also uses for its label prefixes, so both
 * places name channels the same way. The driver mode is fixed at construction and used for every
 * name.
 */
using driver_config_common.src.Driver;
using FenviNor.ViewModels;
using System;

namespace FenviNor {
    class ParameterGroupModelNameGenerator {

        private readonly DriverMode currentDriverMode;

        public ParameterGroupModelNameGenerator(DriverMode currentDriverMode_)
        {
            currentDriverMode = currentDriverMode_;
        }

        /// <summary>
        /// Example: "Multifunction" with mode 3 in DSI mode with two instances, for Instance_0,
        /// gives "Multifunction (LED-Iset) - Channel 1". Non-null modes other than 0 and 3 add no
        /// hint; only a null mode throws.
        /// </summary>
        public string GetName(string original_name, byte? default_connector_mode, GroupInstance instance, int mode_instance_count) {
            string newname = original_name;

            // Add hint about multifunction port mode:
            if (original_name.Equals("Multifunction"))
            {
                if (default_connector_mode == 0)
                {
                    newname += " (Iset)";
                }
                else if (default_connector_mode == 3)
                {
                    newname += " (LED-Iset)";
                }
                else if (default_connector_mode == null)
                {
                    throw new Exception("Multifunction device has no _defaultConnectorMode");
                }
            }

            {                              //add instance identifier (channel 1, channel 2):
                string instance_name = GetInstanceName(currentDriverMode, mode_instance_count, instance);
                if (instance_name != string.Empty)
                {
                    newname += " - " + instance_name;
                }
            }
            return newname;
        }

        public static string GetInstanceName(DriverMode driverMode,int mode_instance_count, GroupInstance instance)
        {
            if(driverMode == DriverMode.DSI)
            { 
                // A suffix appears only in DSI mode with more than one instance, and only for
                // Instance_0 or Instance_1; every other case returns the empty string that callers
                // test for.
                if (mode_instance_count > 1)
                { 
                    if (instance == GroupInstance.Instance_0 ||
                        instance == GroupInstance.Instance_1)
                    {
                        return GroupInstanceToChannelStringConverter.ToChannelString(instance);
                    }
                }
        }
            return string.Empty;
        }
    }
}
