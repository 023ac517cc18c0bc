/*
 * Describes the action applied to one control: a required verb plus value fields for float,
 * integer, dropdown ID and table changes. Under Required.AllowNull each value key must appear in
 * the JSON but may hold null, which leaves that property null.
 */
using Newtonsoft.Json;
using System;

namespace FenviNor.ModConfig
{
    class ModConfigAction
    {
        [JsonProperty("verb", Required = Required.Always)]
        public Verb Verb { get; set; }

        [JsonProperty("float_value", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public Double? FloatValue { get; set; }

        [JsonProperty("integer_value", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public Int64? IntegerValue { get; set; }

        [JsonProperty("dropdown_decimal_id_value", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public Double? DropdownDecimalIdValue { get; set; }

        [JsonProperty("table_integer_changes", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public TableIntegerChanges? TableIntegerChanges { get; set; }

    }
}
