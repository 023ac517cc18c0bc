using System.Reflection;

namespace driver_config_common.src.Driver.IO
{
    /// <summary>
    /// DALI command and selector values that scripts may name instead of a number. Several names
    /// share a value (DTR0 and QUERY_POWER_ON_LEVEL are both 0xA3).
    /// </summary>
    public static class DaliCommandConstants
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
        public const byte REPORT_COLOUR_TEMPERATURE_TC = 0xE2;
        public const byte COLOUR_TEMPERATURE_TC_PHYSICAL_COOLEST = 0x81;
        public const byte COLOUR_TEMPERATURE_TC_PHYSICAL_WARMEST = 0x83;
        public const byte TY_PRIMARY_N_0 = 0x42;
        public const byte TY_PRIMARY_N_1 = 0x45;

        /// <summary>
        /// The value of the constant called name, or null when there is none.
        /// </summary>
        public static byte? GetCommandByName(string name)
        {
            FieldInfo field = typeof(DaliCommandConstants).GetField(name, BindingFlags.Static | BindingFlags.Public);
            if (field == null || field.FieldType != typeof(byte))
            {
                return null;
            }
            return (byte)field.GetValue(null);
        }
    }
}
