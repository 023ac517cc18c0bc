/*
 * Keeps a string-keyed store of dynamic variables and turns arguments written as text or numbers
 * into ints, bools or DALI command values, with typed accessors that check ranges. SetValue passes
 * non-native values through GetValue before storing them. A change to "linearDimmingCurve" also
 * rewrites "_physicalMinimum" from "_physicalMinLin" or "_physicalMinLog". The ForArg helpers
 * convert positional arguments of the command held in _parserCommand, so that field must be set
 * before they are called. Four ARGB colour strings for the status bar are also declared.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using System.Timers;

namespace SolnoTia
{
    public partial class AppModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Must be assigned before any method below runs, since every lookup and store goes through
        /// it.
        /// </summary>
        private Dictionary<string, dynamic> _dynamicVariables;
        /// <summary>
        /// Indexed by argument position, and each element's Value is passed to GetValue; only
        /// GetBoolValueForArg checks Count first.
        /// </summary>
        private dynamic _parserCommand;

        private string _statusText;
        private bool _isBusy;
        private dynamic _selectedParameter;
        private string _deviceName;
        private string _firmwareVersion;
        private string _serialNumber;
        private string _title;
        private string _logText;
        private ObservableCollection<StatusInfo> _statusInfos;
        private bool _isConnected;
        private bool _isDeviceSelected;
        private bool _isReading;
        private bool _isWriting;
        private bool _isScanning;
        private bool _canRead;
        private bool _canWrite;
        private bool _canScan;
        private bool _showAdvanced;
        private bool _showDebug;
        private byte _shortAddress;
        private bool _isPolling;
        public List<long> _lastSerials;
        public System.Timers.Timer _pollingTimer;
        private bool _automaticMode;
        private ObservableCollection<ParameterGroupModel> _parameterGroups;
        private ObservableCollection<ParameterInfo> _parameters;
        private ObservableCollection<string> _adapters;
        private string _port;
        private int _adapterSelectedIndex = -1;
        private ObservableCollection<AppModel.DaliBusItem> _busItems;
        private int _addressSelectedIndex;
        private byte _lightLevel;
        private bool _lightLevelDragging;
        private bool _currentColourDragging;
        private UInt16 _currentColour;
        private DaliLibrary _dali;
        private byte _deviceAddress;
        private dynamic _deviceDescriptionFile;
        private dynamic _languages;
        private dynamic _currentDevice;
        private string _automaticUploadColour;
        private string _version, _name, _productCode, _serial, _copyShortAddressText, _swVersion;
        private bool _assignShortAddressesInScan, _ready, _hasConfiguration, _deviceConnected, _compatibleDeviceConnected, _connected, _commandLineMode, _tunableWhite, _automaticModeShutDown, _adapterSelected, _enableCopyShortAddress, _copyShortAddress;
        private dynamic _lang;
        private byte _newShortAddress;
        private ObservableCollection<StatusInfo> _statusLog;
        private ObservableCollection<ParameterGroupModel> _parametersByGroup;
        private ObservableCollection<ParameterInfo> _parameterInfoList;
        private ObservableCollection<string> _adapterList;
        private ObservableCollection<AppModel.DaliBusItem> _daliBusItems;
        private PropertyChangedEventHandler _propertyChanged;

        public void RemoveKey(string key)
        {
            // Dictionary.Remove returns false for a missing key instead of throwing, so removing
            // an absent name does nothing.
            _dynamicVariables.Remove(key);
        }

        public void SetValue(string key, object value, bool isNative = false)
        {
            object tempValue;
            // Native values are stored untouched. Other values are converted first, so "0x10" is
            // stored as the int 16 and "TRUE" as the bool true.
            if (isNative)
                tempValue = value;
            else
                tempValue = GetValue(value);

            // The old value is read before the store below, so the comparison sees the previous
            // setting rather than the new one.
            if (key.Equals("linearDimmingCurve"))
            {
                bool updatePhysicalMin;
                try
                {
                    object temp = GetValue(key, true);
                    updatePhysicalMin = !tempValue.Equals(temp);
                }
                catch (System.Exception)
                {
                    // A missing key makes GetValue throw, so the first assignment of the curve
                    // always sets the physical minimum.
                    updatePhysicalMin = true;
                }

                if (updatePhysicalMin)
                {
                    // The cast needs a bool. A value such as "1" converts to the int 1 and throws
                    // InvalidCastException here. The recursive SetValue is not native, so the byte
                    // it passes comes back from GetValue as an int.
                    if((bool)tempValue)
                        SetValue("_physicalMinimum", GetByteValue("_physicalMinLin", true));
                    else
                        SetValue("_physicalMinimum", GetByteValue("_physicalMinLog", true));
                }
            }
            // The indexer adds a new key or overwrites an existing one.
            _dynamicVariables[key] = tempValue;
            DEBUG(string.Format("setvalue: {0}={1}", key, tempValue));
        }

        public object GetValue(object key, bool isDynamicVariable = false)
        {
            if (isDynamicVariable)
            {
                string dynamicKey = (string)key;
                if (_dynamicVariables.ContainsKey(dynamicKey))
                {
                    return _dynamicVariables[dynamicKey];
                }
                else
                {
                    throw new System.Exception("No dynamic variable with key '" + dynamicKey + "'");
                }
            }

            // A null key makes GetType throw NullReferenceException. Types are checked in order:
            // bool, integer kinds, then string.
            if (key.GetType() == typeof(bool))
            {
                return key;
            }
            else if (key.GetType() == typeof(long) || key.GetType() == typeof(int) || key.GetType() == typeof(UInt16) || key.GetType() == typeof(byte))
            {
                // A long outside the Int32 range throws OverflowException.
                return Convert.ToInt32(key);
            }
            else if (key.GetType() == typeof(string))
            {
                string keyString = (string)key;
                // "0xFF" gives 255. A bare "0x" is too short for this branch and falls through to
                // the decimal parse, which fails.
                if (keyString.Length >= 3 && keyString.Substring(0, 2).Equals("0x"))
                {
                    return Convert.ToInt32(keyString, 16);
                }

                try
                {
                    // On a parse failure the exception is swallowed, so the text is tried as a
                    // bool, a command name and a variable name next.
                    return Convert.ToInt32(keyString);
                }
                catch (System.Exception)
                {
                }

                if (keyString.ToLower().Equals("true"))
                {
                    return true;
                }

                if (keyString.ToLower().Equals("false"))
                {
                    return false;
                }

                try
                {
                    // Any exception from the name lookup is ignored, so unknown names reach the
                    // variable store.
                    return DaliLibrary.GetCommandByName(keyString);
                }
                catch
                { }

                if (_dynamicVariables.ContainsKey(keyString))
                {
                    return _dynamicVariables[keyString];
                }
                throw new System.Exception("Get Value failed");
            }
            // Keys of other types, such as double, yield null.
            return null;
        }

        public byte GetByteValue(object key, bool isDynamicVariable = false)
        {
            // Convert.ToInt32 maps true to 1 and null to 0, so "true" becomes 1 and an unsupported
            // key type becomes 0. "0x1FF" gives 511 and throws.
            int t = Convert.ToInt32(GetValue(key, isDynamicVariable));
            if (t <= 255 && t >= 0)
            {
                return (byte)(t);
            }
            throw new System.Exception("Byte out of range!");
        }

        public UInt16 GetUInt16Value(object key, bool isDynamicVariable = false)
        {
            // Same as GetByteValue with the bound 65535: "70000" throws, while "0xFFFF" returns
            // 65535.
            int t = Convert.ToInt32(GetValue(key, isDynamicVariable));
            if (t <= 65535 && t >= 0)
            {
                return (UInt16)(t);
            }
            throw new System.Exception("UInt16 out of range!");
        }

        public bool GetBoolValue(object key, bool isDynamicVariable = false)
        {
            object temp = GetValue(key, isDynamicVariable);
            // Only a real bool passes: "1" converts to an int and throws, and a null result throws
            // NullReferenceException.
            if (temp.GetType() == typeof(bool))
            {
                return (bool)temp;
            }
            throw new System.Exception("Not a boolean!");
        }

        public dynamic GetValueForArg(int index)
        {
            // Returns whatever GetValue produces, so callers get an int, a bool, a command value
            // or a stored variable.
            return GetValue(_parserCommand[index].Value);
        }

        public bool GetBoolValueForArg(int index)
        {
            // A missing optional argument reads as false instead of failing, unlike the other
            // ForArg helpers.
            if (_parserCommand.Count > index)
            {
                return GetBoolValue(_parserCommand[index].Value);
            }
            return false;
        }

        public byte GetByteValueForArg(int index)
        {
            return GetByteValue(_parserCommand[index].Value);
        }

        public UInt16 GetUInt16ValueForArg(int index)
        {
            return GetUInt16Value(_parserCommand[index].Value);
        }


        #region Status bar colours
        /// <summary>
        /// Each string is #AARRGGBB with full alpha.
        /// </summary>
        const string StatusColourWhite = "#ffffffff";
        const string StatusColourRed = "#ffff0000";
        const string StatusColourGreen = "#ff00ff00";
        const string StatusColourYellow = "#ffffff00";
        #endregion


    }
}
