namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// Logical control gear index -> key of HardwareInterfaces.DaliEndpoints, the name of the
    /// GroupInstance member of that gear: 0 -> "Channel1", 1 -> "Channel2".
    /// </summary>
    public static class ControlGearIndexToInstanceConverter
    {
        public static string Convert(uint controlGearIndex)
        {
            return "Channel" + (controlGearIndex + 1);
        }
    }
}
