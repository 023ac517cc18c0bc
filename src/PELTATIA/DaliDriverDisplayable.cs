using driver_config_common.src.DriverInterfaces.DALI;
using System.Collections.Generic;

namespace Elvotra
{
    /// <summary>
    /// Classifies each bus entry for display. The Multiple and Unaddressed kinds describe
    /// addressing states rather than device types.
    /// </summary>
    public enum DisplayableDaliBusItemType
    {
        UnknownDali,
        UnknownIc,
        Elvotra,
        ElvotraUnconfigurable,
        Unconfigurable,
        Multiple,
        Unaddressed,
        MultipleUnaddressed
    }
}

namespace PELTATIA
{
    /// <summary>
    /// Handles ui layer representation of a DaliDriver
    /// </summary>
    public interface IDaliDriverFinder
    {
        /// <summary>
        /// Maps drivers to their respective usable type
        /// </summary>
        public List<Elvotra.DisplayableDaliBusItem> GetDisplayableDaliBusItemsFromDaliBusItems(List<(DaliBusItem, IDaliEndpoint)> items);
    }
}
