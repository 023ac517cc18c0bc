/*
 * Drives one command-line patching run from start to finish: it loads the base configuration and
 * the requested changes, hands the changes to the config patcher, checks the result for validation
 * errors and writes the output file. Each stage reports failure as a ProgramReturnCodes value, and
 * the run stops at the first failure. The UI control tree is rebuilt from the shared parameters
 * dictionary whenever it is needed. Control edits flow back through HandleControlModelUpdate into
 * that same dictionary, which is what is finally written.
 */
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.IO;
using FenviNor.ViewModels.Controls;
using System.Collections.Generic;
using System.Linq;

namespace FenviNor.ModConfig
{
    using FeaturegroupInstanceConfig = Dictionary<GroupInstance, IInstanceConfig>;
    using PELTATIA;
    using NLog;

    internal class CommandLineConfigPatcherRunner
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IColoredConsole console;
        private readonly IConfigPatcher configPatcher;
        private readonly DriverModeFinder driverModeFinder;
        private readonly IFileLoader fileLoader;
        private readonly IConfigurationFileWriter configurationFileWriter;

        /// <summary>
        /// Holds the last control tree that was built. HandleControlModelUpdate reads this field at
        /// call time, so each update handler gets the tree most recently stored here.
        /// </summary>
        private ParameterUIEntry[] entries;

        public CommandLineConfigPatcherRunner(IColoredConsole console,
                                              IConfigPatcher configPatcher,
                                              DriverModeFinder driverModeFinder,
                                              IFileLoader fileLoader,
                                              IConfigurationFileWriter configurationFileWriter)
        {
            // Starts empty rather than null, so an update that arrives before the first tree has
            // been stored still gets a valid array.
            entries = new ParameterUIEntry[] { };

            this.console = console;
            this.configPatcher = configPatcher;
            this.driverModeFinder = driverModeFinder;
            this.fileLoader = fileLoader;
            this.configurationFileWriter = configurationFileWriter;
        }

        public ProgramReturnCodes ProcessConfig()
        {
            var (error, loaded_data) = fileLoader.LoadFiles();
            if (error.HasValue)
            {
                return error.Value;
            }

            // A loader that returns neither an error nor data leaves nothing to work with, so this
            // case maps to the generic unknown error.
            if (!loaded_data.HasValue)
            {
                return ProgramReturnCodes.ERROR_UNKNOWN;
            }

            console.WriteLine("Starting to apply changes to base configuration");
            logger.Debug("Starting to apply changes to base configuration");
            var (cfgInfo, changes, txInfoStore, builder) = loaded_data.Value;
            var parameters = cfgInfo.parameters;

            // The tree is passed as a factory rather than built once, so the patcher can rebuild
            // it from the current parameters before each change. A null result means every change
            // was applied.
            var fetch_failure = configPatcher.ApplyChanges(changes, () => InitializeUIControlTree(txInfoStore, builder, cfgInfo.productDescription, parameters));

            if (fetch_failure.HasValue)
            {
                return fetch_failure.Value;
            }

            logger.Debug("Checking all controls are not reporting validation errors");
            // A fresh tree is built from the final parameters so that validation sees the state
            // after all changes, not the tree used for the last change.
            var ui = InitializeUIControlTree(txInfoStore, builder, cfgInfo.productDescription, parameters);
            if (ui.HasValidationErrors())
            {
                logger.Error("UI has validation errors, exiting");
                var errors = ui.GetValidationErrors();
                // Each error tuple becomes one line of the form "[first, second]: third", and the
                // lines are joined with newlines.
                var errordesc = string.Join("\n", errors.Select(a => $"[{a.Item1}, {a.Item2}]: {a.Item3}"));
                console.WriteLine("The following controls have invalid/incompatible values after modifications were applied:\n" + errordesc);
                return ProgramReturnCodes.ERROR_RESULTING_MODIFIED_CONFIGURATION_NOT_VALID;
            }

            logger.Debug("Applied changes successfully");
            console.WriteLine("Applied changes successfully, writing output file");
            // The same parameters dictionary given to the UI builder and to every update handler
            // is what gets written, so changes reach the file only through those handlers.
            var write_failure = configurationFileWriter.Write(cfgInfo.gtin, cfgInfo.swVersion, parameters);
            if (write_failure.HasValue)
            {
                return write_failure.Value;
            }
            logger.Debug("Wrote output file, finished");
            return ProgramReturnCodes.SUCCESS;
        }

        private ParameterUIEntry[] InitializeUIControlTree(IFeaturegroupTransactionInfoStore txInfoStore,
                                                           IParameterUIBuilder uiBuilder,
                                                           ProductDescription productDescription,
                                                           Dictionary<DriverMode, FeaturegroupInstanceConfig> parameters)
        {
            // The driver mode is worked out again from the current parameters on every rebuild, so
            // a change that switched modes shows up in the next tree.
            var mode = driverModeFinder.GetDriverMode(productDescription.MultiModeBootstrapInfo, parameters);
            entries = uiBuilder.GetParameterGroupsFromCurrentStatus(
                        productDescription, false, mode,
                        parameters,
                        (DriverMode changed_mode, GroupInstance instance, IControlModel cm, string param_id, object new_value) =>
                            HandleControlModelUpdate(
                                txInfoStore,
                                productDescription,
                                parameters,
                                changed_mode,
                                instance,
                                cm,
                                param_id,
                                new_value), null).ToArray();
            logger.Debug("UI control tree successfully initialized");
            return entries;
        }

        /// <summary>
        /// Called for each control edit, with a new ControlUpdateHandler built on the current
        /// entries. A failed update throws a PatchingException flagged as mode data missing, which
        /// ConfigPatcher turns into ERROR_MISSING_MODE_INFORMATION.
        /// </summary>
        private void HandleControlModelUpdate(IFeaturegroupTransactionInfoStore txInfoStore,
                                              ProductDescription productDescription,
                                              Dictionary<DriverMode, FeaturegroupInstanceConfig> parameters,
                                              DriverMode mode,
                                              GroupInstance instance,
                                              IControlModel cm,
                                              string param_id,
                                              object new_value)
        {
            var update_helper = new ControlUpdateHandler(productDescription, txInfoStore,
                                                    parameters, entries, driverModeFinder);
            var (update_success, newdriver_mode) = update_helper.HandleUpdate(mode, instance, cm, param_id, new_value);
            if (!update_success)
            {
                throw new PatchingException($"Mode data for newly selected mode '{newdriver_mode}' is missing from base config", mode_data_missing: true);
            }
        }
    }
}
