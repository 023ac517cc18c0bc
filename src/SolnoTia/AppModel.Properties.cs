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
        public string Version
        {
            get { return bj; }
            set
            {
                if (string.Equals(bj, value, StringComparison.Ordinal))
                    return;
                bj = value;
                // The title is built from Version, so its binding is refreshed here as well.
                OnPropertyChanged("MainWindowTitle");
                OnPropertyChanged("Version");
            }
        }

        public string MainWindowTitle
        {
            get { return "EVDARIA TW PROGRAMMING TOOL " + Version; }
        }

        public bool AssignShortAddressesInScan
        {
            get { return bk; }
            set
            {
                if (bk == value)
                    return;
                bk = value;
                OnPropertyChanged("AssignShortAddressesInScan");
            }
        }

        public dynamic Lang
        {
            get { return bl; }
            set
            {
                if (Equals(bl, value))
                    return;
                bl = value;
                // The light-level text is built using the language object, so it must be redrawn
                // when the language changes.
                OnPropertyChanged("LightLevelPercentageString");
                OnPropertyChanged("Lang");
            }
        }

        public string Name
        {
            get { return bm; }
            set
            {
                if (string.Equals(bm, value, StringComparison.Ordinal))
                    return;
                bm = value;
                OnPropertyChanged("Name");
            }
        }

        public string ProductCode
        {
            get { return bn; }
            set
            {
                if (string.Equals(bn, value, StringComparison.Ordinal))
                    return;
                bn = value;
                OnPropertyChanged("ProductCode");
            }
        }

        public string Serial
        {
            get { return bo; }
            set
            {
                if (string.Equals(bo, value, StringComparison.Ordinal))
                    return;
                bo = value;
                OnPropertyChanged("Serial");
            }
        }

        public string CopyShortAddressText
        {
            get { return bp; }
            set
            {
                if (string.Equals(bp, value, StringComparison.Ordinal))
                    return;
                bp = value;
                OnPropertyChanged("CopyShortAddressText");
            }
        }

        public string SwVersion
        {
            get { return bq; }
            set
            {
                if (string.Equals(bq, value, StringComparison.Ordinal))
                    return;
                bq = value;
                OnPropertyChanged("SwVersion");
            }
        }

        public ObservableCollection<StatusInfo> StatusLog
        {
            get { return br; }
            set
            {
                if (Equals(br, value))
                    return;
                br = value;
                OnPropertyChanged("StatusLog");
            }
        }

        public bool Ready
        {
            get { return bs; }
            set
            {
                if (bs == value)
                    return;
                bs = value;
                OnPropertyChanged("Ready");
            }
        }

        public bool HasConfiguration
        {
            get { return bt; }
            set
            {
                if (bt == value)
                    return;
                bt = value;
                // AutomaticModeAvailable and the colour values are computed from this flag, so
                // their bindings have to be refreshed whenever it changes.
                OnPropertyChanged("AutomaticModeAvailable");
                OnPropertyChanged("CurrentColourSlider");
                OnPropertyChanged("CurrentColourKelvins");
                OnPropertyChanged("HasConfiguration");
            }
        }

        public bool AutomaticModeAvailable
        {
            // Automatic mode is offered only when a configuration is loaded and no shutdown
            // request is pending.
            get { return HasConfiguration && !AutomaticModeShutDown;}
        }

        public bool AutomaticModeShutDown
        {
            get { return ca; }
            set
            {
                if (ca == value)
                    return;
                ca = value;
                // AutomaticModeAvailable reads this flag, so its binding must be notified too.
                OnPropertyChanged("AutomaticModeAvailable");
                OnPropertyChanged("AutomaticModeShutDown");
            }
        }

        public bool DeviceConnected
        {
            get { return bu; }
            set
            {
                if (bu == value)
                    return;
                bu = value;
                OnPropertyChanged("DeviceConnected");
            }
        }

        public bool CompatibleDeviceConnected
        {
            get { return bv; }
            set
            {
                if (bv == value)
                    return;
                bv = value;
                OnPropertyChanged("CompatibleDeviceConnected");
            }
        }

        public bool AdapterSelected
        {
            get { return cb; }
            set
            {
                if (cb == value)
                    return;
                cb = value;
                OnPropertyChanged("AdapterSelected");
            }
        }

        public bool EnableCopyShortAddress
        {
            get { return cc; }
            set
            {
                if (cc == value)
                    return;
                cc = value;
                OnPropertyChanged("EnableCopyShortAddress");
            }
        }

        public byte NewShortAddress
        {
            get { return cd; }
            set
            {
                if (cd == value)
                    return;
                cd = value;
                OnPropertyChanged("NewShortAddress");
            }
        }

        public bool Connected
        {
            get { return bw; }
            set
            {
                if (bw == value)
                    return;
                bw = value;
                OnPropertyChanged("Connected");
            }
        }

        public bool CopyShortAddress
        {
            get { return ce; }
            set
            {
                if (ce == value)
                    return;
                ce = value;
                OnPropertyChanged("CopyShortAddress");
            }
        }

        public bool CommandLineMode
        {
            get { return bx; }
            set
            {
                if (bx == value)
                    return;
                bx = value;
                OnPropertyChanged("CommandLineMode");
            }
        }

        private static bool DebugEnabled { get; set; }

        public void SetShortAddressButtonPressed()
        {
            // Returns while another operation holds the status line, so button presses cannot
            // overlap bus traffic.
            if (StatusBusy())
                return;

            // Only 1..64 is accepted here; 0 or anything above 64 goes to the out-of-range message
            // and nothing is sent on the bus.
            if (NewShortAddress >= 1 && NewShortAddress <= 64)
            {
                Status(Lang.SETTING_SHORT_ADDRESS);

                // Converts the 1..64 short address into the byte form stored on the device, so
                // DTR0 gets the converted value and not the raw slider number.
                byte newDeviceAddress = DaliLibrary.ShortAddressToDeviceAddress(NewShortAddress);

                try
                {
                    Connect(null);

                    // DTR0 has to be loaded before the command on the next line, because that
                    // command takes its new value from DTR0; swapping the two calls stores
                    // whatever DTR0 held before.
                    _dali.SetDTR0(newDeviceAddress);
                    // Sends command 128 to the currently selected device; the true flag and the
                    // trailing 16 are passed as given to DaliLibrary.
                    _dali.SendCommand(_deviceAddress, 128, true, 16);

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
                    // Close runs even when Connect or a send throws, so the adapter is never left
                    // open before the rescan below reopens it.
                    Close();
                }
            }
            else
            {
                Status(Lang.SHORT_ADDRESS_OUT_OF_RANGE, StatusColourRed);
            }

            StatusReady();

            // Rescans after success and after failure alike, so the device list shows what the bus
            // actually holds now.
            ScanDevicesButtonPressed();
        }

        public void RemoveShortAddressButtonPressed()
        {
            if (StatusBusy())
                return;

            Status(Lang.REMOVING_SHORT_ADDRESS);

            // 255 in DTR0 makes the same store command clear the device's short address instead of
            // setting one.
            byte newDeviceAddress = 255;

            try
            {
                Connect(null);

                // Same order as when setting an address: DTR0 first, then the store command that
                // reads it.
                _dali.SetDTR0(newDeviceAddress);
                _dali.SendCommand(_deviceAddress, 128, true, 16);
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

            StatusReady();

            ScanDevicesButtonPressed();
        }

        public bool TunableWhite
        {
            get { return bz; }
            set
            {
                if (bz == value)
                    return;
                bz = value;
                // Colour values depend on the tunable-white flag, so their bindings are notified
                // along with it.
                OnPropertyChanged("CurrentColourSlider");
                OnPropertyChanged("CurrentColourKelvins");
                OnPropertyChanged("TunableWhite");
            }
        }

        /// <summary>
        /// Runs on the timer's thread and does nothing unless automatic mode is on; a tick arriving
        /// while the mode is off leaves the timer stopped.
        /// </summary>
        public void PollingTimerCallback(Object source, ElapsedEventArgs e)
        {
            if (AutomaticMode)
            {
                DEBUG("polling timer fired!");

                try
                {
                    // Uploads only when Connect reports success; a failed connect just waits for
                    // the next tick.
                    if (Connect(null))
                    {
                        AutomaticUpload();
                    }
                }
                catch (TimeoutException)
                {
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
                    _pollingTimer.Start();
                }
                else
                {
                    // Clears the shutdown request once it has been handled, so automatic mode can
                    // be turned on again later.
                    AutomaticModeShutDown = false;
                    Status(Lang.AUTOMATIC_MODE_OFF);
                    StatusReady();
                    AutomaticUploadColour = StatusColourWhite;
                }
            }
        }
    }
}
