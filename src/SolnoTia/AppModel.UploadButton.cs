/*
 * Uploads the edited configuration to the device at the current address, verifies it and, if
 * requested, assigns the new short address, reporting each stage on the status line. The
 * connection is closed and the ready status restored in every outcome before a follow-up device
 * scan starts. A helper loads a device description by GTIN into the model.
 */
using System.ComponentModel;
using static System.Text.Encoding;
using System.Windows;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace SolnoTia
{
    public partial class AppModel : INotifyPropertyChanged
    {
        public void UploadButtonPressed()
        {
            // Returns at once while another operation holds the status, so a press during it does
            // nothing.
            if (StatusBusy()) { return; }

            // Set only after the short address command was sent, so the device list is rescanned
            // only then.
            bool endScanAfter = false;

            try
            {
                Status(Lang.UPLOADING_CONFIGURATION);

                Connect(null);
                if (UploadTo(_deviceAddress))
                {
                    Status(Lang.VERIFYING);
                    if (VerifyConfiguration())
                    {
                        Status(Lang.VERIFY_OK);

                        if (CopyShortAddress)
                        {
                            try
                            {
                                // The new address is read from the configuration values, while the
                                // command below still targets the device at its current
                                // _deviceAddress.
                                byte newAddress = GetByteValue("_deviceAddress", false);
                                Status(Lang.SETTING_SHORT_ADDRESS);
                                _dali.SetDTR0(newAddress);
                                _dali.SendCommand(_deviceAddress, DaliLibrary.Constants.SET_SHORT_ADDRESS, true, 16);
                                endScanAfter = true;
                            }
                            catch
                            {
                                Status("Writing the short address failed!", StatusColourRed);
                            }
                        }
                    }
                    else
                    {
                        Status(Lang.VERIFY_FAILED, StatusColourRed);
                    }
                }
                else
                {
                    Status(Lang.UPLOAD_FAILED, StatusColourRed);
                }
            }
            catch
            {
                Status(Lang.UPLOAD_FAILED, StatusColourRed);
            }
            finally
            {
                // Runs on success and on failure, so the connection is always released and the
                // status unblocked.
                Close();
                StatusReady();
            }

            // Kept outside the try so the scan starts only after Close and StatusReady have run.
            if (endScanAfter) { ScanDevicesButtonPressed(); }
        }

        private bool ReadDeviceDescriptionByGTIN(string gtin, string swVersion = null)
        {
            dynamic deviceDescription = _deviceDescriptionFile.devices[gtin];

            if (deviceDescription != null)
            {
                // An entry without groups counts as unusable and leaves the current device
                // unchanged.
                if (deviceDescription.groups == null)
                {
                    return false;
                }

                _currentDevice = deviceDescription;
                ProductCode = gtin;
                Name = _currentDevice.name.Value;

                InitDynamicVariables();

                return true;
            }

            return false;
        }
    }
}
