/*
 * Holds the adapters, makes one of them active on Open, and turns DALI operations into three-byte
 * adapter frames. Every operation ends in SendRetry, which sends a frame on the active adapter,
 * reads the reply and resends while the adapter reports busy. SendCommand and SendQuery then turn
 * the reply's first byte into NoResponseException or MultipleResponseException, and SendQuery
 * returns the reply's last byte. Memory and colour operations first load DTR0, DTR1 or DTR2 with
 * special commands and then send a query or command that acts on them, so the order of calls
 * inside each method matters. Open must succeed before any send, because m_activeAdapter is null
 * until then.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32.SafeHandles;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.IO.Ports;

namespace SolnoTia
{
    public partial class DaliLibrary
    {
        #region Return codes

        /// <summary>
        /// Number of attempts SendRetry makes while the adapter answers busy (0x74) or returns no
        /// reply.
        /// </summary>
        const int DALI_RETRIES = 10;

        public const int ERROR_SUCCESS = 0;
        public const int ERROR_ILLEGAL_ARGUMENT = 1;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_ILLEGAL_CONFIGURATION_FILE = 3;
        public const int ERROR_MULTIPLE_RESPONSE = 4;
        public const int ERROR_NO_RESPONSE = 5;
        public const int ERROR_DEVICE_NOT_COMPATIBLE = 6;      //Selected control gear type is not supported by this configurator
        public const int ERROR_PORT_NOT_AVAILABLE = 7;         //Failed to use the selected port
        public const int ERROR_VERIFY_FAILED = 8;              //Verification failed between Write and Read commands
        public const int ERROR_UNKNOWN = 9;                    //Unknown error
        public const int ERROR_DALI_BUS_EMPTY = 10;            //No DALI device found

        #endregion

        #region DALI Command constants
        /// <summary>
        /// DALI opcodes sent as the last frame byte, plus special-command bytes (DTR0, DTR1, DTR2,
        /// ENABLE_DEVICE_TYPE, WRITE_MEMORY_LOCATION and similar) that SendCommand places in the
        /// address slot, with the value in the data slot. Several names share a value, e.g. DTR0
        /// and QUERY_POWER_ON_LEVEL are both 0xA3, and they differ only in which frame slot they
        /// occupy.
        /// </summary>
        public static class Constants
        {
            public const byte RESET = 0x20;
            public const byte SAVE_PERSISTENT_VARIABLES = 0x22;
            public const byte SET_OPERATING_MODE = 0x23;
            public const byte IDENTIFY_DEVICE = 0x25;
            public const byte SET_MAX_LEVEL = 0x2A;
            public const byte SET_MIN_LEVEL = 0x2B;
            public const byte SET_SYSTEM_FAILURE_LEVEL = 0x2C;
            public const byte SET_POWER_ON_LEVEL = 0x2D;
            public const byte QUERY_MANUFACTURER_SPECIFIC_MODE = 0xA6;
            public const byte QUERY_CONTROL_GEAR_FAILURE = 0xAA;
            public const byte QUERY_MAX_LEVEL = 0xA1;
            public const byte QUERY_MIN_LEVEL = 0xA2;
            public const byte QUERY_DEVICE_TYPE = 0x99;
            public const byte RECALL_MIN_LEVEL = 0x06;
            public const byte RECALL_MAX_LEVEL = 0x05;
            public const byte SET_SHORT_ADDRESS = 0x80;
            public const byte ENABLE_WRITE_MEMORY = 0x81;
            public const byte QUERY_STATUS = 0x90;
            public const byte QUERY_ACTUAL_LEVEL = 0xA0;
            public const byte QUERY_POWER_ON_LEVEL = 0xA3;
            public const byte QUERY_SYSTEM_FAILURE_LEVEL = 0xA4;
            public const byte DTR0 = 0xA3;
            public const byte DTR1 = 0xC3;
            public const byte DTR2 = 0xC5;
            public const byte QUERY_CONTENT_DTR0 = 0x98;
            public const byte QUERY_CONTENT_DTR1 = 0x9C;
            public const byte QUERY_CONTENT_DTR2 = 0x9D;
            public const byte READ_MEMORY_LOCATION = 0xC5;
            public const byte ENABLE_DEVICE_TYPE = 0xC1;
            public const byte QUERY_CONTROL_GEAR_PRESENT = 0x91;
            public const byte WRITE_MEMORY_LOCATION = 0xC7;
            public const byte SEARCHADDRH = 0xB1;
            public const byte SEARCHADDRM = 0xB3;
            public const byte SEARCHADDRL = 0xB5;
            public const byte INITIALISE = 0xA5;
            public const byte RANDOMISE = 0xA7;
            public const byte COMPARE = 0xA9;
            public const byte TERMINATE = 0xA1;
            public const byte PROGRAM_SHORT_ADDRESS = 0xB7;
            public const byte VERIFY_SHORT_ADDRESS = 0xB9;
            public const byte QUERY_SHORT_ADDRESS = 0xBB;
            public const byte QUERY_PHYSICAL_MINIMUM = 0x9A;

            // Device type 8 commands
            public const byte SELECT_DIMMING_CURVE = 0xE3;
            public const byte QUERY_DIMMING_CURVE = 0xEE;
            public const byte SET_TEMPORARY_X_COORDINATE = 0xE0;
            public const byte SET_TEMPORARY_Y_COORDINATE = 0xE1;
            public const byte SET_TEMPORARY_COLOUR_TEMPERATURE = 0xE7;
            public const byte STORE_TY_PRIMARY_N = 0xF0;  
            public const byte STORE_XY_COORDINATE_PRIMARY_N = 0xF1;
            public const byte STORE_COLOUR_TEMPERATURE_TC_LIMIT = 0xF2;
            public const byte STORE_GEAR_FEATURES = 0xF3;
            public const byte ASSIGN_COLOUR_TO_LINKED_CHANNEL = 0xF5;
            public const byte START_AUTO_CALIBRATION = 0xF6;
            public const byte QUERY_GEAR_FEATURES = 0xF7;
            public const byte QUERY_COLOUR_STATUS = 0xF8;
            public const byte QUERY_COLOUR_TYPE_FEATURES = 0xF9;
            public const byte QUERY_COLOUR_VALUE = 0xFA;
            public const byte QUERY_RGBWAF_CONTROL = 0xFB;
            public const byte QUERY_ASSIGNED_COLOUR = 0xFC;
            public const byte QUERY_EXTENDED_NUMBER = 0xFF;

            // Device type 6 commands
            public const byte REPORT_COLOUR_TEMPERATURE_TC = 0xE2;

            // DTR1, DTR0 values for 16 bit QUERY_COLOUR_VALUE command (query colour temperature)
            public const byte COLOUR_TEMPERATURE_TC_PHYSICAL_COOLEST = 0x81;
            public const byte COLOUR_TEMPERATURE_TC_PHYSICAL_WARMEST = 0x83;
            
            // DTR0 value for 16 bit QUERY_COLOUR_VALUE command
            public const byte TY_PRIMARY_N_0 = 0x42;
            public const byte TY_PRIMARY_N_1 = 0x45;

            /// <summary>
            /// Adapter reply status codes read from reply[0] by SendCommand and SendQuery, not DALI
            /// opcodes.
            /// </summary>
            public const byte ERROR_NO_RESPONSE = 0x6B;
            public const byte ERROR_MULTIPLE_RESPONSE = 0x6C;


        };
        #endregion

        /// <summary>
        /// Looks up a public static field of Constants by exact, case-sensitive name and returns
        /// its byte, e.g. "RESET" gives 0x20; an unknown name throws.
        /// </summary>
        public static byte GetCommandByName(string fieldName)
        {
            FieldInfo field = typeof(Constants).GetField(fieldName, BindingFlags.Static | BindingFlags.Public);
            if (field == null)
            {
                throw new Exception("DaliLibrary.Constants unknown command!");
            }
            return (byte)field.GetValue(null);
        }

        /// <summary>
        /// The adapter every frame goes through; set by Open and cleared by Close.
        /// </summary>
        private Adapter m_activeAdapter;
        private List<Adapter> m_adapters;
        private AdapterAvailabilityChangedCallback m_adapterAvailabilityChanged;

        public DaliLibrary()
        {
            m_activeAdapter = null;
            m_adapterAvailabilityChanged = null;
            // Order matters: Open tries adapters in this order and keeps the first that accepts
            // the port name.
            m_adapters = new List<Adapter> { new AdapterSerial(this), new AdapterUSB(this), new AdapterLogger() };
        }
        ~DaliLibrary()
        {
            Finish();
        }

        /// <summary>
        /// Releases every adapter, whether active or not; the finalizer calls this too.
        /// </summary>
        public void Finish()
        {
            foreach (var i in m_adapters)
            {
                i.Finish();
            }
        }

        // Registers a callback to run when availability of any adapter changes. Immediately calls the callback for all available adapters.
        public void SetAdapterAvailabilityChangedCallback(AdapterAvailabilityChangedCallback callback)
        {
            m_adapterAvailabilityChanged = callback;
            // The callback must be set before this call, because ListAvailablePorts invokes it;
            // a null callback unregisters and gets no call.
            ListAvailablePorts();
        }

        private void AdapterAvailabilityChanged(String portName, bool available)
        {
            if (m_adapterAvailabilityChanged != null)
            {
                m_adapterAvailabilityChanged(portName, available);
            }
        }
        /// <summary>
        /// Exceptions from an adapter's Open are swallowed so that the next adapter is tried;
        /// returns false when none accepts portName.
        /// </summary>
        public bool Open(string portName)
        {
            foreach (var i in m_adapters)
            {
                try
                {
                    var isOpen = i.Open(portName);
                    if (isOpen)
                    {
                        m_activeAdapter = i;
                        return true;
                    }
                }
                catch
                {

                }
            }
            return false;
        }

        public void Close()
        {
            if (m_activeAdapter != null)
            {
                m_activeAdapter.Close();
                m_activeAdapter = null;
            }
        }
        /// <summary>
        /// Reports each listed port as available and never reports false; adapters that return
        /// null, such as AdapterLogger, are skipped.
        /// </summary>
        private void ListAvailablePorts()
        {
            foreach (var adapter in m_adapters)
            {
                string[] availablePorts = adapter.ListAvailablePorts();
                if (availablePorts != null)
                {
                    foreach (string port in availablePorts)
                    {
                        AdapterAvailabilityChanged(port, true);
                    }
                }
            }
        }
        /// <summary>
        /// Null before a successful Open and after Close.
        /// </summary>
        public Adapter GetAdapter()
        {
            return m_activeAdapter;
        }
        #region Interface for sending DALI commands
        public void DirectControl(byte deviceAddress, byte level)
        {
            // AddressByte with directControl clears the low bit, so the level goes out as a direct
            // level rather than as a command, e.g. address 0x03 becomes 0x02. The reply status is
            // not checked here.
            var bytes = new byte[3] { 0x51, AddressByte(deviceAddress, true), level };
            byte returncode = 0x00;
            SendRetry(DALI_RETRIES, bytes, ref returncode);
        }

        // Set DTR0
        public void SetDTR0(byte value)
        {
            // DTR0 is the special-command byte carried in the address slot, so the frame is {0x51,
            // 0xA3, value}; AddressByte leaves 0xA3 unchanged because it is already odd.
            SendCommand(Constants.DTR0, value, false, 16);
        }

        // Set DTR1
        public void SetDTR1(byte value)
        {
            SendCommand(Constants.DTR1, value, false, 16);
        }

        // Set DTR2
        public void SetDTR2(byte value)
        {
            SendCommand(Constants.DTR2, value, false, 16);
        }

        // Get DTR0
        public byte GetDTR0(byte deviceAddress)
        {
            return SendQuery(deviceAddress, Constants.QUERY_CONTENT_DTR0);
        }

        // Get DTR1
        public byte GetDTR1(byte deviceAddress)
        {
            return SendQuery(deviceAddress, Constants.QUERY_CONTENT_DTR1);
        }

        // Get DTR2
        public byte GetDTR2(byte deviceAddress)
        {
            return SendQuery(deviceAddress, Constants.QUERY_CONTENT_DTR2);
        }

        // Get DTR16, both DTR1 and DTR0
        public ushort GetDTR16(byte deviceAddress)
        {
            // GetDTR1 runs first because of left-to-right evaluation; e.g. DTR1 0x12 and DTR0 0x34
            // give 0x1234.
            return (ushort)((GetDTR1(deviceAddress) << 8) | GetDTR0(deviceAddress));
        }

        // Set DTR16, both DTR1 and DTR0
        public void SetDTR16(ushort value)
        {
            // Inverse of GetDTR16: 0x1234 loads DTR0 with 0x34 and DTR1 with 0x12.
            SetDTR0((byte)(value & 0xFF));
            SetDTR1((byte)(value >> 8));
        }

        public byte ReadMemory(byte deviceAddress, byte bank, byte memoryAddress)
        {
            // Bank goes into DTR1 and location into DTR0 before the query, which reads from the
            // location they select.
            SetDTR1(bank);
            SetDTR0(memoryAddress);
            return SendQuery(deviceAddress, Constants.READ_MEMORY_LOCATION);
        }

        public ushort ReadMemory16(byte deviceAddress, byte bank, byte memoryAddress)
        {
            SetDTR1(bank);
            SetDTR0(memoryAddress);
            byte l, h;
            // DTR0 is not reloaded between the two reads; the second byte comes from the next
            // location because DALI devices advance DTR0 after each memory read. Low byte comes
            // first, so bytes 0x34 then 0x12 give 0x1234.
            l = SendQuery(deviceAddress, Constants.READ_MEMORY_LOCATION);
            h = SendQuery(deviceAddress, Constants.READ_MEMORY_LOCATION);
            return (ushort)(l | (h << 8));
        }

        public void WriteMemory(byte deviceAddress, byte bank, byte memoryAddress, byte data)
        {
            byte _data = data;
            SetDTR1(bank);
            SetDTR0(memoryAddress);
            // Writing is enabled only after DTR1 and DTR0 select the target; the data then goes
            // out as the WRITE_MEMORY_LOCATION special command.
            SendCommand(deviceAddress, Constants.ENABLE_WRITE_MEMORY, true);
            SendCommand(Constants.WRITE_MEMORY_LOCATION, _data);
            // Reads one more reply frame after the write and discards it; on the serial adapter
            // this waits up to the one-second timeout and throws TimeoutException if nothing
            // arrives.
            m_activeAdapter.Recv();
        }

        public void WriteMemory16(byte deviceAddress, byte bank, byte memoryAddress, ushort data)
        {
            ushort _data = data;
            SetDTR1(bank);
            SetDTR0(memoryAddress);
            SendCommand(deviceAddress, Constants.ENABLE_WRITE_MEMORY, true);
            // Low byte first; the high byte lands at the next location because DTR0 advances after
            // each write.
            SendCommand(Constants.WRITE_MEMORY_LOCATION, (byte)(_data & 0xFF));
            m_activeAdapter.Recv();
            SendCommand(Constants.WRITE_MEMORY_LOCATION, (byte)((_data >> 8) & 0xFF));
            m_activeAdapter.Recv();
        }

        public byte ReadRAM(byte deviceAddress, byte memoryAddress)
        {
            // A 17-bit query whose reply is discarded comes first, then DTR0 is loaded with an
            // ordinary 16-bit frame, then a second 17-bit query returns the byte. ReadE2 and
            // WriteE2 follow the same sequence with other opcodes.
            SendQuery(deviceAddress, 0xE5, 17);
            SetDTR0(memoryAddress);
            return SendQuery(deviceAddress, 0x9B, 17);
        }

        public byte ReadE2(byte deviceAddress, byte memoryAddress)
        {
            SendQuery(deviceAddress, 0xE5, 17);
            SetDTR0(memoryAddress);
            return SendQuery(deviceAddress, 0x9A, 17);
        }

        public void WriteE2(byte deviceAddress, byte memoryAddress, byte data)
        {
            SendQuery(deviceAddress, 0xE5, 17);
            SetDTR0(memoryAddress);
            SendCommand(deviceAddress, 0x84, false, 17);
            // The data byte goes out in a 17-bit frame with DTR1 as the special command, and its
            // status is checked as in SendCommand.
            SendCommand(Constants.DTR1, data, false, 17);
        }

        // Read Global Trade Item Number
        public long ReadGTIN(byte deviceAddress)
        {
            try
            {
                // Reads six bytes from bank 0 starting at location 3, combined most significant
                // first by ReadLong. The catch clauses only rethrow, so these exceptions reach the
                // caller unchanged.
                return ReadLong(deviceAddress, 0x00, 0x03, 6);
            }
            catch (MultipleResponseException) { throw; }
            catch (NoResponseException) { throw; }
            catch (TimeoutException) { throw; };
        }

        // Read Serial Number
        public long ReadSerial(byte deviceAddress)
        {
            long value;
            // The version check costs one extra memory read; version 1 reads 4 bytes from location
            // 0x0B, and any other version reads 4 bytes from 0x0F.
            if (ReadDaliVersion(deviceAddress) == 1)
            {
                value = ReadLong(deviceAddress, 0x00, 0x0B, 4);
            }
            else
            {
                value = ReadLong(deviceAddress, 0x00, 0x0F, 4);
            }
            return value;
        }

        // Read Software version
        public string ReadSwVersion(byte deviceAddress)
        {
            byte major, minor;
            ushort revision;
            // Major and minor are read before the version check, so a failure there throws before
            // ReadDaliVersion runs.
            major = ReadMemory(deviceAddress, 0x00, 0x09);
            minor = ReadMemory(deviceAddress, 0x00, 0x0A);
            if (ReadDaliVersion(deviceAddress) == 1)
            {
                revision = ReadMemory16(deviceAddress, 0x00, 0x0F); // Revision is UInt16 in DALI 1
            }
            else
            {
                revision = ReadMemory16(deviceAddress, 0x00, 0x80);
            }
            // E.g. major 1, minor 2 and revision bytes 0x03, 0x00 give "1.2.3".
            return String.Format( "{0}.{1}.{2}", major, minor, revision);
        }

        // 0xA0 Query Actual Level
        public byte QueryActualLevel(byte deviceAddress)
        {
            return SendQuery(deviceAddress, Constants.QUERY_ACTUAL_LEVEL);
        }    

        // Check for DALI version Returns 1 or 2
        public byte ReadDaliVersion(byte deviceAddress)
        {
            // Starts at 2 and drops to 1 only on NoResponseException. The byte read is discarded,
            // and other exceptions, including MultipleResponseException and TimeoutException,
            // propagate.
            byte retVal = 2;    // DALI version 2
            try
            {
                ReadMemory(deviceAddress, 0x00, 0x80); // Read Firmware Major Revision, location not available in DALI 1
            }
            catch(NoResponseException)  // DALI 1 device returns "no response" reading unknown memory location
            {
                retVal = 1;    // DALI version 1
            }
            return retVal;
        }


        public void SetShortAddress(byte deviceAddress, byte newAddress)
        {
            // newAddress is a 1–64 short address converted to its address byte, e.g. 5 becomes 9;
            // out-of-range values load 0 and 255 loads 255. The command is then sent twice.
            SetDTR0(ShortAddressToDeviceAddress(newAddress));
            SendCommand(deviceAddress, Constants.SET_SHORT_ADDRESS, true);
        }

        public ushort QueryColourValue(byte deviceAddress, byte type)
        {
            // type selects the colour value. The extended query's own reply is discarded, and the
            // value is read back from DTR1:DTR0 with two more queries.
            SetDTR0(type);
            SendExtendedQuery(deviceAddress, 0x08, Constants.QUERY_COLOUR_VALUE);
            return GetDTR16(deviceAddress);
        }
        #endregion

        #region Functions for constructing a DALI command packet and sending it to an adapter
        /// <summary>
        /// Builds {cmd, address byte, command} and sends it through SendRetry. cmd is 0x51 for a
        /// 16-bit frame or 0x59 for 17 bits, and any bits value other than 17 counts as 16; twice
        /// sets bit 7, turning 0x51 into 0xD1. deviceAddress may also be a special-command byte
        /// from Constants, since AddressByte only forces the low bit on.
        /// </summary>
        public void SendCommand(byte deviceAddress, byte command, bool twice = false, byte bits = 16)
        {
            deviceAddress = AddressByte(deviceAddress);
            byte cmd;
            if (bits == 17)
            {
                cmd = 0x59; // Send DALI packet to device with 17 bits
            }
            else
            {
                cmd = 0x51; // Send DALI packet to device with 16 bits
            }
            if (twice) // Send the command twice
            {
                cmd |= (1 << 7);
            }

            var bytes = new byte[3] { cmd, deviceAddress, command };
            byte retcode = 0x00;
            SendRetry(DALI_RETRIES, bytes, ref retcode);
            // A reply[0] of 0x6C or 0x6B becomes the matching exception; any other code counts as
            // success.
            if (retcode == Constants.ERROR_MULTIPLE_RESPONSE)
            {
                throw new MultipleResponseException("Error: Multiple response");
            }
            else if (retcode == Constants.ERROR_NO_RESPONSE)
            {
                throw new NoResponseException("Error: No response");
            }
        }

        /// <summary>
        /// Uses the same frame as SendCommand but with query codes 0x55 (16 bits) or 0x5D (17 bits)
        /// and no send-twice option. Returns the last reply byte, e.g. reply {0x00, 0x2A} gives
        /// 0x2A, or 0 when the reply holds only its status byte.
        /// </summary>
        public byte SendQuery(byte deviceAddress, byte command, byte bits = 16)
        {
            deviceAddress = AddressByte(deviceAddress);
            byte cmd;
            if (bits == 17)
            {
                cmd = 0x5D; // Send DALI packet to device with 17 bits
            }
            else
            {
                cmd = 0x55; // Send DALI packet to device with 16 bits
            }
            byte result = 0;
            byte errorCode = 0;
            var bytes = new byte[3] { cmd, deviceAddress, command };
            result = SendRetry(DALI_RETRIES, bytes, ref errorCode);

            if (errorCode == Constants.ERROR_MULTIPLE_RESPONSE)
            {
                throw new MultipleResponseException("Error: Multiple response");
            }
            else if (errorCode == Constants.ERROR_NO_RESPONSE)
            {
                throw new NoResponseException("Error: No response");
            }
            return result;
        }

        // Send an extended command, e.g. commands 0xE0 ... 0xFF
        public void SendExtendedCommand(byte deviceAddress, byte deviceType, byte command, bool twice = false)
        {
            // ENABLE_DEVICE_TYPE goes out as a special command immediately before the extended
            // command it qualifies.
            SendCommand(Constants.ENABLE_DEVICE_TYPE, deviceType, false, 16);
            SendCommand(deviceAddress, command, twice);
        }

        // Send an extended query , e.g. commands 0xE0 ... 0xFF
        public byte SendExtendedQuery(byte deviceAddress, byte deviceType, byte command)
        {
            SendCommand(Constants.ENABLE_DEVICE_TYPE, deviceType);
            return SendQuery(deviceAddress, command);
        }


        /// <summary>
        /// Sends the frame and reads one reply per attempt, up to count attempts. A null reply or
        /// status 0x74 causes a resend, and any other status ends the loop and stays in errorCode.
        /// A Recv exception ends the loop at once. If every reply is null, errorCode keeps the
        /// caller's value and 0 is returned.
        /// </summary>
        private byte SendRetry(int count, byte[] bytes, ref byte errorCode)
        {
            byte[] reply = null;
            for (int i = 0; i < count; ++i)
            {
                m_activeAdapter.Send(bytes);
                try
                { 
                    reply = m_activeAdapter.Recv();
                } catch(Exception)
                {
                    throw;
                }
                if (reply != null)
                {
                    errorCode = reply[0];
                    if (errorCode != 0x74)
                    {
                        break;
                    }
                }     
            }
            // Still busy after the last try: the frame was never taken, so there is no answer.
            if (errorCode == 0x74)
            {
                throw new TimeoutException("Adapter busy");
            }
            // A reply of length 1 carries only status, so 0 is returned; longer replies give their
            // last byte.
            if (reply != null && reply.Length > 1)
            {
                return reply[reply.Length - 1];
            }
            else
            {
                return 0;
            }
        }
        #endregion

        /// <summary>
        /// Reads length bytes from bank starting at memoryAddress and shifts each into value most
        /// significant first, e.g. 0x01, 0x02, 0x03 give 0x010203. The loop index only counts, so
        /// addressing relies on DTR0 advancing after each read. More than 8 bytes would shift the
        /// first ones out of the long.
        /// </summary>
        public long ReadLong(byte deviceAddress, byte bank, byte memoryAddress, byte length)
        {
            long value = 0;
            SetDTR1(bank);
            SetDTR0(memoryAddress);
            for (int i = memoryAddress; i < memoryAddress + length; ++i)
            {
                byte b = SendQuery(deviceAddress, Constants.READ_MEMORY_LOCATION);
                value = (value << 8) | b;
            }
            return value;
        }

        #region Convert short-address to long-address and vice versa
        /// <summary>
        /// Maps short addresses 1–64 to the odd address byte 2n−1, e.g. 1→1 and 64→127; 255 passes
        /// through as broadcast, and every other value gives 0.
        /// </summary>
        public static byte ShortAddressToDeviceAddress(byte shortAddress)
        {
            if (shortAddress == 255)
            {
                return shortAddress; // Broadcast address 11111111
            }
            else if (shortAddress >= 1 && shortAddress <= 64)
            {
                return (byte)((shortAddress * 2) - 1);
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Inverse of ShortAddressToDeviceAddress for odd bytes, e.g. 127→64 and 1→1. Input is not
        /// range-checked, so 0 also gives 1 and 200 gives 101.
        /// </summary>
        public static byte DeviceAddressToShortAddress(byte deviceAddress)
        {
            if (deviceAddress == 255)
            {
                return deviceAddress; // Broadcast address 11111111
            }
            else
            {
                return (byte)((deviceAddress / 2) + 1);
            }
        }

        /// <summary>
        /// Probes short addresses 1–64 with QUERY_CONTROL_GEAR_PRESENT and collects every address
        /// whose query does not end in NoResponseException. A MultipleResponseException or
        /// TimeoutException aborts the whole scan.
        /// </summary>
        public byte[] ListDevices()
        {
            List<byte> retVal = new List<byte>();
            for (byte index = 1; index <= 64; ++index)
            {
                try
                {
                    SendQuery(ShortAddressToDeviceAddress(index), Constants.QUERY_CONTROL_GEAR_PRESENT);
                    retVal.Add(index);
                }
                catch (NoResponseException){}
            }
            return retVal.ToArray();
        }

        #endregion
        // Address in 0 - 63 range
        // DALI address byte are always odd, e.g. 1,3,5... 61,63,255
        private byte AddressByte(byte deviceAddress, bool directControl = false)
        {
            // Direct control clears bit 0 and commands set it, e.g. 0x0B becomes 0x0A for a direct
            // level, while 0x0A becomes 0x0B for a command.
            if (directControl)
            {
                return (byte)(deviceAddress & 0xFE);
            }
            return (byte)(deviceAddress | 1);
        }
    }
}
