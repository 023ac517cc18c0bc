/*
 * Executes a script of device commands in order, one entry at a time. Each entry is an indexable
 * sequence: element 0 is the command name, and later elements are arguments or the name under
 * which a result is stored. The current entry is held in _parserCommand for the duration of its
 * command. Commands that read a value from the device at _deviceAddress pass the result to
 * SetValue. Commands that only write return nothing to the script.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Runtime;
using System.Management;
using System.Printing;
using Newtonsoft.Json;
using System.Timers;

namespace SolnoTia
{
    // Model (I in MVI or VMM). Accessible from View (i.e. from bindings) end Interaction (tabs)
    public partial class AppModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The script is dynamic, so a malformed entry (a missing element or an item without Value)
        /// fails only at run time, when that entry is reached.
        /// </summary>
        public void ParseScript(dynamic script)
        {
            foreach (var s in script)
            {
                string command = s[0].Value;
                // The cases read destination names from _parserCommand, so it must hold the
                // current entry before the switch runs.
                _parserCommand = s;

                switch (command)
                {
                    // Element 1 is the source value and element 2 is the destination name. The
                    // query cases follow the same pattern and take the name from the element after
                    // their last argument.
                    case "SetValue": { SetValue(_parserCommand[2].Value, GetValueForArg(1)); break; }
                    case "QueryColourValue":
                        {
                            ushort val = _dali.QueryColourValue(_deviceAddress, GetByteValueForArg(1));
                            SetValue(_parserCommand[2].Value, val);
                            break;
                        }
                    case "SendQuery":
                        {
                            byte val = _dali.SendQuery(_deviceAddress, GetByteValueForArg(1));
                            SetValue(_parserCommand[2].Value, val);
                            break;
                        }
                    case "RemoveKey": RemoveKey(_parserCommand[1].Value); break;
                    case "SetDTR16": _dali.SetDTR16(GetUInt16ValueForArg(1)); break;
                    case "SetDTR0": _dali.SetDTR0(GetByteValueForArg(1)); break;
                    case "SetDTR2": _dali.SetDTR2(GetByteValueForArg(1)); break;
                    // The third argument is read as a bool. SendCommand below takes its bool from
                    // the second argument.
                    case "SendExtendedCommand": _dali.SendExtendedCommand(_deviceAddress, GetByteValueForArg(1), GetByteValueForArg(2), GetBoolValueForArg(3)); break;
                    case "SendExtendedQuery":
                        {
                            byte val = _dali.SendExtendedQuery(_deviceAddress, GetByteValueForArg(1), GetByteValueForArg(2));
                            SetValue(_parserCommand[3].Value, val);
                            break;
                        }
                    case "SendCommand": _dali.SendCommand(_deviceAddress, GetByteValueForArg(1), GetBoolValueForArg(2)); break;
                    case "ReadMemory":
                        {
                            byte val = _dali.ReadMemory(_deviceAddress, GetByteValueForArg(1), GetByteValueForArg(2));
                            SetValue(_parserCommand[3].Value, val);
                            break;
                        }
                    case "ReadMemory16":
                        {
                            UInt16 val = _dali.ReadMemory16(_deviceAddress, GetByteValueForArg(1), GetByteValueForArg(2));
                            SetValue(_parserCommand[3].Value, val);
                            break;
                        }

                    case "ReadRAM":
                        {
                            byte val = _dali.ReadRAM(_deviceAddress, GetByteValueForArg(1));
                            SetValue(_parserCommand[2].Value, val);
                            break;
                        }
                    case "ReadE2":
                        {
                            byte val = _dali.ReadE2(_deviceAddress, GetByteValueForArg(1));
                            SetValue(_parserCommand[2].Value, val);
                            break;
                        }
                    case "WriteMemory": _dali.WriteMemory(_deviceAddress, GetByteValueForArg(1), GetByteValueForArg(2), GetByteValueForArg(3)); break;
                    case "WriteMemory16": _dali.WriteMemory16(_deviceAddress, GetByteValueForArg(1), GetByteValueForArg(2), GetUInt16ValueForArg(3)); break;

                    //read bit < memory value><bit (0-7)> set value to true/false
                    case "GetBit":
                        {
                            byte byteValue = GetByteValueForArg(1);
                            byte bitToCompare = GetByteValueForArg(2);

                            bool bitSet = false;
                            // For example, a value of 5 and bit 2 give 5 & 4 = 4, so the result is
                            // true. Bit 1 gives 5 & 2 = 0, so the result is false. Any bit from 8
                            // to 31 gives a mask above the byte's range, so the result is always
                            // false.
                            if ((byteValue & (1 << bitToCompare)) > 0)
                                bitSet = true;

                            SetValue(_parserCommand[3].Value, bitSet);

                            break;
                        }
                    //set bit <setting><bit (0-7)><bool>
                    case "SetBit":
                        {
                            byte byteVal = GetByteValueForArg(1);
                            byte bitToSet = GetByteValueForArg(2);
                            bool bitSetting = GetBoolValueForArg(3);

                            // For example, a value of 5 with bit 1 set to true gives 5 | 2 = 7.
                            // Bit 0 set to false gives 5 & ~1 = 4. For a bit of 8 or more, the
                            // byte cast drops the mask, so the value is unchanged.
                            if (bitSetting)
                                byteVal |= (byte)(1 << bitToSet);
                            else
                                byteVal &= (byte)~(1 << bitToSet);

                            // The result is stored under the name in element 1, which is the same
                            // element that supplied the input byte.
                            SetValue(_parserCommand[1].Value, byteVal);

                            break;
                        }
                    // Throwing stops the loop, but the commands earlier in the script have already
                    // been executed.
                    default: throw new Exception("Script has an unknown command " + command);
                }
            }
        }
    }

}
