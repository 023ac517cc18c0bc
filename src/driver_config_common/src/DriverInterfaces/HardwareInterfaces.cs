using System.Collections.Generic;
using driver_config_common.src.DriverInterfaces.DALI;

namespace driver_config_common.src.DriverInterfaces
{
    /// <summary>
    /// The hardware endpoints of one device: its DALI endpoints keyed by the GroupInstance name of
    /// each logical control gear (see ControlGearIndexToInstanceConverter).
    /// </summary>
    public class HardwareInterfaces
    {
        // nfc: the NFC side of a device; the DALI callers pass null and nothing reads it here
        public HardwareInterfaces(Dictionary<string, IDaliEndpoint> daliEndpoints, object nfc = null)
        {
            DaliEndpoints = daliEndpoints;
        }

        public Dictionary<string, IDaliEndpoint> DaliEndpoints { get; }
    }
}
