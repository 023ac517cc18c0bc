namespace driver_config_common.src.Driver
{
    /// <summary>
    /// Operating mode of a driver. Single__INVALID is the only mode of a single-mode product and
    /// the answer for a multi-mode driver whose mode value is not known.
    /// </summary>
    public enum DriverMode
    {
        Single__INVALID,
        LEGACY,
        DSI,
        Absolute,
        // Two-channel driver: each channel is its own logical control gear with its own address.
        IndependentChannels,
        // Two-channel driver: both channels follow one logical control gear.
        OneAddress,
    }

    /// <summary>
    /// A group instance inside a mode. Channel1 and Channel2 are the logical control gear of a
    /// device (their names are the keys of HardwareInterfaces.DaliEndpoints); the other members
    /// are device-wide instances, which talk to the first logical control gear.
    /// </summary>
    public enum GroupInstance
    {
        Channel1,
        Channel2,
        Instance_0,
        Instance_1,
        LOAD_RELAY,
        ManualProfileEvenness,
    }

    /// <summary>
    /// Which logical control gear of a driver can be reached: OneChannelOnly when the driver
    /// shows a single one, Both when every one has an address.
    /// </summary>
    public enum ParameterAccessibility
    {
        Undefined,
        Normal,
        OneChannelOnly,
        Both,
    }
}
