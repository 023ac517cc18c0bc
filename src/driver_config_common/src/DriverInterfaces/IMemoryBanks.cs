namespace driver_config_common.src.DriverInterfaces
{
    /// <summary>
    /// The memory banks of a driver, reached over DALI or on its NFC tag.
    /// </summary>
    public interface IMemoryBanks
    {
        byte ReadMemory(byte bank, byte location);
        // LSB at location, MSB at location + 1
        ushort ReadMemory16(byte bank, byte location);
        void WriteMemory(byte bank, byte location, byte data);
        void WriteMemory16(byte bank, byte location, ushort data);
    }
}
