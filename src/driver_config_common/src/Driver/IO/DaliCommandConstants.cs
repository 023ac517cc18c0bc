/*
 * Lists DALI command bytes as public byte constants and finds one by its name through reflection,
 * so a script step can name a command instead of giving its number. Because the lookup reads the
 * fields, a constant added here can be found by name at once. Names match exactly and are
 * case-sensitive.
 */
using System.Reflection;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// DALI command values that scripts may name instead of a number, and that the DALI classes
    /// send. Several names share a value (DTR0 and QUERY_POWER_ON_LEVEL are both 0xA3).
    /// </summary>
    public static class DaliCommandConstants
    {
        public const byte IDENTIFY_DEVICE = 0x25;
        public const byte SET_MAX_LEVEL = 0x2A;
        public const byte SET_MIN_LEVEL = 0x2B;
        public const byte SET_SYSTEM_FAILURE_LEVEL = 0x2C;
        public const byte SET_POWER_ON_LEVEL = 0x2D;
        public const byte QUERY_MAX_LEVEL = 0xA1;
        public const byte QUERY_MIN_LEVEL = 0xA2;
        public const byte SET_SHORT_ADDRESS = 0x80;
        public const byte ENABLE_WRITE_MEMORY = 0x81;
        public const byte QUERY_STATUS = 0x90;
        public const byte QUERY_ACTUAL_LEVEL = 0xA0;
        /// <summary>
        /// Pairs of names share a byte: QUERY_MAX_LEVEL and TERMINATE are both 0xA1, and
        /// QUERY_POWER_ON_LEVEL and DTR0 are both 0xA3. Lookup by either name gives the same byte,
        /// and nothing maps a byte back to a name.
        /// </summary>
        public const byte QUERY_POWER_ON_LEVEL = 0xA3;
        public const byte QUERY_SYSTEM_FAILURE_LEVEL = 0xA4;
        public const byte DTR0 = 0xA3;
        public const byte DTR1 = 0xC3;
        public const byte QUERY_CONTENT_DTR0 = 0x98;
        public const byte QUERY_CONTENT_DTR1 = 0x9C;
        public const byte READ_MEMORY_LOCATION = 0xC5;
        public const byte ENABLE_DEVICE_TYPE = 0xC1;
        public const byte QUERY_CONTROL_GEAR_PRESENT = 0x91;
        public const byte QUERY_MISSING_SHORT_ADDRESS = 0x96;
        public const byte WRITE_MEMORY_LOCATION = 0xC7;
        public const byte SEARCHADDRH = 0xB1;
        public const byte SEARCHADDRM = 0xB3;
        public const byte SEARCHADDRL = 0xB5;
        public const byte INITIALISE = 0xA5;
        public const byte RANDOMISE = 0xA7;
        public const byte COMPARE = 0xA9;
        public const byte WITHDRAW = 0xAB;
        public const byte TERMINATE = 0xA1;
        public const byte PROGRAM_SHORT_ADDRESS = 0xB7;
        public const byte QUERY_PHYSICAL_MINIMUM = 0x9A;
        public const byte SET_TEMPORARY_COLOUR_TEMPERATURE = 0xE7;
        public const byte QUERY_FAILURE_STATUS = 0xF1;
        public const byte QUERY_COLOUR_TYPE_FEATURES = 0xF9;
        public const byte QUERY_COLOUR_VALUE = 0xFA;
        public const byte ACTIVATE = 0xE2;

        /// <summary>
        /// The value of the constant called name, or null when there is none.
        /// </summary>
        public static byte? GetCommandByName(string name)
        {
            // The match is exact and case-sensitive, so "SET_MAX_LEVEL" finds 0x2A and
            // "set_max_level" finds nothing.
            FieldInfo field = typeof(DaliCommandConstants).GetField(name, BindingFlags.Static | BindingFlags.Public);
            // Limits the lookup to byte fields; every field of this class is one.
            if (field == null || field.FieldType != typeof(byte))
            {
                return null;
            }
            // A static field is read with a null instance.
            return (byte)field.GetValue(null);
        }
    }
}
