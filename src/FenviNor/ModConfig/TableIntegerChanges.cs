/*
 * Cell changes for a table of one type, given as two-switch or three-switch entries. Under
 * Required.AllowNull both list keys must appear in the JSON, but either may be null.
 */
using Newtonsoft.Json;

namespace FenviNor.ModConfig
{
    class TableIntegerChanges
    {
        [JsonProperty("type", Required = Required.Always)]
        public TableIntegerType TableIntegerType { get; set; }

        [JsonProperty("ds_2_changes", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DualDipswitchTableControlChange[]? DualDSChanges { get; set; }

        [JsonProperty("ds_3_changes", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public TripleDipswitchTableControlChange[]? TripleDSChanges { get; set; }
    }
}
