// Stand-in for the DALI bus adapter and its control gear (a device), not the product's code.
// These classes are the bus file: the JSON maps one to one onto them (names in camel case).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DaliBusSimulator
{
    public class SoftwareVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        // 16-bit revision
        public int Revision { get; set; }
    }

    public class Levels
    {
        public int Actual { get; set; } = 254;
        public int Min { get; set; } = 1;
        public int Max { get; set; } = 254;
        public int PowerOn { get; set; } = 254;
        public int SystemFailure { get; set; } = 254;
        public int PhysicalMinimum { get; set; } = 1;
    }

    // Colour temperature of a device type 8 gear, in mirek.
    public class Colour
    {
        public int TcMirek { get; set; } = 250;
        public int PhysicalCoolestMirek { get; set; } = 153;
        public int PhysicalWarmestMirek { get; set; } = 370;
        // The coolest and warmest limits; when absent they are the physical ones.
        public int? CoolestMirek { get; set; }
        public int? WarmestMirek { get; set; }
        // Answers of QUERY COLOUR TYPE FEATURES (0x02: colour temperature capable) and QUERY
        // EXTENDED VERSION NUMBER.
        public int TypeFeatures { get; set; } = 0x02;
        public int ExtendedVersion { get; set; } = 2;
    }

    // The LED part (device type 6, 62386-207) of a gear; a gear of device type 6 without it
    // answers with the defaults.
    public class Led
    {
        // 0 standard (logarithmic), 1 linear
        public int DimmingCurve { get; set; }
        // QUERY FAILURE STATUS bits: 0 short circuit, 1 open circuit, 5 thermal shutdown, ...
        public int FailureStatus { get; set; }
    }

    public class MemoryBank
    {
        public int Number { get; set; }
        // Number of locations; location 0 always holds size - 1 (the last accessible location).
        public int Size { get; set; }
        // Contents from location 0; missing locations are 0.
        public int[] Bytes { get; set; }

        public void Normalise()
        {
            if (Size <= 0)
            {
                Size = Bytes == null ? 3 : Math.Max(Bytes.Length, 3);
            }
            if (Size > 256)
            {
                Size = 256;
            }
            var bytes = new int[Size];
            if (Bytes != null)
            {
                Array.Copy(Bytes, bytes, Math.Min(Bytes.Length, Size));
            }
            bytes[0] = Size - 1;
            Bytes = bytes;
        }
    }

    public partial class Bus
    {
        // The adapter answers each frame this many times with the busy status before it takes it.
        public int BusyReplies { get; set; }
        // Seed for the random addresses; when absent every run differs.
        public int? Seed { get; set; }
        public List<ControlGear> Gear { get; set; } = new List<ControlGear>();

        static JsonSerializerSettings Settings()
        {
            var settings = new JsonSerializerSettings();
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.Formatting = Formatting.Indented;
            return settings;
        }

        public static Bus FromJson(string json)
        {
            var bus = JsonConvert.DeserializeObject<Bus>(json, Settings());
            if (bus.Gear == null)
            {
                bus.Gear = new List<ControlGear>();
            }
            bus.Prepare();
            return bus;
        }

        public static Bus Load(string path)
        {
            return FromJson(File.ReadAllText(path));
        }

        public string ToJson()
        {
            // A short address of null is meaningful ("none"), so it is written out as null.
            var settings = Settings();
            settings.NullValueHandling = NullValueHandling.Include;
            return JsonConvert.SerializeObject(this, settings);
        }

        public void Save(string path)
        {
            // Written beside the target and moved over it, so a reader never sees half a file.
            string temp = path + ".tmp";
            File.WriteAllText(temp, ToJson());
            File.Move(temp, path, true);
        }
    }
}
