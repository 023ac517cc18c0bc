/*
 * Applies a sequence of modification changes to the control tree and turns any failure into a
 * ProgramReturnCodes value, returning null when all changes succeed. For each change it rebuilds
 * the tree through the supplied factory, asks the target generator for the control the change
 * names, and passes that control to the control changer.
 */
using driver_config_common.src.CommandLine;
using System;
using System.Collections.Generic;

namespace FenviNor.ModConfig
{
    using PELTATIA;
    using NLog;

    internal class ConfigPatcher : IConfigPatcher
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IColoredConsole console;
        private readonly IAllControlChanger controlChanger;
        private readonly IPatchingTargetGenerator generator;

        public ConfigPatcher(IColoredConsole console, IAllControlChanger controlChanger, IPatchingTargetGenerator targetGenerator)
        {
            this.console = console;
            this.controlChanger = controlChanger;
            this.generator = targetGenerator;
        }

        public ProgramReturnCodes? ApplyChanges(IEnumerable<ModConfigChange> changes, Func<ParameterUIEntry[]> reCreateUITree)
        {
            try
            {
                // Changes run in order, and the first exception stops the rest. Earlier changes
                // are not undone here, but because a code is returned, the caller writes no file.
                foreach (var change in changes)
                {
                    // Rebuilding before each change means the target is looked up in a tree that
                    // reflects every earlier change, including mode switches.
                    var entries = reCreateUITree();
                    var target = this.generator.GetTarget(entries, change);
                    this.controlChanger.ApplyChangeToControl(change.PathGroup, change.Action, target);
                }
            }
            catch (PatchingException e)
            {
                logger.Error(e);
                console.WriteLine(e.Message, ConsoleSeverity.ERROR);
                // This flag is set by HandleControlModelUpdate when the data for a newly selected
                // mode is absent from the base config.
                if (e.ModeInformationMissing)
                {
                    return ProgramReturnCodes.ERROR_MISSING_MODE_INFORMATION;
                }
                return ProgramReturnCodes.ERROR_COULD_NOT_APPLY_CHANGE;
            }
            catch (MissingPatchingInfoException e)
            {
                logger.Error(e);
                console.WriteLine(e.Message, ConsoleSeverity.ERROR);
                return ProgramReturnCodes.ERROR_INFORMATION_MISSING_IN_MODIFY_WITH_FILE;
            }
            catch (OverflowException e)
            {
                // Overflow is reported as a bad input value, for example a SetFloat of 1e30 on an
                // integer control, which Convert.ToInt64 cannot hold.
                logger.Error(e);
                console.WriteLine("Overflow occured, please check given values for SetFloat");
                return ProgramReturnCodes.ERROR_ILLEGAL_MODIFY_WITH_FILE;
            }
            catch (FeatureGroupConfigurationException e2)
            {
                logger.Error(e2);
                // Users see only the short UserMessage; the full message goes to the log.
                console.WriteLine(e2.UserMessage, ConsoleSeverity.ERROR);
                return ProgramReturnCodes.ERROR_UNKNOWN;
            }
            catch (Exception e3)
            {
                logger.Error(e3);
                console.WriteLine("Unknown error occured");
                return ProgramReturnCodes.ERROR_UNKNOWN;
            }
            return null;
        }
    }
}
