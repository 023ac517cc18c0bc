using System.Collections.Generic;
using driver_config_common.src.DriverInterfaces.DALI;
using driver_config_common.src.DriverInterfaces.NFC;

namespace driver_config_common.src.DriverInterfaces
{
    /// <summary>
    /// The hardware endpoints of one device: its DALI endpoints keyed by the GroupInstance name of
    /// each logical control gear (see ControlGearIndexToInstanceConverter), or its NFC tag.
    /// </summary>
    public class HardwareInterfaces
    {
        private NFCBuffer nfcBuffer;

        // nfc: the device's tag; null for a DALI device
        public HardwareInterfaces(Dictionary<string, IDaliEndpoint> daliEndpoints, IElvotraTag nfc = null)
        {
            DaliEndpoints = daliEndpoints;
            NfcTag = nfc;
        }

        public Dictionary<string, IDaliEndpoint> DaliEndpoints { get; }
        public IElvotraTag NfcTag { get; }

        /// <summary>
        /// The tag's memory, read once; scripts write into it, and its changed blocks are what an
        /// upload writes to the tag. Null without a tag.
        /// </summary>
        public NFCBuffer NfcBuffer => NfcTag == null ? null : nfcBuffer ??= NfcTag.GetFullBuffer();
    }
}
