/*
 * Exception that carries, alongside the message, the GTIN and driver software version that could
 * not be matched, for the catcher to report.
 */
using driver_config_common.src.Driver;
using System;

namespace Elvotra
{
    public class UnknownGTINException : ApplicationException
    {
        public long GTIN { get; }
        public DriverSoftwareVersion SwVersion { get; }
        public UnknownGTINException(string message, long gtin, DriverSoftwareVersion swVersion) : base(message)
        {
            this.GTIN = gtin;
            this.SwVersion = swVersion;
        }
    }
}
