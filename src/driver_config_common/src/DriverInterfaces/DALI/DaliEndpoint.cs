using System;
using System.Collections.Generic;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;
using static driver_config_common.src.Driver.IO.DaliCommandConstants;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// One DALI control gear address on a port. Memory layout: bank 0 holds the GTIN (0x03-0x08,
    /// MSB first) and firmware version (0x09 major, 0x0A minor); a DALI-1 gear (no answer at
    /// 0x80) has the serial at 0x0B and the revision at 0x0F, a DALI-2 gear the serial at 0x0F
    /// and the revision at 0x80. Bank 1 holds the maker's memory map version (0x03, 0x04) and the
    /// logical control gear count and index (0x05, 0x06).
    /// </summary>
    public class DaliEndpoint : IDaliEndpoint
    {
        // Device type 6 (LED) and 8 (colour)
        const byte DEVICE_TYPE_LED = 6;
        const byte DEVICE_TYPE_COLOUR = 8;

        const byte BANK_0 = 0;
        const byte BANK_1 = 1;
        const byte LOCATION_LAST_LOCATION = 0x00;
        const byte LOCATION_LAST_BANK = 0x02;
        const byte LOCATION_GTIN = 0x03;
        const byte LOCATION_FIRMWARE_MAJOR = 0x09;
        const byte LOCATION_FIRMWARE_MINOR = 0x0A;
        const byte LOCATION_SERIAL_DALI1 = 0x0B;
        const byte LOCATION_REVISION_DALI1 = 0x0F;
        const byte LOCATION_SERIAL_DALI2 = 0x0F;
        const byte LOCATION_REVISION_DALI2 = 0x80;
        const byte LOCATION_MEMORY_MAP_MAJOR = 0x03;
        const byte LOCATION_MEMORY_MAP_MINOR = 0x04;
        const byte LOCATION_LOGICAL_CG_COUNT = 0x05;
        const byte LOCATION_LOGICAL_CG_INDEX = 0x06;

        private readonly DaliPortHelper helper;
        private readonly byte deviceAddress;

        public DaliEndpoint(DaliPortHelper helper, byte deviceAddress)
        {
            this.helper = helper;
            this.deviceAddress = deviceAddress;
        }

        public byte DeviceAddress => deviceAddress;

        // Commands always go with bit 0 set (bit 0 clear is direct arc power)
        private byte CommandAddress => (byte)(deviceAddress | 0x01);

        public void SendCommand(byte command, bool twice = false)
        {
            helper.SendCommand(CommandAddress, command, twice);
        }

        public void SetArcPower(byte level)
        {
            helper.SendCommand((byte)(deviceAddress & 0xFE), level);
        }

        // bits: the callers send 16-bit frames only
        public byte SendQuery(byte command, byte bits = 16)
        {
            return helper.SendQuery(CommandAddress, command);
        }

        public void SendExtendedCommand(byte deviceType, byte command, bool twice = false)
        {
            helper.SendCommand(ENABLE_DEVICE_TYPE, deviceType);
            SendCommand(command, twice);
        }

        public byte SendExtendedQuery(byte deviceType, byte command)
        {
            helper.SendCommand(ENABLE_DEVICE_TYPE, deviceType);
            return SendQuery(command);
        }

        public void SetDTR0(byte value)
        {
            helper.SendCommand(DTR0, value);
        }

        public void SetDTR1(byte value)
        {
            helper.SendCommand(DTR1, value);
        }

        public void SetDTR16(ushort value)
        {
            SetDTR0((byte)(value & 0xFF));
            SetDTR1((byte)(value >> 8));
        }

        public byte ReadMemory(byte bank, byte location)
        {
            SetDTR1(bank);
            SetDTR0(location);
            return SendQuery(READ_MEMORY_LOCATION);
        }

        public ushort ReadMemory16(byte bank, byte location)
        {
            SetDTR1(bank);
            SetDTR0(location);
            // DTR0 advances with each read, so the second read gives location + 1
            byte low = SendQuery(READ_MEMORY_LOCATION);
            byte high = SendQuery(READ_MEMORY_LOCATION);
            return (ushort)(low | (high << 8));
        }

        public void WriteMemory(byte bank, byte location, byte data)
        {
            SetDTR1(bank);
            SetDTR0(location);
            SendCommand(ENABLE_WRITE_MEMORY, true);
            helper.SendCommand(WRITE_MEMORY_LOCATION, data);
        }

        public void WriteMemory16(byte bank, byte location, ushort data)
        {
            SetDTR1(bank);
            SetDTR0(location);
            SendCommand(ENABLE_WRITE_MEMORY, true);
            // DTR0 advances with each write: LSB to location, MSB to location + 1
            helper.SendCommand(WRITE_MEMORY_LOCATION, (byte)(data & 0xFF));
            helper.SendCommand(WRITE_MEMORY_LOCATION, (byte)(data >> 8));
        }

        /// <summary>
        /// QUERY COLOUR VALUE with the selector in DTR0; the gear leaves the 16-bit value in DTR1
        /// (high) and DTR0 (low).
        /// </summary>
        public ushort QueryColourValue(byte colourValueSelector)
        {
            SetDTR0(colourValueSelector);
            SendExtendedQuery(DEVICE_TYPE_COLOUR, QUERY_COLOUR_VALUE);
            byte high = SendQuery(QUERY_CONTENT_DTR1);
            byte low = SendQuery(QUERY_CONTENT_DTR0);
            return (ushort)((high << 8) | low);
        }

        public byte QueryActualLevel()
        {
            return SendQuery(QUERY_ACTUAL_LEVEL);
        }

        /// <summary>
        /// LED gear (device type 6) QUERY FAILURE STATUS: bit 0 short circuit, bit 1 open circuit,
        /// bit 5 thermal shutdown, bit 6 thermal overload with light level reduction; any other bit
        /// (load decrease or increase, current protector, reference measurement) is reported as
        /// unknown.
        /// </summary>
        public (bool load_shorted, bool load_open, bool thermal_shutdown, bool thermal_overload, bool unknown) QueryNoLightOutputFailureStatus()
        {
            byte status = SendExtendedQuery(DEVICE_TYPE_LED, QUERY_FAILURE_STATUS);
            return (
                (status & 0b00000001) != 0,
                (status & 0b00000010) != 0,
                (status & 0b00100000) != 0,
                (status & 0b01000000) != 0,
                (status & 0b10011100) != 0
            );
        }

        public long ReadGTIN()
        {
            return ReadBigEndian(BANK_0, LOCATION_GTIN, 6);
        }

        public long ReadSerial()
        {
            byte location = IsDali1() ? LOCATION_SERIAL_DALI1 : LOCATION_SERIAL_DALI2;
            return ReadBigEndian(BANK_0, location, 4);
        }

        /// <summary>
        /// Firmware major.minor from bank 0; the revision is added as the extended part when
        /// isExtended says this version has one.
        /// </summary>
        public DriverSoftwareVersion ReadSwVersion(Func<DriverSoftwareVersion, bool> isExtended)
        {
            byte major = ReadMemory(BANK_0, LOCATION_FIRMWARE_MAJOR);
            byte minor = ReadMemory(BANK_0, LOCATION_FIRMWARE_MINOR);
            var baseVersion = new DriverSoftwareVersion(major, minor, null);
            if (!isExtended(baseVersion))
            {
                return baseVersion;
            }

            byte location = IsDali1() ? LOCATION_REVISION_DALI1 : LOCATION_REVISION_DALI2;
            ushort revision = ReadMemory16(BANK_0, location);
            return new DriverSoftwareVersion(major, minor, revision);
        }

        public MemMapVersions ReadMemoryMapVersions()
        {
            byte major = ReadMemory(BANK_1, LOCATION_MEMORY_MAP_MAJOR);
            byte minor = ReadMemory(BANK_1, LOCATION_MEMORY_MAP_MINOR);
            return new MemMapVersions(major, minor);
        }

        /// <summary>
        /// Number of logical control gear in the device; a gear that does not answer (no bank 1)
        /// is a device of its own, 1.
        /// </summary>
        public uint ReadNumberOfLogical_CGUnit()
        {
            try
            {
                return ReadMemory(BANK_1, LOCATION_LOGICAL_CG_COUNT);
            }
            catch (DaliPortHelper.NoResponseException)
            {
                return 1;
            }
        }

        /// <summary>
        /// Index (0-based) of this logical control gear in its device; 0 when the gear does not
        /// answer.
        /// </summary>
        public uint ReadLogical_CGUnitIndex()
        {
            try
            {
                return ReadMemory(BANK_1, LOCATION_LOGICAL_CG_INDEX);
            }
            catch (DaliPortHelper.NoResponseException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Colour type features of a device type 8 gear: bit 1 is colour temperature (tunable
        /// white). Null when the gear does not answer, i.e. it is no colour gear.
        /// </summary>
        public bool? ReadSupportsTunableWhite()
        {
            try
            {
                byte features = SendExtendedQuery(DEVICE_TYPE_COLOUR, QUERY_COLOUR_TYPE_FEATURES);
                return (features & 0b00000010) != 0;
            }
            catch (DaliPortHelper.NoResponseException)
            {
                return null;
            }
        }

        /// <summary>
        /// Every location of every implemented bank, from bank 0 up to the last bank that bank 0
        /// names (location 0x02). A bank that does not answer at location 0 is left out; a
        /// location that does not answer reads as null. Null when bank 0 does not answer.
        /// </summary>
        public DaliMemory ReadFullMemory()
        {
            byte lastBank;
            try
            {
                lastBank = ReadMemory(BANK_0, LOCATION_LAST_BANK);
            }
            catch (DaliPortHelper.NoResponseException)
            {
                return null;
            }

            var memory = new DaliMemory { banks = new List<DaliMemoryBank>() };
            for (int bank = 0; bank <= lastBank; bank++)
            {
                byte lastLocation;
                try
                {
                    lastLocation = ReadMemory((byte)bank, LOCATION_LAST_LOCATION);
                }
                catch (DaliPortHelper.NoResponseException)
                {
                    continue;
                }

                var content = new List<byte?> { lastLocation };
                bool dtrInPlace = true;
                for (int location = 1; location <= lastLocation; location++)
                {
                    try
                    {
                        if (!dtrInPlace)
                        {
                            SetDTR1((byte)bank);
                            SetDTR0((byte)location);
                        }
                        content.Add(SendQuery(READ_MEMORY_LOCATION));
                        dtrInPlace = true;
                    }
                    catch (DaliPortHelper.NoResponseException)
                    {
                        // Set the location again for the next read, whether DTR0 advanced or not
                        content.Add(null);
                        dtrInPlace = false;
                    }
                }
                memory.banks.Add(new DaliMemoryBank { bank = (byte)bank, content = content });
            }
            return memory;
        }

        // A DALI-1 gear does not answer at bank 0 location 0x80
        private bool IsDali1()
        {
            try
            {
                ReadMemory(BANK_0, LOCATION_REVISION_DALI2);
                return false;
            }
            catch (DaliPortHelper.NoResponseException)
            {
                return true;
            }
        }

        // Reads length bytes from location on, most significant first
        private long ReadBigEndian(byte bank, byte location, int length)
        {
            SetDTR1(bank);
            SetDTR0(location);
            long value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | SendQuery(READ_MEMORY_LOCATION);
            }
            return value;
        }
    }
}
