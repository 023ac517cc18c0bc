using System.Collections.Generic;
using System.IO;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// The whole memory of a tag: the driver's memory banks one after the other from bank 0, each
    /// laid out as the DALI memory bank (location 0 its last location; bank 0 location 2 the last
    /// bank). Writes change the buffer only; the original stays as read.
    /// </summary>
    public class NFCBuffer : IMemoryBanks
    {
        private readonly List<byte> original;
        private readonly List<byte> buffer;

        public NFCBuffer(List<byte> bytes)
        {
            original = new List<byte>(bytes);
            buffer = new List<byte>(bytes);
        }

        public List<byte> GetFullOriginalBuffer()
        {
            return new List<byte>(original);
        }

        public List<byte> GetFullBuffer()
        {
            return new List<byte>(buffer);
        }

        public byte ReadMemory(byte bank, byte location)
        {
            return buffer[Offset(bank, location)];
        }

        public ushort ReadMemory16(byte bank, byte location)
        {
            return (ushort)(ReadMemory(bank, location) | ReadMemory(bank, (byte)(location + 1)) << 8);
        }

        public void WriteMemory(byte bank, byte location, byte data)
        {
            buffer[Offset(bank, location)] = data;
        }

        public void WriteMemory16(byte bank, byte location, ushort data)
        {
            WriteMemory(bank, location, (byte)data);
            WriteMemory(bank, (byte)(location + 1), (byte)(data >> 8));
        }

        /// <summary>
        /// Throws InvalidDataException when the bank or location is not on the tag.
        /// </summary>
        private int Offset(byte bank, byte location)
        {
            if (buffer.Count < 3 || buffer[0] < 2 || bank > buffer[2])
            {
                throw new InvalidDataException($"Memory bank {bank} is not on the tag");
            }
            int start = 0;
            for (int b = 0; b < bank && start < buffer.Count; b++)
            {
                start += buffer[start] + 1;
            }
            if (start >= buffer.Count || location > buffer[start] || start + location >= buffer.Count)
            {
                throw new InvalidDataException($"Location {location} of memory bank {bank} is not on the tag");
            }
            return start + location;
        }
    }
}
