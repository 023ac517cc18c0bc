/*
 * Loads everything a modification run needs: the internal file store, the base configuration with
 * its product description, and the modification config file. LoadFiles runs these steps in a fixed
 * order, because the factories build the parameter UI builder, product description provider,
 * transaction info store and main config loader from the store once it is loaded. Each failure is
 * printed to the console and mapped to a ProgramReturnCodes value with a null payload. On success
 * the code is null, and the tuple carries the base load result, the change list, the transaction
 * store and the UI builder.
 */
using driver_config_common;
using driver_config_common.src;
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.IO;
using FenviNor.ModConfig;
using NLog;
using System;
using System.Collections.Generic;

namespace FenviNor.ModConfig
{
    class FileLoader : IFileLoader
    {
        /// <summary>
        /// Bundle of what LoadConfig read from the base configuration: gtin and software version as
        /// parsed from it, the per-mode parameter map, and the product description found for that
        /// pair.
        /// </summary>
        internal readonly struct ConfigLoadResult
        {
            public readonly Int64 gtin;
            public readonly DriverSoftwareVersion swVersion;
            public readonly Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> parameters;
            public readonly ProductDescription productDescription;
            public ConfigLoadResult(Int64 gtin, DriverSoftwareVersion swVersion, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> parameters, ProductDescription productDescription)
            {
                this.gtin = gtin;
                this.swVersion = swVersion;
                this.parameters = parameters;
                this.productDescription = productDescription;
            }
        }

        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string baseConfigPath;
        private readonly string modConfigPath;

        private readonly IFileObjectStore fileObjectStore;
        private readonly IFileObjectDependentFactory fileDependentFactory;
        private readonly IHDCFileObjectDependentFactory peltatiaFileDependentFactory;
        private readonly IParser parser;
        private readonly IColoredConsole console;


        public FileLoader(string baseConfigPath, string modConfigPath, IFileObjectStore fileObjectStore, IFileObjectDependentFactory fileDependentFactory, IHDCFileObjectDependentFactory peltatiaFileDependentFactory, IParser parser, IColoredConsole console)
        {
            this.baseConfigPath = baseConfigPath;
            this.modConfigPath = modConfigPath;
            this.fileObjectStore = fileObjectStore;
            this.fileDependentFactory = fileDependentFactory;
            this.peltatiaFileDependentFactory = peltatiaFileDependentFactory;
            this.parser = parser;
            this.console = console;
        }
        /// <summary>
        /// Exactly one element of the result is meant to be used: a non-null return code signals
        /// failure and comes with a null payload. Callers must check the first element before
        /// touching the second.
        /// </summary>
        public (ProgramReturnCodes?, (ConfigLoadResult, List<ModConfigChange>, IFeaturegroupTransactionInfoStore, IParameterUIBuilder)?) LoadFiles()
        {
            // Checked before any file access, so a missing path stops the run with
            // ERROR_ILLEGAL_ARGUMENT before the store is loaded.
            var nullConfigError = baseConfigPath == null || modConfigPath == null;
            if (nullConfigError)
            {
                console.WriteLine("Null configuration path encountered", ConsoleSeverity.Error);
                return (ProgramReturnCodes.ERROR_ILLEGAL_ARGUMENT, null);
            }

            // The store must load first, because the lines below read
            // fileObjectStore.deviceDescriptions and pass the store to the factories. Any
            // exception here is logged and reported as ERROR_UNKNOWN.
            try
            {
                fileObjectStore.LoadFiles();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                console.WriteLine("Failed to load internal configuration. Please reinstall the application", ConsoleSeverity.Error);
                return (ProgramReturnCodes.ERROR_UNKNOWN, null);
            }

            AvailableModeCalculator modeCalculator = new AvailableModeCalculator();
            var parameterUIBuilder = peltatiaFileDependentFactory.CreateParameterUIBuilder(modeCalculator, fileObjectStore.deviceDescriptions.featureGroups);

            var productDescriptionProvider = fileDependentFactory.CreateProductDescriptionProvider(fileObjectStore);
            var transactionInfoStore = fileDependentFactory.CreateStore(fileObjectStore);
            // The transaction info store is created before the main config loader because the
            // loader takes it. The same instance is returned to the caller.
            var configFileLoader = fileDependentFactory.CreateMainConfigLoader(transactionInfoStore, parser, fileObjectStore.deviceDescriptions.featureGroups);
            (var returnCodeFromBaseLoad, var configLoadResult) = LoadConfig(productDescriptionProvider, configFileLoader);

            // LoadConfig pairs SUCCESS with a result, but the nullable result is tested too, so
            // the cast further down cannot fail.
            if (returnCodeFromBaseLoad != ProgramReturnCodes.SUCCESS || configLoadResult == null)
            {
                console.WriteLine("Could not load base configuration", ConsoleSeverity.Error);
                return (returnCodeFromBaseLoad, null);

            }

            (var loadErrors, var modConfig) = SerializableModConfig.LoadFile(modConfigPath);
            // The mod file is read only after the base configuration succeeded. FILE_NOT_FOUND and
            // ERROR_DESERIALIZING get their own return codes.
            if (loadErrors == ConfigurationLoadError.FILE_NOT_FOUND)
            {
                console.WriteLine("Error loading mod config file " + modConfigPath, ConsoleSeverity.Error);
                return (ProgramReturnCodes.ERROR_FILE_NOT_FOUND, null);
            }
            if (loadErrors == ConfigurationLoadError.ERROR_DESERIALIZING)
            {
                console.WriteLine("Error deserializing modification config file", ConsoleSeverity.Error);
                return (ProgramReturnCodes.ERROR_ILLEGAL_MODIFY_WITH_FILE, null);
            }
            // Any other non-null error, or a null config with no error, ends as ERROR_UNKNOWN.
            if (loadErrors != null || modConfig == null)
            {
                console.WriteLine("Unknown error loading modification config file", ConsoleSeverity.Error);
                return (ProgramReturnCodes.ERROR_UNKNOWN, null);
            }

            console.WriteLine("Loaded base and modification configurations successfully", ConsoleSeverity.Success);
            // The cast unwraps the nullable struct, which the check above guarantees holds a
            // value. Only the Changes list of the mod config is passed on.
            return (null, ((ConfigLoadResult)configLoadResult, modConfig.Changes, transactionInfoStore, parameterUIBuilder));
        }

