namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// How many logical control gear the device has and which one this address is (0-based).
    /// </summary>
    public class MultiLogicalControlGearInfo
    {
        public MultiLogicalControlGearInfo(uint totalControlGear, uint controlGearIndex)
        {
            TotalControlGear = totalControlGear;
            ControlGearIndex = controlGearIndex;
        }

        public uint TotalControlGear { get; }
        public uint ControlGearIndex { get; }
    }
}
