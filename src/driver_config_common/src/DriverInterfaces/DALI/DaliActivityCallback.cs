namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// One frame the adapter saw on the bus: data is the frame as the adapter reports it, its
    /// first byte the frame kind.
    /// </summary>
    public class DaliActivityCallbackArgs
    {
        public enum Direction
        {
            // sent by a host
            transmit,
            // answered by the gear
            receive,
        }

        public Direction direction;
        public byte[] data;
    }

    public delegate void DaliActivityCallback(DaliActivityCallbackArgs args);
}
