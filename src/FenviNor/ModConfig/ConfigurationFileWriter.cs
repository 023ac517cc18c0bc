/*
 * Wraps the patched parameters, together with the GTIN and software version, into a Configuration
 * and writes it to the output path fixed at construction. Any exception raised while writing is
 * logged, shown along with the path, and returned as ERROR_WRITE_TO_FILE; null means success.
 */
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using System.Collections.Generic;

namespace FenviNor.ModConfig
{
    using FeaturegroupInstanceConfig = Dictionary<GroupInstance, IInstanceConfig>;
    using NLog;

    internal class ConfigurationFileWriter : IConfigurationFileWriter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string outputFileName;
        private readonly IColoredConsole console;

        public ConfigurationFileWriter(string outputFileName, IColoredConsole console)
        {
            this.outputFileName = outputFileName;
            this.console = console;
        }

        public ProgramReturnCodes? Write(long gtin, DriverSoftwareVersion swVersion, Dictionary<DriverMode, FeaturegroupInstanceConfig> parameters)
        {
            logger.Debug("Writing output file");

            // Only the write itself is guarded, so an exception thrown while building the
            // Configuration propagates to the caller.
            var cfg = new Configuration(gtin, swVersion, parameters);
            try
            {
                cfg.WriteToFile(this.outputFileName);
            }
            catch (System.Exception e)
            {
                logger.Error(e);
                this.console.WriteLine(e.Message, ConsoleSeverity.ERROR);
                this.console.WriteLine("Writing to path " + this.outputFileName + " failed");
                return ProgramReturnCodes.ERROR_WRITE_TO_FILE;
            }

            this.console.WriteLine("File " + this.outputFileName + " successfully written");
            // Null, not SUCCESS, signals success here, in line with the optional return codes of
            // the other steps.
            return null;
        }
    }
}
