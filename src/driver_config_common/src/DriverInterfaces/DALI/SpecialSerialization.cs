/*
 * Serializes any object to indented JSON with Json.NET. A write-only converter turns every byte
 * array into a bracketed list of its decimal values instead of the default base64 string.
 */
using System;
using Newtonsoft.Json;

namespace driver_config_common.src.DriverInterfaces.DALI
{
    /// <summary>
    /// Indented JSON in which byte arrays are lists of numbers, one line each, rather than base64.
    /// </summary>
    public static class SpecialSerialization
    {
        public static string ToFriendlyJson(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented, new ByteArrayConverter());
        }

        private class ByteArrayConverter : JsonConverter<byte[]>
        {
            public override void WriteJson(JsonWriter writer, byte[] value, JsonSerializer serializer)
            {
                // WriteRawValue inserts the text as it stands, so a byte array stays on one line
                // even inside indented output, e.g. [1, 2, 255].
                writer.WriteRawValue("[" + string.Join(", ", value) + "]");
            }

            public override bool CanRead => false;

            public override byte[] ReadJson(JsonReader reader, Type objectType, byte[] existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException("Only writes");
            }
        }
    }
}
