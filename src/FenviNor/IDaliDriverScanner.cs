/*
 * Scans for drivers and returns them as displayable DALI bus items.
 */
using driver_config_common.src.DriverInterfaces.DALI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace FenviNor
{
    public interface IDaliDriverScanner
    {
        public List<Elvotra.DisplayableDaliBusItem> ScanDrivers();
    }
}
