using System.Collections.Generic;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// Bus-level operations: list the gear on the bus, give short addresses to gear without one.
    /// </summary>
    public interface IDaliNetwork
    {
        List<(DaliBusItem, IDaliEndpoint)> ReprogramBusAddresses();
        List<(DaliBusItem, IDaliEndpoint)> ListDaliBus(IsElvotraExtendedSwVerDelegate isExtended);
    }
}
