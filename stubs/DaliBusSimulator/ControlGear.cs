// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// One simulated control gear: its stored state (the bus file) and how it reacts to forward frames,
// following the DALI control gear rules (IEC 62386-102, device type 8 from 62386-209).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DaliBusSimulator
{
    // A forward frame as the gear sees it.
    public class Frame
    {
        public bool Bits17;
        public bool Twice;
        public byte Address;
        public byte Data;

        public Frame(bool bits17, bool twice, byte address, byte data)
        {
            Bits17 = bits17;
            Twice = twice;
            Address = address;
            Data = data;
        }
    }

    public class ControlGear
    {
        public const int NoAnswer = -1;
        const int Yes = 0xFF;
        const int Mask = 0xFF;

        public long Gtin { get; set; }
        public long Serial { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; } = new SoftwareVersion();
        public int DaliVersion { get; set; } = 2;
        // 0..63, or null when the gear has none
        public int? ShortAddress { get; set; }
        // 24-bit
        public int? RandomAddress { get; set; }
        public int DeviceType { get; set; } = 6;
        // A mute gear takes every frame but answers no query.
        public bool Mute { get; set; }
        public List<MemoryBank> Banks { get; set; } = new List<MemoryBank>();
        // 256 bytes each; a gear without E2 ignores 17-bit frames.
        public int[] E2 { get; set; }
        public int[] Ram { get; set; }
        public Levels Levels { get; set; } = new Levels();
        // Only for device type 8
        public Colour Colour { get; set; }
        // Device type 6 answers; a gear of another type that has it answers them too.
        public Led Led { get; set; }

        // Volatile state, not part of the bus file
        [JsonIgnore] public byte Dtr0;
        [JsonIgnore] public byte Dtr1;
        [JsonIgnore] public byte Dtr2;
        [JsonIgnore] public bool Initialised;
        [JsonIgnore] public bool Withdrawn;
        [JsonIgnore] public int SearchAddress = 0xFFFFFF;
        [JsonIgnore] public bool WriteEnabled;
        [JsonIgnore] public int EnabledDeviceType = -1;
        [JsonIgnore] public int? TemporaryTcMirek;
        [JsonIgnore] public bool E2Armed;
        [JsonIgnore] public bool E2WriteEnabled;

        MemoryBank _bank0;
        Random _random;

        // Fills what the bus file may leave out: bank 0, the random address, E2/RAM sizes.
        public void Prepare(Random random)
        {
            _random = random;
            if (Levels == null)
            {
                Levels = new Levels();
            }
            if (SoftwareVersion == null)
            {
                SoftwareVersion = new SoftwareVersion();
            }
            if (Banks == null)
            {
                Banks = new List<MemoryBank>();
            }
            foreach (var bank in Banks)
            {
                bank.Normalise();
            }
            if (RandomAddress == null)
            {
                RandomAddress = _random.Next(0, 0xFFFFFF);
            }
            E2 = Pad256(E2);
            Ram = E2 == null ? Pad256(Ram) : Pad256(Ram ?? new int[0]);
            _bank0 = Banks.Find(b => b.Number == 0) ?? GenerateBank0();
        }

        static int[] Pad256(int[] bytes)
        {
            if (bytes == null || bytes.Length == 256)
            {
                return bytes;
            }
            var padded = new int[256];
            Array.Copy(bytes, padded, Math.Min(bytes.Length, 256));
            return padded;
        }

        // Bank 0 from GTIN, serial and software version. DALI-1 keeps the serial at 0x0B and the
        // revision at 0x0F and ends before 0x80; DALI-2 keeps the serial at 0x0F and the revision
        // at 0x80.
        MemoryBank GenerateBank0()
        {
            var bank = new MemoryBank();
            bank.Number = 0;
            bank.Size = DaliVersion == 1 ? 0x1B : 0x82;
            bank.Normalise();
            int lastBank = 0;
            foreach (var b in Banks)
            {
                lastBank = Math.Max(lastBank, b.Number);
            }
            bank.Bytes[0x02] = lastBank;
            for (int i = 0; i < 6; i++)
            {
                bank.Bytes[0x03 + i] = (int)((Gtin >> (8 * (5 - i))) & 0xFF);
            }
            bank.Bytes[0x09] = SoftwareVersion.Major & 0xFF;
            bank.Bytes[0x0A] = SoftwareVersion.Minor & 0xFF;
            int serialAt = DaliVersion == 1 ? 0x0B : 0x0F;
            for (int i = 0; i < 4; i++)
            {
                bank.Bytes[serialAt + i] = (int)((Serial >> (8 * (3 - i))) & 0xFF);
            }
            int revisionAt = DaliVersion == 1 ? 0x0F : 0x80;
            bank.Bytes[revisionAt] = SoftwareVersion.Revision & 0xFF;
            bank.Bytes[revisionAt + 1] = (SoftwareVersion.Revision >> 8) & 0xFF;
            return bank;
        }

        public MemoryBank GetBank(int number)
        {
            if (number == 0)
            {
                return _bank0;
            }
            return Banks.Find(b => b.Number == number);
        }

        // Takes one frame; returns the backward frame this gear sends, or NoAnswer.
        public int Receive(Frame frame)
        {
            int answer = frame.Bits17 ? Receive17(frame) : Receive16(frame);
            return Mute ? NoAnswer : answer;
        }

        int Receive17(Frame frame)
        {
            if (E2 == null)
            {
                return NoAnswer;
            }
            if (frame.Address == 0xC3)
            {
                // Data of an enabled E2 write
                if (E2WriteEnabled)
                {
                    E2[Dtr0] = frame.Data;
                    E2WriteEnabled = false;
                }
                return NoAnswer;
            }
            if (!AcceptsCommand(frame.Address))
            {
                return NoAnswer;
            }
            switch (frame.Data)
            {
                case 0xE5:
                    E2Armed = true;
                    E2WriteEnabled = false;
                    return Yes;
                case 0x9A:
                    return E2Armed ? E2[Dtr0] : NoAnswer;
                case 0x9B:
                    return E2Armed ? Ram[Dtr0] : NoAnswer;
                case 0x84:
                    E2WriteEnabled = E2Armed;
                    return NoAnswer;
            }
            return NoAnswer;
        }

        bool IsSpecial(byte address)
        {
            return address >= 0xA1 && address <= 0xCB && (address & 0x01) == 0x01;
        }

        bool AcceptsCommand(byte address)
        {
            if (address == 0xFF)
            {
                return true;
            }
            if (address == 0xFD)
            {
                return ShortAddress == null;
            }
            if ((address & 0x81) == 0x01)
            {
                return ShortAddress == (address >> 1);
            }
            return false;
        }

        bool AcceptsArcPower(byte address)
        {
            if (address == 0xFE)
            {
                return true;
            }
            if (address == 0xFC)
            {
                return ShortAddress == null;
            }
            if ((address & 0x81) == 0x00)
            {
                return ShortAddress == (address >> 1);
            }
            return false;
        }

        int Receive16(Frame frame)
        {
            // ENABLE DEVICE TYPE holds for the next frame only.
            int enabledType = EnabledDeviceType;
            EnabledDeviceType = -1;
            byte address = frame.Address;
            byte data = frame.Data;

            if (IsSpecial(address))
            {
                return Special(frame);
            }
            if (AcceptsArcPower(address))
            {
                EndWriteAccess();
                if (data != 0xFF)
                {
                    SetActualLevel(data);
                }
                return NoAnswer;
            }
            if (!AcceptsCommand(address))
            {
                return NoAnswer;
            }
            EndWriteAccess();
            if (data >= 0xE0)
            {
                if (enabledType == 6 && (DeviceType == 6 || Led != null))
                {
                    return ExtendedLed(frame, Led ?? new Led());
                }
                return enabledType == DeviceType ? Extended(frame) : NoAnswer;
            }
            return Command(frame);
        }

        // Any frame other than a DTR or memory write the gear takes ends an enabled memory write
        // and an armed E2 access.
        void EndWriteAccess()
        {
            WriteEnabled = false;
            E2Armed = false;
            E2WriteEnabled = false;
        }

        void SetActualLevel(int level)
        {
            if (level != 0)
            {
                level = Math.Max(Levels.Min, Math.Min(Levels.Max, level));
            }
            Levels.Actual = level;
            // A level change after a temporary colour applies it.
            Activate();
        }

        void Activate()
        {
            if (TemporaryTcMirek.HasValue && Colour != null)
            {
                int coolest = Colour.CoolestMirek ?? Colour.PhysicalCoolestMirek;
                int warmest = Colour.WarmestMirek ?? Colour.PhysicalWarmestMirek;
                Colour.TcMirek = Math.Max(coolest, Math.Min(warmest, TemporaryTcMirek.Value));
            }
            TemporaryTcMirek = null;
        }

        int Special(Frame frame)
        {
            byte data = frame.Data;
            if (frame.Address != 0xA3 && frame.Address != 0xC3 && frame.Address != 0xC5 &&
                frame.Address != 0xC7)
            {
                WriteEnabled = false;
            }
            switch (frame.Address)
            {
                case 0xA1: // TERMINATE
                    Initialised = false;
                    Withdrawn = false;
                    return NoAnswer;
                case 0xA3: // DTR0
                    Dtr0 = data;
                    return NoAnswer;
                case 0xA5: // INITIALISE
                    if (frame.Twice && (data == 0x00 || (data == 0xFF && ShortAddress == null) ||
                        ((data & 0x81) == 0x01 && ShortAddress == (data >> 1))))
                    {
                        Initialised = true;
                        Withdrawn = false;
                    }
                    return NoAnswer;
                case 0xA7: // RANDOMISE
                    if (frame.Twice && Initialised)
                    {
                        RandomAddress = _random.Next(0, 0xFFFFFF);
                    }
                    return NoAnswer;
                case 0xA9: // COMPARE
                    return Initialised && !Withdrawn && RandomAddress <= SearchAddress ? Yes : NoAnswer;
                case 0xAB: // WITHDRAW
                    if (Initialised && RandomAddress == SearchAddress)
                    {
                        Withdrawn = true;
                    }
                    return NoAnswer;
                case 0xB1: // SEARCHADDRH
                    SearchAddress = (SearchAddress & 0x00FFFF) | (data << 16);
                    return NoAnswer;
                case 0xB3: // SEARCHADDRM
                    SearchAddress = (SearchAddress & 0xFF00FF) | (data << 8);
                    return NoAnswer;
                case 0xB5: // SEARCHADDRL
                    SearchAddress = (SearchAddress & 0xFFFF00) | data;
                    return NoAnswer;
                case 0xB7: // PROGRAM SHORT ADDRESS
                    if (Initialised && RandomAddress == SearchAddress)
                    {
                        if (data == 0xFF)
                        {
                            ShortAddress = null;
                        }
                        else if ((data & 0x81) == 0x01)
                        {
                            ShortAddress = data >> 1;
                        }
                    }
                    return NoAnswer;
                case 0xB9: // VERIFY SHORT ADDRESS
                    return Initialised && (data & 0x81) == 0x01 && ShortAddress == (data >> 1) ? Yes : NoAnswer;
                case 0xBB: // QUERY SHORT ADDRESS
                    if (Initialised && !Withdrawn && RandomAddress == SearchAddress)
                    {
                        return ShortAddress == null ? Mask : (ShortAddress.Value << 1) | 0x01;
                    }
                    return NoAnswer;
                case 0xC1: // ENABLE DEVICE TYPE
                    EnabledDeviceType = data;
                    return NoAnswer;
                case 0xC3: // DTR1
                    Dtr1 = data;
                    return NoAnswer;
                case 0xC5: // DTR2
                    Dtr2 = data;
                    return NoAnswer;
                case 0xC7: // WRITE MEMORY LOCATION
                    return WriteMemoryLocation(data) ? data : NoAnswer;
            }
            return NoAnswer;
        }

        // Writes DTR1 bank / DTR0 location when writing is enabled, then advances DTR0. Bank 0 is
        // read-only, so are locations 0 and 1; other banks take writes only while their lock
        // byte (location 2) is 0x55, except to the lock byte itself.
        bool WriteMemoryLocation(byte data)
        {
            if (!WriteEnabled)
            {
                return false;
            }
            var bank = GetBank(Dtr1);
            if (bank == null || Dtr0 > bank.Size - 1)
            {
                return false;
            }
            bool written = false;
            if (bank.Number != 0 && Dtr0 >= 0x02 && (Dtr0 == 0x02 || bank.Bytes[0x02] == 0x55))
            {
                bank.Bytes[Dtr0] = data;
                written = true;
            }
            if (Dtr0 < 0xFF)
            {
                Dtr0++;
            }
            return written;
        }

        int Command(Frame frame)
        {
            switch (frame.Data)
            {
                case 0x00: // OFF
                    Levels.Actual = 0;
                    Activate();
                    return NoAnswer;
                case 0x05: // RECALL MAX LEVEL
                    SetActualLevel(Levels.Max);
                    return NoAnswer;
                case 0x06: // RECALL MIN LEVEL
                    SetActualLevel(Levels.Min);
                    return NoAnswer;
                case 0x2A: // SET MAX LEVEL
                    if (frame.Twice)
                    {
                        Levels.Max = Math.Max(Levels.Min, Math.Min(0xFE, (int)Dtr0));
                        Levels.Actual = Math.Min(Levels.Actual, Levels.Max);
                    }
                    return NoAnswer;
                case 0x2B: // SET MIN LEVEL
                    if (frame.Twice)
                    {
                        Levels.Min = Math.Min(Levels.Max, Math.Max(Levels.PhysicalMinimum, (int)Dtr0));
                        if (Levels.Actual != 0)
                        {
                            Levels.Actual = Math.Max(Levels.Actual, Levels.Min);
                        }
                    }
                    return NoAnswer;
                case 0x2C: // SET SYSTEM FAILURE LEVEL
                    if (frame.Twice)
                    {
                        Levels.SystemFailure = Dtr0;
                    }
                    return NoAnswer;
                case 0x2D: // SET POWER ON LEVEL
                    if (frame.Twice)
                    {
                        Levels.PowerOn = Dtr0;
                    }
                    return NoAnswer;
                case 0x80: // SET SHORT ADDRESS
                    if (frame.Twice)
                    {
                        if (Dtr0 == 0xFF)
                        {
                            ShortAddress = null;
                        }
                        else if ((Dtr0 & 0x81) == 0x01)
                        {
                            ShortAddress = Dtr0 >> 1;
                        }
                    }
                    return NoAnswer;
                case 0x81: // ENABLE WRITE MEMORY
                    if (frame.Twice)
                    {
                        WriteEnabled = true;
                    }
                    return NoAnswer;
                case 0x90: // QUERY STATUS
                    return (Levels.Actual > 0 ? 0x04 : 0x00) | (ShortAddress == null ? 0x40 : 0x00);
                case 0x91: // QUERY CONTROL GEAR PRESENT
                    return Yes;
                case 0x96: // QUERY MISSING SHORT ADDRESS
                    return ShortAddress == null ? Yes : NoAnswer;
                case 0x98: // QUERY CONTENT DTR0
                    return Dtr0;
                case 0x99: // QUERY DEVICE TYPE
                    return DeviceType;
                case 0x9A: // QUERY PHYSICAL MINIMUM
                    return Levels.PhysicalMinimum;
                case 0x9C: // QUERY CONTENT DTR1
                    return Dtr1;
                case 0x9D: // QUERY CONTENT DTR2
                    return Dtr2;
                case 0xA0: // QUERY ACTUAL LEVEL
                    return Levels.Actual;
                case 0xA1: // QUERY MAX LEVEL
                    return Levels.Max;
                case 0xA2: // QUERY MIN LEVEL
                    return Levels.Min;
                case 0xA3: // QUERY POWER ON LEVEL
                    return Levels.PowerOn;
                case 0xA4: // QUERY SYSTEM FAILURE LEVEL
                    return Levels.SystemFailure;
                case 0xC5: // READ MEMORY LOCATION
                    return ReadMemoryLocation();
            }
            return NoAnswer;
        }

        int ReadMemoryLocation()
        {
            var bank = GetBank(Dtr1);
            if (bank == null || Dtr0 > bank.Size - 1)
            {
                return NoAnswer;
            }
            int value = bank.Bytes[Dtr0];
            if (Dtr0 < 0xFF)
            {
                Dtr0++;
            }
            return value;
        }

        // Device type 6 queries; they reach here only right after ENABLE DEVICE TYPE 6.
        static int ExtendedLed(Frame frame, Led led)
        {
            switch (frame.Data)
            {
                case 0xEE: // QUERY DIMMING CURVE
                    return led.DimmingCurve;
                case 0xF1: // QUERY FAILURE STATUS
                    return led.FailureStatus;
            }
            return NoAnswer;
        }

        // Device type 8 commands; they reach here only right after ENABLE DEVICE TYPE 8.
        int Extended(Frame frame)
        {
            if (Colour == null)
            {
                return NoAnswer;
            }
            switch (frame.Data)
            {
                case 0xE2: // ACTIVATE
                    Activate();
                    return NoAnswer;
                case 0xE7: // SET TEMPORARY COLOUR TEMPERATURE
                    TemporaryTcMirek = (Dtr1 << 8) | Dtr0;
                    return NoAnswer;
                case 0xF9: // QUERY COLOUR TYPE FEATURES
                    return Colour.TypeFeatures;
                case 0xFA: // QUERY COLOUR VALUE
                    return QueryColourValue();
                case 0xFF: // QUERY EXTENDED VERSION NUMBER
                    return Colour.ExtendedVersion;
            }
            return NoAnswer;
        }

        // The value goes to DTR1 (high) and DTR0 (low); the answer is the high byte.
        int QueryColourValue()
        {
            int value;
            switch (Dtr0)
            {
                case 0x02:
                    value = Colour.TcMirek;
                    break;
                case 0x80:
                    value = Colour.CoolestMirek ?? Colour.PhysicalCoolestMirek;
                    break;
                case 0x81:
                    value = Colour.PhysicalCoolestMirek;
                    break;
                case 0x82:
                    value = Colour.WarmestMirek ?? Colour.PhysicalWarmestMirek;
                    break;
                case 0x83:
                    value = Colour.PhysicalWarmestMirek;
                    break;
                default:
                    value = 0xFFFF;
                    break;
            }
            Dtr1 = (byte)(value >> 8);
            Dtr0 = (byte)(value & 0xFF);
            return Dtr1;
        }
    }
}
