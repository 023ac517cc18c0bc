/*
 * Parses and formats driver software versions made of two or three dot-separated integers.
 * ToString writes the same form back, so "1.2.300" round-trips and a two-part version keeps
 * Extended null.
 */
using System;

namespace driver_config_common.src.Driver
{
    /// <summary>
    /// Software version of a driver: major.minor, with an optional extended part
    /// ("1.2" or "1.2.300").
    /// </summary>
    public class DriverSoftwareVersion
    {
        public int Major { get; }
        public int Minor { get; }
        public int? Extended { get; }

        public DriverSoftwareVersion(string version)
        {
            string[] parts = version.Split('.');
            if (parts.Length != 2 && parts.Length != 3)
            {
                throw new FormatException($"Software version \"{version}\" is not major.minor or major.minor.extended");
            }
            // int.Parse throws FormatException for a part like "x" and OverflowException for one
            // too large for int. Leading zeros are lost, so "01.2" prints as "1.2".
            Major = int.Parse(parts[0]);
            Minor = int.Parse(parts[1]);
            if (parts.Length == 3)
            {
                Extended = int.Parse(parts[2]);
            }
        }

        /// <summary>
        /// The parts are taken without range checks.
        /// </summary>
        public DriverSoftwareVersion(int major, int minor, int? extended)
        {
            Major = major;
            Minor = minor;
            Extended = extended;
        }

        public override string ToString()
        {
            if (Extended.HasValue)
            {
                return $"{Major}.{Minor}.{Extended.Value}";
            }
            return $"{Major}.{Minor}";
        }
    }
}
