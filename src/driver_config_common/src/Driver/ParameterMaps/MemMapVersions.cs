namespace driver_config_common.src.Driver.ParameterMaps
{
    /// <summary>
    /// Memory map version of a driver, as read from bank 1 (0x03 major, 0x04 minor). It selects
    /// the parameter map that describes the driver's memory.
    /// </summary>
    public class MemMapVersions
    {
        public byte Major { get; }
        public byte Minor { get; }

        public MemMapVersions(byte major, byte minor)
        {
            Major = major;
            Minor = minor;
        }

        public override string ToString()
        {
            return $"{Major}.{Minor}";
        }
    }
}
