using System;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// One DALI control gear address. Every member is a bus transaction to DeviceAddress; no
    /// answer throws DaliPortHelper.NoResponseException, several answers throw
    /// DaliPortHelper.MultipleResponseException (except where a member says otherwise).
    /// </summary>
    public interface IDaliEndpoint : IMemoryBanks
    {
        /// <summary>
        /// Address byte form: 2s+1 for DALI short address s, 0xFF broadcast, 0xFD gear without
        /// short address.
        /// </summary>
        byte DeviceAddress { get; }

        void SendCommand(byte command, bool twice = false);
        // Direct arc power: the level goes with bit 0 of the address byte clear
        void SetArcPower(byte level);
        byte SendQuery(byte command, byte bits = 16);
        void SendExtendedCommand(byte deviceType, byte command, bool twice = false);
        byte SendExtendedQuery(byte deviceType, byte command);

        void SetDTR0(byte value);
        void SetDTR1(byte value);
        // Low byte to DTR0, high byte to DTR1
        void SetDTR16(ushort value);

        ushort QueryColourValue(byte colourValueSelector);
        byte QueryActualLevel();
        (bool load_shorted, bool load_open, bool thermal_shutdown, bool thermal_overload, bool unknown) QueryNoLightOutputFailureStatus();

        long ReadGTIN();
        long ReadSerial();
        DriverSoftwareVersion ReadSwVersion(Func<DriverSoftwareVersion, bool> isExtended);
        MemMapVersions ReadMemoryMapVersions();
        uint ReadNumberOfLogical_CGUnit();
        uint ReadLogical_CGUnitIndex();
        bool? ReadSupportsTunableWhite();
        DaliMemory ReadFullMemory();
    }
}
