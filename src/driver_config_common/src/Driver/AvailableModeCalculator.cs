using System.Collections.Generic;

namespace driver_config_common.src.Driver
{
    /// <summary>
    /// The modes whose parameters can be edited, read and written while a driver is in a mode.
    /// A driver keeps only the parameters of the mode it runs in, so that is the one mode.
    /// </summary>
    public class AvailableModeCalculator
    {
        public IEnumerable<DriverMode> GetEditableModes(DriverMode currentMode)
        {
            return new List<DriverMode> { currentMode };
        }
    }
}
