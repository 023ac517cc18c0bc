/*
 * Creates the configuration-creation window and the parameter group info window behind
 * IWindowFactory, setting ParentWindow as their owner when one has been assigned.
 */
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.IO;
using FenviNor;
using FenviNor.Views;
using System.Collections.Generic;
using System.Windows;
using System.Collections.Immutable;
using driver_config_common.src.Driver.Config;

namespace Elvotra
{
    class WindowFactory : IWindowFactory
    {
        public Window ParentWindow { get; set; }




        public ICreateConfigurationWindow ProduceCreateConfigurationWindow(List<DeviceInfo> devices)
        {
            var window = new CreateConfigurationWindow(devices);
            // With ParentWindow still null the window is returned without an owner, so it is not
            // tied to any other window.
            if (ParentWindow != null) {
                window.Owner = ParentWindow;
            }
            return window;
        }

        public IParameterGroupInfoWindow ProduceGroupInfoWindow(string group_name, string info_text)
        {
            var window = new ParameterGroupInfoWindow(group_name + " - Info", info_text);
            if (ParentWindow != null) {
                window.Owner = ParentWindow;
            }
            return window;
        }
    }
}
