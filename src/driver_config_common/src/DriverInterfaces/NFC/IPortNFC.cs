using System.Collections.Generic;
using driver_config_common.Ports;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// An NFC reader. GetElvotraTags switches its field on and lists the Elvotra tags in it.
    /// </summary>
    public interface IPortNFC : ICompatiblePort
    {
        void Open();
        void Close();
        void SetRF(bool on);
        List<IElvotraTag> GetElvotraTags();
    }
}
