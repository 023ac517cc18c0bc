namespace driver_config_common.Ports
{
    /// <summary>
    /// An adapter the program can talk to; the name is what the port lists show.
    /// </summary>
    public interface ICompatiblePort
    {
        string GetName();
    }
}
