/*
 * Holds the application model's bindable state and the handlers for the short-address buttons and
 * the automatic-mode polling timer. Each settable property ignores a value equal to the current
 * one. Otherwise it raises PropertyChanged for itself and for any computed property that reads it,
 * so bindings to MainWindowTitle or AutomaticModeAvailable refresh along with their sources. The
 * two address handlers follow one sequence: refuse while busy, connect, load DTR0, send
 * SET_SHORT_ADDRESS, log failures, close, mark ready and rescan. The polling callback uploads
 * while automatic mode is on, then either rearms its timer or completes a pending shutdown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Timers;
using System.Windows;

namespace SolnoTia
{
    public partial class AppModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Changing the version also raises MainWindowTitle, because that property has no setter
        /// and builds its text from Version.
        /// </summary>
        public string Version
        {
            get { return _version; }
            set
            {
                // The comparison is ordinal, so only an exact character match counts as unchanged;
                // a value that differs only in case still raises change events.
                if (string.Equals(_version, value, StringComparison.Ordinal))
                    return;
                _version = value;
                OnPropertyChanged("MainWindowTitle");
                OnPropertyChanged("Version");
            }
        }

        public string MainWindowTitle
        {
            // Recomputed on every read; its only change notification comes from the Version
            // setter.
            get { return "EVDARIA TW PROGRAMMING TOOL " + Version; }
        }

        public bool AssignShortAddressesInScan
        {
            get { return _assignShortAddressesInScan; }
            set
            {
                if (_assignShortAddressesInScan == value)
                    return;
                _assignShortAddressesInScan = value;
                OnPropertyChanged("AssignShortAddressesInScan");
            }
        }

        /// <summary>
        /// Holds the active language table, read through dynamic member access such as
        /// Lang.SETTING_SHORT_ADDRESS, so a missing entry fails only at run time. Swapping it also
        /// raises LightLevelPercentageString so that text is read again with the new table.
        /// </summary>
        public dynamic Lang
        {
            get { return _lang; }
            set
            {
                if (Equals(_lang, value))
                    return;
                _lang = value;
                OnPropertyChanged("LightLevelPercentageString");
                OnPropertyChanged("Lang");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (string.Equals(_name, value, StringComparison.Ordinal))
                    return;
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string ProductCode
        {
            get { return _productCode; }
            set
            {
                if (string.Equals(_productCode, value, StringComparison.Ordinal))
                    return;
                _productCode = value;
                OnPropertyChanged("ProductCode");
            }
        }

        public string Serial
        {
            get { return _serial; }
            set
            {
                if (string.Equals(_serial, value, StringComparison.Ordinal))
                    return;
                _serial = value;
                OnPropertyChanged("Serial");
            }
        }

        public string CopyShortAddressText
        {
            get { return _copyShortAddressText; }
            set
            {
                if (string.Equals(_copyShortAddressText, value, StringComparison.Ordinal))
                    return;
                _copyShortAddressText = value;
                OnPropertyChanged("CopyShortAddressText");
            }
        }

        public string SwVersion
        {
            get { return _swVersion; }
            set
            {
                if (string.Equals(_swVersion, value, StringComparison.Ordinal))
                    return;
                _swVersion = value;
                OnPropertyChanged("SwVersion");
            }
        }

        /// <summary>
        /// Replacing the whole collection raises StatusLog here; items added to the existing
        /// collection are reported through the collection's own change events instead.
        /// </summary>
        public ObservableCollection<StatusInfo> StatusLog
        {
            get { return _statusLog; }
            set
            {
                if (Equals(_statusLog, value))
                    return;
                _statusLog = value;
                OnPropertyChanged("StatusLog");
            }
        }

        public bool Ready
        {
            get { return _ready; }
            set
            {
                if (_ready == value)
                    return;
                _ready = value;
                OnPropertyChanged("Ready");
            }
        }

        /// <summary>
        /// Besides itself, this raises AutomaticModeAvailable, which reads this flag, and the two
        /// colour properties, so all of them are re-read whenever a configuration is gained or
        /// lost.
        /// </summary>
        public bool HasConfiguration
        {
            get { return _hasConfiguration; }
            set
            {
                if (_hasConfiguration == value)
                    return;
                _hasConfiguration = value;
                OnPropertyChanged("AutomaticModeAvailable");
                OnPropertyChanged("CurrentColourSlider");
                OnPropertyChanged("CurrentColourKelvins");
                OnPropertyChanged("HasConfiguration");
            }
        }

        /// <summary>
        /// True only when a configuration is loaded and no shutdown is pending; for example,
        /// HasConfiguration true with AutomaticModeShutDown true gives false. Both source setters
        /// raise this name.
        /// </summary>
        public bool AutomaticModeAvailable
        {
            get { return HasConfiguration && !AutomaticModeShutDown;}
        }

        /// <summary>
        /// Requests that automatic mode end. The polling callback reads it after each upload, and
        /// when it is true the callback skips rearming the timer and clears the flag.
        /// </summary>
        public bool AutomaticModeShutDown
        {
            get { return _automaticModeShutDown; }
            set
            {
                if (_automaticModeShutDown == value)
                    return;
                _automaticModeShutDown = value;
                OnPropertyChanged("AutomaticModeAvailable");
                OnPropertyChanged("AutomaticModeShutDown");
            }
        }

        public bool DeviceConnected
        {
            get { return _deviceConnected; }
            set
            {
                if (_deviceConnected == value)
                    return;
                _deviceConnected = value;
                OnPropertyChanged("DeviceConnected");
            }
        }

        public bool CompatibleDeviceConnected
        {
            get { return _compatibleDeviceConnected; }
            set
            {
                if (_compatibleDeviceConnected == value)
                    return;
                _compatibleDeviceConnected = value;
                OnPropertyChanged("CompatibleDeviceConnected");
            }
        }

        public bool AdapterSelected
        {
            get { return _adapterSelected; }
            set
            {
                if (_adapterSelected == value)
                    return;
                _adapterSelected = value;
                OnPropertyChanged("AdapterSelected");
            }
        }

        public bool EnableCopyShortAddress
        {
            get { return _enableCopyShortAddress; }
            set
            {
                if (_enableCopyShortAddress == value)
                    return;
                _enableCopyShortAddress = value;
                OnPropertyChanged("EnableCopyShortAddress");
            }
        }

        /// <summary>
        /// As a byte this can hold 0 and 65–255, which SetShortAddressButtonPressed rejects before
        /// sending anything.
        /// </summary>
        public byte NewShortAddress
        {
            get { return _newShortAddress; }
            set
            {
                if (_newShortAddress == value)
                    return;
                _newShortAddress = value;
                OnPropertyChanged("NewShortAddress");
            }
        }

        public bool Connected
        {
            get { return _connected; }
            set
            {
                if (_connected == value)
                    return;
                _connected = value;
                OnPropertyChanged("Connected");
            }
        }

        public bool CopyShortAddress
        {
            get { return _copyShortAddress; }
            set
            {
                if (_copyShortAddress == value)
                    return;
                _copyShortAddress = value;
                OnPropertyChanged("CopyShortAddress");
            }
        }

        public bool CommandLineMode
        {
            get { return _commandLineMode; }
            set
            {
                if (_commandLineMode == value)
                    return;
                _commandLineMode = value;
                OnPropertyChanged("CommandLineMode");
            }
        }

        private static bool DebugEnabled { get; set; }

        public void SetShortAddressButtonPressed()
        {
            // While StatusBusy reports true the press is ignored entirely, with no status message
            // and no rescan.
            if (StatusBusy())
                return;

            // The range check is inclusive: 1 and 64 pass, while 0 or 65 produce the out-of-range
            // message and no command is sent.
            if (NewShortAddress >= 1 && NewShortAddress <= 64)
            {
                Status(Lang.SETTING_SHORT_ADDRESS);

                // The entered number is converted first, so DTR0 receives the value returned by
                // ShortAddressToDeviceAddress rather than NewShortAddress itself.
                byte newDeviceAddress = DaliLibrary.ShortAddressToDeviceAddress(NewShortAddress);

                try
                {
                    // Connect must come before the DTR0 write and the command; the finally block
                    // closes the connection whether or not either of them throws.
                    Connect(null);

                    // DTR0 is loaded first because SET_SHORT_ADDRESS takes the new address from
                    // DTR0; the command goes to the currently selected _deviceAddress.
                    _dali.SetDTR0(newDeviceAddress);
                    _dali.SendCommand(_deviceAddress, DaliLibrary.Constants.SET_SHORT_ADDRESS, true, 16);

                }
                catch (DaliLibrary.MultipleResponseException)
                {
                    // Known failures get language-table messages, and any other exception writes
                    // its full text to the status log in red, so no exception leaves the handler.
                    Status(Lang.ERROR_MULTIPLE_RESPONSE, StatusColourRed);
                }
                catch (DaliLibrary.NoResponseException)
                {
                    Status(Lang.ERROR_NO_RESPONSE, StatusColourRed);
                }
                catch (Exception ex)
                {
                    Status(ex.ToString(), StatusColourRed);
                }
                finally
                {
                    Close();
                }
            }
            else
            {
                Status(Lang.SHORT_ADDRESS_OUT_OF_RANGE, StatusColourRed);
            }

            // This runs after success, failure and out-of-range input alike, and the rescan that
            // follows shows each address as it now stands.
            StatusReady();

            ScanDevicesButtonPressed();
        }

        public void RemoveShortAddressButtonPressed()
        {
            if (StatusBusy())
                return;

            Status(Lang.REMOVING_SHORT_ADDRESS);

            // In DALI, 255 in DTR0 makes SET_SHORT_ADDRESS delete the short address, leaving the
            // device without one.
            byte newDeviceAddress = 255;

            try
            {
                Connect(null);

                _dali.SetDTR0(newDeviceAddress);
                _dali.SendCommand(_deviceAddress, DaliLibrary.Constants.SET_SHORT_ADDRESS, true, 16);
            }
            catch (DaliLibrary.MultipleResponseException)
            {
                Status(Lang.ERROR_MULTIPLE_RESPONSE, StatusColourRed);
            }
            catch (DaliLibrary.NoResponseException)
            {
                Status(Lang.ERROR_NO_RESPONSE, StatusColourRed);
            }
            catch (Exception ex)
            {
                Status(ex.ToString(), StatusColourRed);
            }
            finally
            {
                Close();
            }

            // There is no range check here, so every press not blocked by StatusBusy sends the
            // command, then marks ready and rescans.
            StatusReady();

            ScanDevicesButtonPressed();
        }

        /// <summary>
        /// Also raises the two colour properties, so bindings re-read them whenever this flag
        /// flips.
        /// </summary>
        public bool TunableWhite
        {
            get { return _tunableWhite; }
            set
            {
                if (_tunableWhite == value)
                    return;
                _tunableWhite = value;
                OnPropertyChanged("CurrentColourSlider");
                OnPropertyChanged("CurrentColourKelvins");
                OnPropertyChanged("TunableWhite");
            }
        }

        public void PollingTimerCallback(Object source, ElapsedEventArgs e)
        {
            // When AutomaticMode is off the callback does nothing, not even rearm the timer, so
            // polling stays stopped until something else starts it.
            if (AutomaticMode)
            {
                DEBUG("polling timer fired!");

                try
                {
                    // The upload runs only when Connect returns true; the finally block closes the
                    // connection either way.
                    if (Connect(null))
                    {
                        AutomaticUpload();
                    }
                }
                catch (TimeoutException)
                {
                    // Timeouts and all other exceptions go only to the debug output, leaving the
                    // status log untouched and letting the polling loop continue.
                    DEBUG("PollingTimerCallback timeout!");
                }
                catch (Exception)
                {
                    DEBUG("PollingTimerCallback exception! ");
                }
                finally
                {
                    Close();
                }

                // dont restart polling timer if we have shut down automatic mode
                if (!AutomaticModeShutDown)
                {
                    // The timer is rearmed after Close, so the next interval is counted from the
                    // end of this upload.
                    _pollingTimer.Start();
                }
                else
                {
                    // Clearing the flag completes the shutdown and, through its setter, raises
                    // AutomaticModeAvailable again. The status then reports automatic mode off and
                    // the upload colour is reset to white.
                    AutomaticModeShutDown = false;
                    Status(Lang.AUTOMATIC_MODE_OFF);
                    StatusReady();
                    AutomaticUploadColour = StatusColourWhite;
                }
            }
        }
    }
}
