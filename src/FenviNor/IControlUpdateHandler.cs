/*
 * Handles one control's new value within a mode and group instance, returning a flag together with
 * a driver mode.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.IO;
using PELTATIA;
using FenviNor.ViewModels.Controls;
using NLog;

namespace FenviNor
{
    internal interface IControlUpdateHandler
    {
        public (bool, DriverMode) HandleUpdate(DriverMode mode, GroupInstance instance, IControlModel cm, string id, object new_value);
    }
}
