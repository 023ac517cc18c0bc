/*
 * Covers automatic upload mode and live control of the selected device's light level and colour
 * temperature. AutomaticUpload scans the bus and uploads to each device whose GTIN matches
 * ProductCode and whose serial is not yet in _lastSerials. It then verifies the upload, records
 * the serial, and returns a DaliLibrary result code. Turning AutomaticMode on clears _lastSerials
 * and starts a one-shot timer wired to PollingTimerCallback. LightLevel and CurrentColourKelvins
 * push values through TransferLightLevel and TransferCurrentColour, which open the port, send and
 * close it. No push happens while a slider drag flag is set or while Connected is true; the
 * drag-completed handlers then send the final value.
 */
#pragma warning disable 1591

namespace SolnoTia
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Timers;

    public partial class AppModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The result code is chosen as follows: a null or empty scan gives ERROR_DALI_BUS_EMPTY,
        /// at least one newly configured device gives ERROR_SUCCESS, and otherwise the result is
        /// ERROR_DEVICE_NOT_COMPATIBLE. For example, two matching devices whose serials are both
        /// already in _lastSerials leave configuredCount at 0 and return
        /// ERROR_DEVICE_NOT_COMPATIBLE. Any per-device failure returns at once, so later devices in
        /// the scan are not visited, while serials added earlier stay recorded.
        /// </summary>
        public int AutomaticUpload()
        {
            StatusCommandLine("Scanning Dali Bus..", StatusColourWhite);

            List<DaliBusItem> devices = ScanDaliBus(AssignShortAddressesInScan);

            int configuredCount = 0;

            if (devices != null && devices.Count > 0)
            {
                foreach (DaliBusItem d in devices)
                {
                    // A device qualifies only if ProductCode exactly equals its GTIN written out
                    // as text; every other device is only reported as not compatible.
                    if (this.ProductCode.Equals($"{d.gtin}"))
                    {
                        long serial;
                        try
                        {
                            // The serial is read before the colour turns red. A read failure
                            // therefore aborts the whole scan with ERROR_UNKNOWN and leaves no
                            // colour to restore.
                            serial = _dali.ReadSerial(DaliLibrary.ShortAddressToDeviceAddress(d.shortAddress));
                        }
                        catch
                        {
                            // Failed to read serial!
                            return DaliLibrary.ERROR_UNKNOWN;
                        }

                        // _lastSerials makes scans idempotent. If serial 1234 is uploaded on one
                        // poll, the next scan finds 1234 in the list and only reports it as
                        // already configured. This lasts until automatic mode is switched on
                        // again, which replaces the list.
                        if (!_lastSerials.Contains(serial))
                        {
                            // Configure
                            Util.Invoke(() =>
                            {
                                // Red marks an upload in progress; every exit path that has set it
                                // puts it back to green before returning.
                                this.AutomaticUploadColour = StatusColourRed;
                            });
                            // Exceptions from the upload, the verification or the status output
                            // all land in the catch below. That path restores green and returns
                            // ERROR_UNKNOWN without recording the serial, so the device is tried
                            // again on the next scan.
                            try
                            {
                                StatusCommandLine(string.Format(Lang.UPLOADING_ADDRESS_SERIAL, d.shortAddress, serial));

                                // UploadTo addresses the device by the same converted short
                                // address used for the serial read.
                                if (!UploadTo(DaliLibrary.ShortAddressToDeviceAddress(d.shortAddress)))
                                {
                                    Util.Invoke(() =>
                                    {
                                        this.AutomaticUploadColour = StatusColourGreen;
                                    });
                                    return DaliLibrary.ERROR_UNKNOWN;
                                }

                                StatusCommandLine(Lang.VERIFYING);

                                // Upload and verification are separate steps; a device counts as
                                // configured only when both succeed.
                                if (!VerifyConfiguration())
                                {
                                    Util.Invoke(() =>
                                    {
                                        this.AutomaticUploadColour = StatusColourGreen;
                                    });
                                    StatusCommandLine(Lang.VERIFY_FAILED, StatusColourRed);
                                    return DaliLibrary.ERROR_VERIFY_FAILED;
                                }
                                else
                                {
                                    StatusCommandLine(Lang.VERIFY_OK);
                                }
                            }
                            catch (Exception)
                            {
                                Util.Invoke(() =>
                                {
                                    this.AutomaticUploadColour = StatusColourGreen;
                                });
                                // internal error
                                return DaliLibrary.ERROR_UNKNOWN;
                            }
                            Util.Invoke(() =>
                            {
                                this.AutomaticUploadColour = StatusColourGreen;
                            });
                            // The serial is recorded only after verification passed, so failed
                            // devices are never skipped later.
                            _lastSerials.Add(serial);
                            configuredCount++;
                        }
                        else
                        {
                            Status($"Device {d.shortAddress} already configured!", StatusColourWhite);
                        }
                    }
                    else
                    {
                        StatusCommandLine($"Device {d.shortAddress} not compatible!", StatusColourWhite);
                    }
                }
            }
            else
            {
                // No devices available on bus!
                return DaliLibrary.ERROR_DALI_BUS_EMPTY;
            }

            if (configuredCount > 0)
            {
                return DaliLibrary.ERROR_SUCCESS;
            }
            return DaliLibrary.ERROR_DEVICE_NOT_COMPATIBLE; 
        }

        public bool AutomaticMode
        {
            get
            {
                return _automaticMode;
            }

            set
            {
                // The guard matters for the on path: setting true twice would otherwise clear
                // _lastSerials again and start a second timer alongside the first.
                if(_automaticMode == value)
                {
                    return;
                }

                _automaticMode = value;
                OnPropertyChanged("AutomaticMode");

                if (value)
                {
                    StatusBusy();
                    
                    // Set automatic mode on.
                    _lastSerials = new List<long>();
                    Status(Lang.AUTOMATIC_MODE_ON);
                    Status(Lang.WAITING_DEVICES);

                    // With AutoReset off, the timer fires once, one second after Start; any
                    // further polling depends on the callback starting it again.
                    _pollingTimer = new System.Timers.Timer(1000);
                    _pollingTimer.Elapsed += PollingTimerCallback;
                    _pollingTimer.AutoReset = false;

                    _pollingTimer.Start();

                    this.AutomaticUploadColour = StatusColourGreen;
                }
                else
                {
                    // Switching off only raises AutomaticModeShutDown; the timer and _lastSerials
                    // are left as they are here.
                    AutomaticModeShutDown = true;
                }
            }
        }

        public ObservableCollection<ParameterGroupModel> ParametersByGroup
        {
            get
            {
                return _parametersByGroup;
            }
            set
            {
                // object.Equals on these collections compares references. Assigning a new
                // collection raises the change, while adding to or removing from the existing one
                // does not pass through this setter.
                if (object.Equals(_parametersByGroup,value)){
                    return;
                }
                _parametersByGroup = value;
                OnPropertyChanged("ParametersByGroup");
            }
        }

        public ObservableCollection<ParameterInfo> ParameterInfoList
        {
            get
            {
                return _parameterInfoList;
            }
            set
            {
                if(object.Equals(_parameterInfoList,value))
                {
                    return;
                }
                _parameterInfoList = value;
                OnPropertyChanged("ParameterInfoList");
            }
        }

        public ObservableCollection<string> AdapterList
        {
            get
            {
                return _adapterList;
            }
            set
            {
                if (object.Equals(_adapterList, value))
                {
                    return;
                }
                _adapterList = value;
                OnPropertyChanged("AdapterList");
            }
        }

        /// <summary>
        /// Index of the selected port in the list of Dali Usb adapters.
        /// </summary>
        public int AdapterSelectedIndex
        {
            get
            {
                return _adapterSelectedIndex;
            }
            set
            {
                if (_adapterSelectedIndex == value)
                {
                    return;
                }
                _adapterSelectedIndex = value;
                OnPropertyChanged("AdapterSelectedIndex");

                // The index is checked against AdapterList as it is at this moment. An index of
                // -1, as when a selection is cleared, falls to the else branch, empties _port and
                // marks no adapter selected.
                if (_adapterSelectedIndex >= 0 && _adapterSelectedIndex < 
                    this.AdapterList.Count) {
                    _port = AdapterList[_adapterSelectedIndex];

                    this.AdapterSelected = true;

                } else
                {
                    this.AdapterSelected = false;
                    _port = "";
                }
            }
        }

        public ObservableCollection<DaliBusItem> DaliBusItems
        {
            get
            {
                return _daliBusItems;
            }
            set
            {
                if (object.Equals(_daliBusItems, value))
                {
                    return;
                }
                _daliBusItems = value;
                OnPropertyChanged("DaliBusItems");
            }
        }

        public int AddressSelectedIndex
        {
            get
            {
                return _addressSelectedIndex;
            }
            set
            {
                if (_addressSelectedIndex == value)
                {
                    return;
                }
                _addressSelectedIndex = value;
                OnPropertyChanged("AddressSelectedIndex");

                // Unlike the adapter index, an out-of-range value here such as -1 leaves
                // _deviceAddress and NewShortAddress at their previous values and does not call
                // SetDeviceConnected.
                if (_addressSelectedIndex >= 0 && _addressSelectedIndex <
                    this.DaliBusItems.Count) {
                    // The device address sent on the bus is derived from the item's short address.
                    // NewShortAddress is seeded with the current short address so an edit starts
                    // from it.
                    _deviceAddress = DaliLibrary.ShortAddressToDeviceAddress(this.DaliBusItems[_addressSelectedIndex].shortAddress);
                    this.NewShortAddress = this.DaliBusItems[_addressSelectedIndex].shortAddress;

                    SetDeviceConnected();
                }
            }
        }

        public byte LightLevel
        {
            get
            {
                DEBUG($"lightlevel get {_lightLevel}");
                return _lightLevel;
            }
            set
            {
                if (_lightLevel == value)
                {
                    return;
                }
                _lightLevel = value;
                // The percentage text is notified too, since it is computed from _lightLevel and
                // has no field of its own.
                OnPropertyChanged("LightLevelPercentageString");
                OnPropertyChanged("LightLevel");

                // Sending needs a loaded configuration and no active drag, and happens only while
                // Connected is false. During a drag, LightLevelDragCompleted sends the final value
                // once instead.
                if(this.HasConfiguration && !_lightLevelDragging &&
                    !this.Connected)
                {
                    TransferLightLevel();
                }
            }
        }

        public string LightLevelPercentageString
        {
            get
            {
                double d = 0;
                LightLevelToPercentage converter = new LightLevelToPercentage();

                // Level 255 is shown as a lamp failure text rather than converted to a percentage.
                if(_lightLevel == 255)
                {
                    return Lang.LAMP_FAILURE;
                }

                try
                {
                    // Any converter exception is swallowed and leaves d at 0, so the text reads
                    // "0.0 %".
                    d = converter.ModelToVM(_lightLevel);
                } catch { }
                // en-US formatting fixes the decimal point as a dot with one decimal place, giving
                // text such as "50.0 %" whatever the user's culture.
                return string.Format(CultureInfo.GetCultureInfo("en-US"), "{0:0.0} %", d);
            }
            set
            {
                // The setter stores nothing; it only raises a change when the incoming text
                // differs from the computed one.
                if (string.Equals(LightLevelPercentageString, value))
                {
                    return;
                }
                OnPropertyChanged("LightLevelPercentageString");
            }

        }

        public void LightLevelToPOL()
        {
            // The current LightLevel is written into the powerOnLevel parameter. UpdateControls
            // then refreshes the group controls and the parameter list so the new value shows.
            SetValue("powerOnLevel", LightLevel, false);
            Status("Power on level set", StatusColourWhite);
            StatusReady();
            UpdateControls();
        }

        public void LightLevelToSFL()
        {
            SetValue("systemFailureLevel", LightLevel, false);
            Status("System failure level set", StatusColourWhite);
            StatusReady();
            UpdateControls();
        }

        public void CurrentColourToPOC()
        {
            // _currentColour holds the raw stored colour value, the same number that
            // CurrentColourKelvins converts with MiredToKelvin.
            SetValue("powerOnColourTc", _currentColour, false);
            Status("Power on colour set", StatusColourWhite);
            StatusReady();
            UpdateControls();
        }

        public void CurrentColourToSFC()
        {
            SetValue("systemFailureColourTc", _currentColour, false);
            Status("System failure colour set", StatusColourWhite);
            StatusReady();
            UpdateControls();
        }

        public void UpdateControls()
        {
            // Each group refreshes its own controls before the flat parameter list is refreshed.
            foreach(ParameterGroupModel pgm in this.ParametersByGroup)
            {
                pgm.UpdateControls();
            }
            UpdateParameterList();
        }

        public void UpdateParameterList()
        {
            foreach(ParameterInfo pi in this.ParameterInfoList)
            {
                pi.Update();
            }
        }

        public double CurrentColourSlider
        {
            get
            {
                // The slider position is the current colour temperature placed linearly between
                // the ch2Tc limit (0) and the ch1Tc limit (1), both converted to kelvins. For
                // example, with limits of 2700 K and 6500 K, 4600 K gives (4600 - 2700) / (6500 -
                // 2700) = 0.5.
                if (this.HasConfiguration && this.TunableWhite)
                {
                    MiredToKelvin mtk = new MiredToKelvin();
                    double max = mtk.ModelToVM(GetUInt16Value("ch1Tc", true));
                    double min = mtk.ModelToVM(GetUInt16Value("ch2Tc", true));

                    return (this.CurrentColourKelvins - min) / (max - min);
                }
                else
                {
                    return 0;
                }
                
            }
            set
            {
                // The comparison is against the computed getter value, because the slider has no
                // backing field.
                if(this.CurrentColourSlider == value)
                {
                    return;
                }
                
                if (this.HasConfiguration && this.TunableWhite)
                {
                    MiredToKelvin mtk = new MiredToKelvin();
                    double max = mtk.ModelToVM(GetUInt16Value("ch1Tc", true));
                    double min = mtk.ModelToVM(GetUInt16Value("ch2Tc", true));

                    // This inverts the getter: with the same limits, 0.5 gives 3800 * 0.5 + 2700 =
                    // 4600 K. Assigning CurrentColourKelvins may in turn send the colour to the
                    // device.
                    this.CurrentColourKelvins = (max - min) * value + min;
                }
                // Without a configuration or tunable white, only the notification is raised and
                // the colour is unchanged.
                OnPropertyChanged("CurrentColourSlider");
            }
        }

        // Do not transfer while dragging slider
        public void LightLevelDragStarted(object sender, RoutedEventArgs e)
        {
            _lightLevelDragging = true;
            DEBUG($"lldrag: {_lightLevelDragging} - ccdrag: {_currentColourDragging}");
        }

        public void LightLevelDragCompleted(object sender, RoutedEventArgs e)
        {
            _lightLevelDragging = false;

            if (!this.Connected)
            {
                // The level held back during the drag is sent once here, under the same Connected
                // rule as the LightLevel setter.
                TransferLightLevel();
            }
            DEBUG($"lldrag: {_lightLevelDragging} - ccdrag: {_currentColourDragging}");
        }

        // Do not transfer while dragging slider
        public void CurrentColourDragStarted(object sender, RoutedEventArgs e)
        {
            _currentColourDragging = true;
            DEBUG($"lldrag: {_lightLevelDragging} - ccdrag: {_currentColourDragging}");
        }

        public void CurrentColourDragCompleted(object sender, RoutedEventArgs e)
        {
            _currentColourDragging = false;

            if (!this.Connected)
            {
                // The colour is sent on drag completion without checking HasConfiguration or
                // TunableWhite, unlike the CurrentColourKelvins setter.
                TransferCurrentColour();
            }
            DEBUG($"lldrag: {_lightLevelDragging} - ccdrag: {_currentColourDragging}");
        }

        public double CurrentColourKelvins
        {
            get
            {
                if (this.HasConfiguration && this.TunableWhite)
                {
                    MiredToKelvin mtk = new MiredToKelvin();
                    DEBUG($"CurrentColoruKelvins get {_currentColour}");
                    // _currentColour is kept in the device's stored form and converted to kelvins
                    // on each read.
                    return mtk.ModelToVM(_currentColour);
                }
                else
                {
                    return 0;
                }
            }

            set
            {
                if(this.CurrentColourKelvins == value)
                {
                    return;
                }
                if (this.HasConfiguration && this.TunableWhite)
                {
                    MiredToKelvin mtk = new MiredToKelvin();
                    // The kelvin value is converted back to the stored form before it is kept.
                    // Reading CurrentColourKelvins afterwards returns the value converted from
                    // that stored number, which can differ from what was assigned.
                    _currentColour = (ushort)mtk.VMToModel(value);

                    if (!_currentColourDragging && !this.Connected)
                    {
                        TransferCurrentColour();
                    }
                }
                // Both properties are notified because the slider position is derived from the
                // kelvin value.
                OnPropertyChanged("CurrentColourSlider");
                OnPropertyChanged("CurrentColourKelvins");
            }
        }

        public void TransferCurrentColour() {
            // Connect(null) opens the port for this one transfer, and Close releases it at the
            // end. If the connection fails, nothing is sent and only a status message appears.
            if (Connect(null))
            {
                DEBUG($"CurrentColoruKelvins set {_currentColour}");
                // The order matters. DTR16 must hold the colour value before
                // SET_TEMPORARY_COLOUR_TEMPERATURE is sent as a device type 8 extended command.
                // The level sent afterwards is the arc power command that makes the gear apply the
                // temporary colour.
                _dali.SetDTR16(_currentColour);
                _dali.SendExtendedCommand(_deviceAddress, 8, DaliLibrary.Constants.SET_TEMPORARY_COLOUR_TEMPERATURE, true);
                _dali.DirectControl(_deviceAddress, _lightLevel);
                Close();
            }
            else
            {
                Status("Port not available!", StatusColourWhite);
            }
        }

        public void TransferLightLevel() {
            if (Connect(null))
            {
                // The current _lightLevel is sent to the selected device address with a direct
                // level command.
                _dali.DirectControl(_deviceAddress, _lightLevel);
                DEBUG($"lightlevel set {_lightLevel}");
                Close();
            }
            else
            {
                Status("Port not available!", StatusColourWhite);
                
            }
        }
    }
}
