namespace driver_config_common.Ports
{
    /// <summary>
    /// A DALI bus adapter. Open returns false when the adapter cannot be reached.
    /// </summary>
    public interface ICompatibleDaliPort : ICompatiblePort
    {
        bool Open();
        void Close();
    }
}