        /// <summary>
        /// Reads the base configuration file and rejects it if it needed conversion. It then looks
        /// up the product description by the parsed gtin and software version, and loads the
        /// per-mode parameters using that description's mode descriptions.
        /// </summary>
        private (ProgramReturnCodes, ConfigLoadResult?) LoadConfig(IProductDescriptionProvider descriptionProvider, IMainConfigLoader configLoader)
        {
            logger.Debug("Attempting to load base configuration and product description");
            try
            {
                var config = new Configuration(baseConfigPath);
                // A file that needed conversion is refused rather than loaded, giving
                // ERROR_ILLEGAL_CONFIGURATION_FILE.
                if (config.RequiredConversion)
                {
                    console.WriteLine("Base configuration has been created with an earlier version of PELTATIA. Please update your base configuration", ConsoleSeverity.Error);
                    return (ProgramReturnCodes.ERROR_ILLEGAL_CONFIGURATION_FILE, null);
                }

                // Convert.ToInt64 throws on a gtin it cannot convert, which lands in the general
                // catch below as ERROR_UNKNOWN.
                var description = descriptionProvider.GetDeviceInfo(Convert.ToInt64(config.Gtin), config.SwVersion);
                // No matching description returns ERROR_PRODUCT_INFO_NOT_FOUND without a console
                // message; LoadFiles then prints its generic base-configuration error.
                if (description is null)
                {
                    return (ProgramReturnCodes.ERROR_PRODUCT_INFO_NOT_FOUND, null);
                }

                Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> c = configLoader.LoadConfigFromFile(config, description.ModeDescriptions, true);
                logger.Debug("Successfully loaded base configuration and product description");
                return (ProgramReturnCodes.SUCCESS, new ConfigLoadResult(Convert.ToInt64(config.Gtin), config.SwVersion, c, description));
            }
            catch (ConfigurationLoadFailedException e)
            {
                // Maps the loader's error kind: FILE_NOT_FOUND becomes ERROR_FILE_NOT_FOUND,
                // ERROR_DESERIALIZING becomes ERROR_ILLEGAL_CONFIGURATION_FILE, and anything else
                // becomes ERROR_UNKNOWN. This path neither logs nor prints.
                ProgramReturnCodes returnCode = ProgramReturnCodes.ERROR_UNKNOWN;
                if (e.Error == ConfigurationLoadError.FILE_NOT_FOUND)
                {
                    returnCode = ProgramReturnCodes.ERROR_FILE_NOT_FOUND;
                }
                else if (e.Error == ConfigurationLoadError.ERROR_DESERIALIZING)
                {
                    returnCode = ProgramReturnCodes.ERROR_ILLEGAL_CONFIGURATION_FILE;
                }
                return (returnCode, null);
            }
            catch (Exception e)
            {
                // Any other exception is logged in full. The console line here uses Debug
                // severity, while LoadFiles adds its own Error-level message.
                logger.Error(e);
                console.WriteLine("Loading configuration failed", ConsoleSeverity.Debug);
                return (ProgramReturnCodes.ERROR_UNKNOWN, null);
            }
        }

    }

}
