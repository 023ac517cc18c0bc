/*
 * Reads identity, level, colour and parameters from a DALI device and resets the shown state
 * between reads. ResetUI clears the displayed fields and drops the current device.
 * ReadDeviceDataButtonPressed connects and looks up a device description from the GTIN it reads.
 * Only when that succeeds does it read serial, software version, level and parameters and build
 * the parameter groups. InitDynamicVariables seeds the variable store from the current device's
 * constants, and CreateParameterList and FindGroupForId work on that store and on the built
 * groups.
 */
using System;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace SolnoTia {
    public partial class AppModel
    {

        #region method

        /// <summary>
        /// Empties the variable store and refills it with every constant of _currentDevice, so
        /// _currentDevice must be set before this runs.
        /// </summary>
        private void InitDynamicVariables()
        {
            _dynamicVariables.Clear();
            foreach (var c in _currentDevice.constants)
            {
                SetValue(c.Name, c.Value.Value);
            }
        }


        private void ResetUI()
        {
            // The collections are created on first use so that the Clear calls below have
            // something to clear.
            if (null == _dynamicVariables) _dynamicVariables = new Dictionary<string, Object>();
            if (null == ParameterInfoList) ParameterInfoList = new ObservableCollection<ParameterInfo>();
            if (null == ParametersByGroup) ParametersByGroup = new ObservableCollection<ParameterGroupModel>();

            Util.Invoke(() =>
            {
                Name = "---";
                ProductCode = "---";
                Serial = "---";
                SwVersion = "---";
                HasConfiguration = false;
                TunableWhite = false;
                ParameterInfoList.Clear();
                ParametersByGroup.Clear();
                _dynamicVariables.Clear();
                _currentDevice = null;

                CopyShortAddressText = "Write short address";
                CopyShortAddress = false;
                EnableCopyShortAddress = false;
            });

        }


        public void ReadDeviceDataButtonPressed()
        {
            // A press while another operation is busy is ignored, before the try block, so the
            // finally cleanup below does not run for it.
            if (StatusBusy())
            {
                return;
            }

            // HasConfiguration becomes true only after parameters and groups are built, so any
            // exception during the read leaves it false.
            HasConfiguration = false;

            try
            {
                HasConfiguration = false;
                TunableWhite = false;
                Status(Lang.READING_DEVICE_INFO);

                if (Connect(null))
                {

                    // If no description matches the GTIN, nothing further is read and a red status
                    // is shown instead.
                    if (ReadDeviceDescriptionByGTIN("" + _dali.ReadGTIN(_deviceAddress), null))
                    {
                        SwVersion = _dali.ReadSwVersion(_deviceAddress);
                        Serial = "" + _dali.ReadSerial(_deviceAddress);
                        LightLevel = _dali.QueryActualLevel(_deviceAddress);

                        Status(Lang.READING_DEVICE_CONFIGURATION);
                        ReadParameters();
                        CreateParameterGroups();
                        HasConfiguration = true;

                        // Copy short address
                        if (!_deviceAddress.Equals(0xFF))
                        {
                            // The address is stored under a name starting with an underscore,
                            // which CreateParameterList leaves out of the parameter list.
                            SetValue("_deviceAddress", _deviceAddress, false);
                            CopyShortAddressText = String.Format("Write short address {0}", DaliLibrary.DeviceAddressToShortAddress(_deviceAddress));
                            EnableCopyShortAddress = true;
                        }

                        // Only devices whose groups include TunableWhite get a colour query, and
                        // the returned mired value is converted to kelvin for display.
                        if (Util.HasArrayString(_currentDevice.groups, "TunableWhite"))
                        {
                            TunableWhite = true;
                            MiredToKelvin converter = new MiredToKelvin();
                            CurrentColourKelvins = converter.ModelToVM(_dali.QueryColourValue(_deviceAddress, 2));
                        }
                    }
                    else
                    {
                        Status("Can't read from unknown device!", StatusColourRed);
                    }
                }
            }

            catch (DaliLibrary.MultipleResponseException)
            {
                // Multiple and missing responses set a status without the red colour used for
                // timeouts and other failures.
                Status(Lang.ERROR_MULTIPLE_RESPONSE);
            }

            catch (DaliLibrary.NoResponseException)
            {
                Status(Lang.ERROR_NO_RESPONSE);
            }

            catch (TimeoutException)
            {
                Status(Lang.ERROR_TIMEOUT, StatusColourRed);
            }

            catch (Exception)
            {
                Status("Reading the device failed!", StatusColourRed);
            }

            finally
            {
                // Runs after success and after every caught error, so the connection is closed and
                // the status returns to ready.
                Close();
                SetDeviceConnected();
                StatusReady();
            }
        }


        public void CreateParameterList()
        {
            foreach (var item in _dynamicVariables)
            {
                // Keys beginning with an underscore are internal values and are only logged, not
                // listed.
                if (!item.Key.Substring(0, 1).Equals("_"))
                {
                    ParameterInfoList.Add(new ParameterInfo(item.Key));
                    DEBUG("parameterlist: " + item.Key);
                }
                else
                {
                    DEBUG("not included: " + item.Key);
                }
            }
        }


        /// <summary>
        /// Returns the first group holding a control with this id, or null when no group does.
        /// </summary>
        public ParameterGroupModel FindGroupForId(string id)
        {
            foreach (var g in ParametersByGroup)
            {
                foreach (var c in g.Controls)
                {
                    if (c.Id.Equals(id)) return g;
                }
            }
            return null;
        }


        #endregion
    }
}
