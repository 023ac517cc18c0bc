/*
 * Builds parameter group models for the current device from the description file's feature groups,
 * and applies a named test configuration by passing each group's listed values to SetValue. Both
 * methods walk the current device's group names in order and look each one up in the featureGroups
 * JSON.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SolnoTia
{
    public partial class AppModel : INotifyPropertyChanged
    {
        public void CreateParameterGroups()
        {
            dynamic groupsJson = _deviceDescriptionFile.featureGroups;

            Util.Invoke(() =>
            {
                // Both collections are emptied first so that repeated calls don't duplicate
                // groups.
                this.ParameterInfoList.Clear();
                this.ParametersByGroup.Clear();

                foreach (dynamic s in _currentDevice.groups)
                {

                    string groupName = s.Value;
                    var parameterGroup = new ParameterGroupModel(groupsJson[groupName]);
                    ParametersByGroup.Add(parameterGroup);
                    parameterGroup.UpdateControls();

                }
                // Runs after the loop, so the flat list covers every group just added.
                CreateParameterList();
            });
        }


        public void TestConfiguration(string testConfiguration)
        {
            Console.WriteLine("TestConfiguration: " + testConfiguration);

            InitDynamicVariables();

            dynamic groupsJson = _deviceDescriptionFile.featureGroups;

            foreach (dynamic group in _currentDevice.groups)
            {
                string groupName = group.Value;
                // Each group is expected to define an entry named testConfiguration under
                // test_configurations.
                foreach (dynamic testConfig in groupsJson[groupName].test_configurations[testConfiguration])
                {
                    // testConfig is a JSON property: Name is the parameter key and Value.Value is
                    // its raw value.
                    this.SetValue(testConfig.Name, testConfig.Value.Value);
                }
            }
        }
    }

}
