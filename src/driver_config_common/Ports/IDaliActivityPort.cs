namespace driver_config_common.Ports
{
    /// <summary>
    /// A DALI adapter that, while its bus logging is on, reports each frame it sees on the bus as
    /// a packet [0x83, direction, frame bytes].
    /// </summary>
    internal interface IDaliActivityPort
    {
        void SetLogging(bool on);
        // the next reported packet, or null when none has come
        byte[] RecvActivity();
    }
}
