namespace driver_config_common.Ports
{
    /// <summary>
    /// The payload exchange of a DALI adapter: each request payload goes out as [length][payload],
    /// each reply comes back the same way. Recv returns null for an empty reply (length 0).
    /// </summary>
    internal interface IDaliFramePort
    {
        void Send(byte[] payload);
        byte[] Recv();
    }
}
