namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// Kind of a bus item. The order matters: every type up to lastAddressableEndpointType is gear
    /// with a short address of its own. Several names share a value, because the callers name the
    /// same kind in different words: a driver built from given addresses (BUS_ITEM_TYPE_LIGHT) and
    /// tunable-white gear without description (lastAddressableEndpointType) are shown as the
    /// maker's gear, plain addressed gear as unconfigurable, the first unaddressed entry is taken
    /// from Unaddressed or AddressedTCI, and collisions at one short address are the overlaps.
    /// </summary>
    public enum DaliBusItemType
    {
        // Addressed gear without the maker's memory map in bank 1
        Unconfigurable,
        Addressed = Unconfigurable,
        Ic,
        // Addressed gear with a readable memory map in bank 1
        Elvotra,
        BUS_ITEM_TYPE_LIGHT = Elvotra,
        lastAddressableEndpointType = Elvotra,

        // One gear without short address
        Unaddressed,
        // Several gear without short address
        MultipleUnaddressed,
        AddressedTCI = MultipleUnaddressed,
        // Several gear answered at one short address
        Multiple,
        Overlap = Multiple,
        // Not produced by the bus scan
        AddressedNonTCI,
    }
}
