/*
 * Turns the raw memory of an NFC tag into a driver identity. The factory hands out bootstrappers
 * that share one BootstrapParameterLoaderFactory. Each bootstrapper reads the two memory map
 * version bytes, asks that factory for a loader matched to the version, and lets the loader pull
 * named fields from the same buffer. A missing required field, or a buffer without driver memory,
 * gives null rather than an exception.
 */
using System.IO;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.ParameterMaps;
using NLog;

namespace driver_config_common.src.DriverInterfaces.NFC.Bootstrappers
{
    public class STBootstrapperFactory
    {
        private readonly BootstrapParameterLoaderFactory factory;

        public STBootstrapperFactory(BootstrapParameterLoaderFactory factory)
        {
            this.factory = factory;
        }

        public STBootstrapper Create()
        {
            return new STBootstrapper(factory);
        }
    }

    /// <summary>
    /// Reads a driver's identity from its tag: the memory map version where DALI has it (bank 1,
    /// 0x03 major, 0x04 minor), the rest where that version's bootstrap entries say.
    /// </summary>
    public class STBootstrapper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly BootstrapParameterLoaderFactory factory;

        public STBootstrapper(BootstrapParameterLoaderFactory factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Null when the buffer holds no driver memory or its map version has no bootstrap entries.
        /// </summary>
        public NFCIdentity ReadIdentity(NFCBuffer buffer)
        {
            try
            {
                // An InvalidDataException from any step inside this try, these reads included,
                // lands in the catch below and gives null.
                var versions = new MemMapVersions(buffer.ReadMemory(1, 3), buffer.ReadMemory(1, 4));
                BootstrapParameterLoader loader = factory.Create(versions);
                long? gtin = loader.Read(buffer, "gtin");
                long? serial = loader.Read(buffer, "serial");
                long? major = loader.Read(buffer, "swVersionMajor");
                long? minor = loader.Read(buffer, "swVersionMinor");
                // All four fields are needed to build an identity; if any read gives null, the tag
                // is logged and refused.
                if (gtin == null || serial == null || major == null || minor == null)
                {
                    logger.Info($"No bootstrap entries for memory map version {versions}, not an Elvotra tag");
                    return null;
                }
                // The two revisions are optional and stay null when absent; a product revision
                // value of 65 becomes the char 'A'.
                long? productRevision = loader.Read(buffer, "productRevision");
                long? hardwareRevision = loader.Read(buffer, "hardwareRevision");
                return new NFCIdentity
                {
                    Gtin = gtin.Value,
                    Serial = serial.Value,
                    SwVersion = new DriverSoftwareVersion((int)major.Value, (int)minor.Value, null),
                    MemMapVersions = versions,
                    ProductRevision = productRevision == null ? null : (char)productRevision.Value,
                    HardwareRevision = (uint?)hardwareRevision,
                };
            }
            catch (InvalidDataException e)
            {
                logger.Info(e, "Tag holds no driver memory");
                return null;
            }
        }
    }
}
