/*
 * Creates the configuration dialog for a list of devices and an info window for a named parameter
 * group.
 */
using Elvotra;
using FenviNor.Views;
using System.Collections.Generic;

namespace Elvotra
{
    public interface IWindowFactory
    {
        public ICreateConfigurationWindow ProduceCreateConfigurationWindow(List<FenviNor.DeviceInfo> devices);

        public FenviNor.Views.IParameterGroupInfoWindow ProduceGroupInfoWindow(string group_name, string info_text);
    }
}
