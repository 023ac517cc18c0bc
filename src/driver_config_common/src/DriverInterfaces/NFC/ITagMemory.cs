using System.Collections.Generic;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// The raw memory of one tag in a reader's field, written in 4-byte blocks.
    /// </summary>
    internal interface ITagMemory
    {
        List<byte> Read();
        void WriteBlock(uint block, byte[] data);
    }
}
