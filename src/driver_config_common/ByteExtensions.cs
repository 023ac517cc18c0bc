namespace driver_config_common
{
    public static class ByteExtensions
    {
        /// <summary>
        /// Two upper-case hex digits, e.g. "0A".
        /// </summary>
        public static string ToHexString(this byte value)
        {
            return value.ToString("X2");
        }
    }
}
