namespace driver_config_common.src.Driver.DeviceParameterMaps
{
    /// <summary>
    /// One identity value of the driver: Length bytes from DaliAddress of DaliBank, most
    /// significant first.
    /// </summary>
    public class BootstrapEntry
    {
        public string Name { get; set; }
        public byte DaliBank { get; set; }
        public byte DaliAddress { get; set; }
        public int Length { get; set; } = 1;
    }
}
