/*
 * Saves and loads a device configuration as JSON. Saving writes the product code, configurator and
 * software versions, and every dynamic variable whose key does not start with an underscore.
 * Loading reads and parses the file, checks that it has a product code and parameters, selects the
 * device description for that code, writes each parameter back through SetValue and then rebuilds
 * the parameter groups. Both button handlers do nothing while the status is busy.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Windows;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolnoTia
{
    public partial class AppModel : System.ComponentModel.INotifyPropertyChanged
    {
        public void SaveButtonPressed()
        {
            if (StatusBusy()) return;

            // Let us display a filebrowser
            var fileDialog = new Microsoft.Win32.SaveFileDialog();
            // Only .json files are offered in the dialog.
            fileDialog.Filter = "json files | *.json";

            if (fileDialog.ShowDialog() == true)
            {
                Status(Lang.SAVING_CONFIGURATION);

                // Prepare the parameters  
                dynamic p = new ExpandoObject();
                p.gtin = ProductCode;
                p.configuratorVersion = Version;
                p.swVersion = SwVersion;
                p.parameters = new ExpandoObject();

                // Prepare parameters
                var parameters = p.parameters as IDictionary<string, object>;

                // Insert all non system items into the parameters dict
                foreach (var kv in _dynamicVariables)
                {
                    // Keys beginning with an underscore are system items and stay out of the file;
                    // for example "_x" is skipped while "level" is written.
                    if (!kv.Key.Substring(0,1).Equals("_")) parameters.Add(kv.Key, kv.Value);                    
                }

                // The indented output holds gtin, configuratorVersion, swVersion and a nested
                // parameters object, and WriteAllText replaces any existing file of that name.
                string json = JsonConvert.SerializeObject(p, Formatting.Indented);
                File.WriteAllText(fileDialog.FileName, json);
            }

            // This line is also reached when the dialog is cancelled, so the status returns to
            // ready either way.
            StatusReady();
        }

        public void LoadButtonPressed()
        {
            if (StatusBusy()) return;

            // Let us display a filebrowser
            var fileDialog = new Microsoft.Win32.OpenFileDialog();

            if (fileDialog.ShowDialog() == true)
            {
                Status(Lang.LOADING_CONFIGURATION);

                // We need to do this deferred or the status window will nove be modal
                Util.Invoke(() =>
                {
                    // A failed load shows its result code to the user.
                    int error = LoadConfiguration(fileDialog.FileName);
                    if (error != DaliLibrary.ERROR_SUCCESS)
                    {
                        Status("Loading the configuration failed, error " + error + "!", StatusColourRed);
                    }
                });
            }

            StatusReady();
        }


        /// <summary>
        /// Failures come back as error codes rather than exceptions: an unreadable file gives
        /// ERROR_FILE_NOT_FOUND, unparsable or wrongly shaped JSON gives
        /// ERROR_ILLEGAL_CONFIGURATION_FILE, and an unknown GTIN gives ERROR_DEVICE_NOT_COMPATIBLE.
        /// </summary>
        public int LoadConfiguration(string filename)
        {
            string str = null;

            // Load file content into variable
            try
            {
                str = File.ReadAllText(filename);
            }
            catch
            {
                // Any read exception, such as denied access, is reported as a missing file.
                return DaliLibrary.ERROR_FILE_NOT_FOUND;
            }

            if (str == null) return DaliLibrary.ERROR_FILE_NOT_FOUND;

            dynamic configuration = null;

            try
            {
                // Parse json
                configuration = JsonConvert.DeserializeObject(str);
            }
            catch
            {
                return DaliLibrary.ERROR_ILLEGAL_CONFIGURATION_FILE;
            }

            // Other JSON, without a product code or parameters, is no configuration either.
            if (!(configuration is JObject) || configuration.gtin == null || configuration.parameters == null)
            {
                return DaliLibrary.ERROR_ILLEGAL_CONFIGURATION_FILE;
            }

            // Is the configuration of this model?
            if (!ReadDeviceDescriptionByGTIN(configuration.gtin.Value))
            {
                return DaliLibrary.ERROR_DEVICE_NOT_COMPATIBLE;
            }

            // Enumerating the JObject yields JProperty items, so Name is the parameter key and
            // Value.Value is the raw value inside its JValue.
            IEnumerable<dynamic> parameters = configuration.parameters;

            foreach (var parameter in parameters)
            {
                SetValue(parameter.Name, parameter.Value.Value);
            }

            // The groups are rebuilt only after every loaded value has been set.
            CreateParameterGroups();
            HasConfiguration = true;

            return DaliLibrary.ERROR_SUCCESS;
        }

        #region Dynamic variable maintenance section     


        public void ListParameters()
        {
            foreach (var item in _dynamicVariables)
            {
                // Every variable is logged as "key: value", including the underscore system items
                // that saving leaves out.
                DEBUG(String.Format("{0}: {1}",item.Key,item.Value));
            }
        }

        #endregion
    }
}
