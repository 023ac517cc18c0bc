/*
 * Holds one entry of a three-switch table change: three switch values and the current value. All
 * four keys are required, or deserialization fails.
 */
using Newtonsoft.Json;

namespace FenviNor.ModConfig
{
    class TripleDipswitchTableControlChange
    {
        [JsonProperty("sw1", Required = Required.Always)]
        public uint Sw1 { get; set; }

        [JsonProperty("sw2", Required = Required.Always)]
        public uint Sw2 { get; set; }

        [JsonProperty("sw3", Required = Required.Always)]
        public uint Sw3 { get; set; }

        [JsonProperty("current", Required = Required.Always)]
        public uint Current { get; set; }
    }
}
