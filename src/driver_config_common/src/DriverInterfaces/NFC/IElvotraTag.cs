using System.Collections.Generic;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// The NFC tag of an Elvotra driver, with the identity read when it was found.
    /// </summary>
    public interface IElvotraTag
    {
        NFCIdentity Identity { get; }
        NFCBuffer GetFullBuffer();
        // blocks: block number to its bytes; true when every block reads back as written
        bool WriteFullBuffer(Dictionary<uint, byte[]> blocks);
    }
}
