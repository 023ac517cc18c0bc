/*
 * Writes the current settings to the device at the given address, choosing the path by device
 * type. Multifunction devices receive a connector-mode byte and a switch bit in memory bank 5.
 * funcbyte 1 devices have switch, NTC and address-mode bits changed in E2 byte 51, and funcbyte 2
 * devices have them changed in bank 5 byte 3. Every parameter group's write script then runs.
 * Errors propagate as exceptions, because the method itself only ever returns true.
 */
using System;
using System.ComponentModel;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace SolnoTia
{
	public partial class AppModel : INotifyPropertyChanged
	{
		public bool UploadTo(byte deviceAddress)
		{
			DEBUG("UploadTo");
			// Stored in the field first because every device call below reads the address from it.
			_deviceAddress = deviceAddress;

			if (Util.HasArrayString(_currentDevice.groups, "Multifunction"))
			{
				// Bank 5 byte 2 is set to 0x55 before the bank's other bytes are changed and to
				// 0xfe once they are written; the funcbyte 2 path uses the same pair.
				_dali.WriteMemory(_deviceAddress, 5, 2, 0x55);
				byte ntcMode = 0;
				{
					try
					{
						// A missing default becomes an exception that UploadTo does not catch, so
						// the upload stops after the 0x55 write.
						ntcMode = GetByteValue("_defaultConnectorMode", true);
					}
					catch
					{
						throw new Exception("multifunction device has no _defaultConnectorMode!");
					}
					// Priority is ntcEnabled, then simpleControl, then isetBySw, and the losing
					// flags are cleared in the model so that it matches the single mode byte. For
					// example, with ntcEnabled and simpleControl both true the mode becomes 0x02,
					// simpleControl is set false and isetBySw true.
					if (GetBoolValue("ntcEnabled", false))
					{
						ntcMode = 0x02;
						SetValue("simpleControl", false, false);
						SetValue("isetBySw", true, false);
					}
					else if (GetBoolValue("simpleControl", false))
					{
						ntcMode = 0x04;
						SetValue("ntcEnabled", false, false);
						SetValue("isetBySw", true, false);
					}
					else if (GetBoolValue("isetBySw", false))
					{
						ntcMode = 0x01;
						SetValue("simpleControl", false, false);
						SetValue("ntcEnabled", false, false);
					}
					else
					{
						SetValue("simpleControl", false, false);
						SetValue("ntcEnabled", false, false);
					}
				}
				_dali.WriteMemory(_deviceAddress, 5, 7, ntcMode);
				if (Util.HasArrayString(_currentDevice.groups, "SwitchControl"))
				{
					// A read-modify-write changes only bit 5 (0x20) and keeps the other bits.
					byte switchControl = _dali.ReadMemory(_deviceAddress, 5, 3);
					if (GetBoolValue("switchControlEnabled", false))
						switchControl |= (1 << 5);
					else
						switchControl &= unchecked((byte)~(1 << 5));
					_dali.WriteMemory(_deviceAddress, 5, 3, switchControl);
				}
				_dali.WriteMemory(_deviceAddress, 5, 2, 0xfe);
			}
			else if (_currentDevice.funcbyte.Value == 1)
			{
				byte operationMode = _dali.ReadE2(_deviceAddress, 51);
				if (Util.HasArrayString(_currentDevice.groups, "SwitchControl"))
				{
					if (GetBoolValue("switchControlEnabled", false))
						operationMode |= (1 << 5);
					else
						operationMode &= unchecked((byte)~(1 << 5));
				}
				if (Util.HasArrayString(_currentDevice.groups, "NTC"))
				{
					if (GetBoolValue("ntcEnabled", false))
						operationMode |= (1 << 4);
					else
						operationMode &= unchecked((byte)~(1 << 4));
				}
				// This bit is inverted: oneAddressMode true clears bit 2. For example, 0x00 with
				// oneAddressMode false is written as 0x04.
				if (GetBoolValue("oneAddressMode", false))
					operationMode &= unchecked((byte)~(1 << 2));
				else
					operationMode |= (1 << 2);
				_dali.WriteE2(_deviceAddress, 51, operationMode);
			}
			else if (_currentDevice.funcbyte.Value == 2)
			{
				_dali.WriteMemory(_deviceAddress, 5, 2, 0x55);
				// Here NTC is bit 3, whereas in the E2 layout above it is bit 4.
				byte operationMode = _dali.ReadMemory(_deviceAddress, 5, 3);
				if (Util.HasArrayString(_currentDevice.groups, "SwitchControl"))
				{
					if (GetBoolValue("switchControlEnabled", false))
						operationMode |= (1 << 5);
					else
						operationMode &= unchecked((byte)~(1 << 5));
				}
				if (Util.HasArrayString(_currentDevice.groups, "NTC"))
				{
					if (GetBoolValue("ntcEnabled", false))
						operationMode |= (1 << 3);
					else
						operationMode &= unchecked((byte)~(1 << 3));
				}
				_dali.WriteMemory(_deviceAddress, 5, 3, operationMode);
				_dali.WriteMemory(_deviceAddress, 5, 2, 0xfe);
			}

			// загружаем параметры воспроизведений
			foreach (ParameterGroupModel pgm in ParametersByGroup)
			{
				// Runs for every device type after the type-specific writes; a device matching no
				// branch receives only these scripts.
				ParseScript(pgm.WriteScript);
			}

			return true;
		}
	}
}
