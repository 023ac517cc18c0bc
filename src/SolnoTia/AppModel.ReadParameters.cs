/*
 * Loads the current device's settings through _dali into the model's named values, then runs the
 * read script of each feature group the device lists. Multifunction devices decode a mode number
 * from memory, while the others decode bit flags from E2 or memory, chosen by funcbyte. The flags
 * are set before any group script runs, and InitDynamicVariables runs before both.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Management;

namespace SolnoTia {
	public partial class AppModel : INotifyPropertyChanged {

		public void ReadParameters()
		{
			InitDynamicVariables();

            DEBUG("ReadParameters()");
            dynamic featureGroups = _deviceDescriptionFile.featureGroups;

            if (Util.HasArrayString(_currentDevice.groups, "Multifunction"))
            {
                byte defaultConnectorMode = 0;
                try
                {
                    // Any failure here is rethrown as one exception naming the missing value,
                    // which stops the whole read for a multifunction device.
                    defaultConnectorMode = GetByteValue("_defaultConnectorMode", true);
                }
                catch
                {
                    throw new Exception("multifunction device has no _defaultConnectorMode!");
                }

                // Modes 4, 2 and 1 are tested before defaultConnectorMode, so a default equal to
                // one of them takes that earlier branch; with a default of 2, a read of 2 sets
                // ntcEnabled to true.
                byte mode = _dali.ReadMemory(_deviceAddress, 5, 7);
                if (mode == 4)
                {
                    SetValue("simpleControl", true, false);
                    SetValue("isetBySw", true, false);
                    SetValue("ntcEnabled", false, false);
                }
                else if (mode == 2)
                {
                    SetValue("simpleControl", false, false);
                    SetValue("isetBySw", true, false);
                    SetValue("ntcEnabled", true, false);
                }
                else if (mode == 1)
                {
                    SetValue("simpleControl", false, false);
                    SetValue("isetBySw", true, false);
                    SetValue("ntcEnabled", false, false);
                }
                else if (mode == defaultConnectorMode)
                {
                    SetValue("simpleControl", false, false);
                    SetValue("isetBySw", false, false);
                    SetValue("ntcEnabled", false, false);
                }
                else
                {
                    SetValue("simpleControl", false, false);
                    SetValue("isetBySw", false, false);
                    SetValue("ntcEnabled", false, false);
                }

                if (Util.HasArrayString(_currentDevice.groups, "SwitchControl"))
                {
                    mode = _dali.ReadMemory(_deviceAddress, 5, 3);
                    // Bit 0x20 of memory byte 3 gives switchControlEnabled, so a byte of 0x24
                    // turns it on.
                    SetValue("switchControlEnabled", (mode & 32) > 0, false);
                }
            }
            else if (_currentDevice.funcbyte.Value == 1)
            {
                byte config = _dali.ReadE2(_deviceAddress, 51);
                // oneAddressMode is true only when bit 0x04 is clear; config 0x14 gives
                // oneAddressMode false and, for NTC devices, ntcEnabled true.
                SetValue("oneAddressMode", (config & 4) <= 0, false);
                if (Util.HasArrayString(_currentDevice.groups, "NTC"))
                    SetValue("ntcEnabled", (config & 16) > 0, false);
                if (Util.HasArrayString(_currentDevice.groups, "SwitchControl"))
                    SetValue("switchControlEnabled", (config & 32) > 0, false);
            }
            else if (_currentDevice.funcbyte.Value == 2)
            {
                byte config = _dali.ReadMemory(_deviceAddress, 5, 3);
                if (Util.HasArrayString(_currentDevice.groups, "NTC"))
                    SetValue("ntcEnabled", (config & 8) > 0, false);
                if (Util.HasArrayString(_currentDevice.groups, "SwitchControl"))
                    SetValue("switchControlEnabled", (config & 32) > 0, false);
            }

            foreach (dynamic group in _currentDevice.groups)
            {
                string groupName = group.Value;
                // Each group name must have an entry in featureGroups.
                ParseScript(featureGroups[groupName].read);
            }
        }
    }
}
