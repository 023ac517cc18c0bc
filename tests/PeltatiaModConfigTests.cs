/*
 * Tests the command-line configuration modification without WPF. RunBelowWpf feeds the arguments
 * through the program's own parser, then builds the loader, patcher, writer and runner by
 * reflection and calls ProcessConfig, so the real command-line path runs end to end. The only part
 * replaced is the parameter UI builder. It becomes a DispatchProxy whose handler,
 * BuildTreeBelowWpf, builds the same control entries through the program's converter. The tests
 * check the written JSON, the default output name next to the -o option, and the return code of
 * each kind of failure, where no output file may appear.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using driver_config_common;
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.ParameterMaps;
using Elvotra;
using FenviNor;
using FenviNor.UIConverters;
using FenviNor.ViewModels;
using FenviNor.ViewModels.Controls;
using Newtonsoft.Json.Linq;
using PELTATIA;
using Xunit;

namespace Tests
{
    public class PeltatiaModConfigTests
    {
        /// <summary>
        /// Every reflected type name below is resolved in this assembly. GetType returns null for a
        /// name it lacks, which then makes Activator or DispatchProxy throw.
        /// </summary>
        static readonly Assembly program = typeof(ProgramReturnCodes).Assembly;

        // The ModConfig classes are internal to the program, hence reflection.
        static object New(string type, params object[] args)
        {
            // Activator picks the constructor from the runtime types of the arguments, so each New
            // call must list them in that constructor's order.
            return Activator.CreateInstance(program.GetType(type), args);
        }

        /// <summary>
        /// An example configuration from the installation files copied beside the test binaries.
        /// </summary>
        static string Example(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles", "examples", name);
        }

        /// <summary>
        /// A test's own input file, such as a modifications file or a tag image, copied beside the
        /// test binaries.
        /// </summary>
        static string Data(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        /// <summary>
        /// Implements one of the program's internal interfaces by a handler of its calls.
        /// </summary>
        public class Proxy : DispatchProxy
        {
            /// <summary>
            /// Set by Implement right after creation; a call through the proxy before that would
            /// throw NullReferenceException.
            /// </summary>
            public Func<MethodInfo, object[], object> Handler;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                // Every interface method, whatever its name, reaches this one handler with its
                // MethodInfo and argument array.
                return Handler(method, args);
            }
        }

        internal static object Implement(string interfaceName, Func<MethodInfo, object[], object> handler)
        {
            // DispatchProxy.Create returns an object that implements the interface and derives
            // from Proxy, which is why the cast on the next line succeeds.
            object proxy = DispatchProxy.Create(program.GetType(interfaceName), typeof(Proxy));
            ((Proxy)proxy).Handler = handler;
            return proxy;
        }

        // ParameterUIBuilder.GetParameterGroupsFromCurrentStatus names the WPF image types of the
        // group descriptions, so it cannot run without WPF. This builds the same entries
        // below it: each Params group of each instance of the current mode through the program's
        // ParameterToControlModelConverter, its controls reporting edits to the runner.
        static List<ParameterUIEntry> BuildTreeBelowWpf(ImmutableDictionary<string, FeatureGroup> groups, object[] args)
        {
            // The positions follow the builder method's parameters: 0 is the product description,
            // 2 the mode, 3 the configuration per mode and instance, and 4 the edit callback.
            // Position 1 is not read.
            var product = (ProductDescription)args[0];
            var mode = (DriverMode)args[2];
            var config = (Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>)args[3];
            var updated = (Action<DriverMode, GroupInstance, IControlModel, string, object>)args[4];
            var entries = new List<ParameterUIEntry>();
            // Only instances configured for the current mode are walked; config[mode] throws
            // KeyNotFoundException when that mode has no entry.
            foreach (var instance in config[mode])
            {
                // Group names from the instance's mode description are looked up in the dictionary
                // given to the factory, and groups of any type other than Params yield no
                // controls.
                foreach (FeatureGroup group in product.ModeDescriptions[mode][instance.Key].Groups.Select(g => groups[g]).Where(g => g.Type == FeatureGroup.GroupType.Params))
                {
                    // The callback binds this mode and instance, so the runner learns where each
                    // edit belongs. The clamper reads current values of the same instance.
                    var controls = new ParameterToControlModelConverter(instance.Value).Convert(null, group.Parameters,
                        (cm, id, value) => updated(mode, instance.Key, cm, id, value),
                        new ClamperCreator(id => instance.Value.GetValue(id, false)), new DoubleParameterConverterFactory(instance.Value));
                    // One model per group, shared by all entries of that group, made from the
                    // first, second and fourth item of each converter tuple.
                    var model = new ParameterGroupModel(group.Name, group.RowCount, controls.Select(c => (c.Item1, c.Item2, c.Item4)).ToList(), null, null, null);
                    // Clamper info is attached only where the converter returned a clamper in the
                    // third tuple item.
                    entries.AddRange(controls.Select(c => new ParameterUIEntry(mode, instance.Key, c.Item1, c.Item2, group.Name, model,
                        c.Item3 == null ? null : new MultiInstanceParameterClamperInfo(c.Item3, mode, instance.Key))));
                }
            }
            return entries;
        }

        // Parses the arguments and runs the modification with the objects the command-line upload
        // is built from (installation files, parser, console) and the ModConfig chain; only the
        // control tree is built below WPF.
        static ProgramReturnCodes RunBelowWpf(params string[] args)
        {
            // One console is shared by parser, loader, patcher, writer and runner, so all their
            // messages go to one place.
            var console = new ColoredConsole();
            var argsType = program.GetType("Elvotra.ParseProgramArgs");
            // ParseArg is an instance method taking the whole argument array as its single
            // parameter, and its result is read only through the three fields below.
            object parsed = argsType.GetMethod("ParseArg").Invoke(Activator.CreateInstance(argsType, console), new object[] { args });
            string config = (string)parsed.GetType().GetField("fileName").GetValue(parsed);
            string mods = (string)parsed.GetType().GetField("modifyConfigWithFileName").GetValue(parsed);
            string output = (string)parsed.GetType().GetField("modifyConfigOutputFileName").GetValue(parsed);

            var fileNames = new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames());
            var parameterMapLoader = new ParameterMapLoader(fileNames.InstallationConfigFilesPath);
            // Whatever factory method is called, its handler returns a new builder proxy that
            // keeps the factory call's second argument, the feature groups by name, for
            // BuildTreeBelowWpf.
            object uiFactory = Implement("FenviNor.IHDCFileObjectDependentFactory", (method, factoryArgs) =>
                Implement("FenviNor.IParameterUIBuilder", (_, builderArgs) =>
                    BuildTreeBelowWpf((ImmutableDictionary<string, FeatureGroup>)factoryArgs[1], builderArgs)));
            object loader = New("FenviNor.ModConfig.FileLoader", config, mods, new FileObjectStore(fileNames),
                new FileObjectDependentFactory(parameterMapLoader), uiFactory, new Parser(), console);
            // The composite changer takes the five single-kind changers in this order, which must
            // match its constructor.
            object changer = New("FenviNor.ModConfig.AllControlChanger", New("FenviNor.ModConfig.DropdownChanger"),
                New("FenviNor.ModConfig.TableIntegerChanger"), New("FenviNor.ModConfig.FloatSetter"),
                New("FenviNor.ModConfig.IntegerSetter"), New("FenviNor.ModConfig.CheckboxClicker"));
            object patcher = New("FenviNor.ModConfig.ConfigPatcher", console, changer, New("FenviNor.ModConfig.PatchingTargetGenerator"));
            // GetName is static, hence the null target. Without -o it yields "<config stem>+<mods
            // stem>.json", which the first test finds in the working directory.
            object outputName = program.GetType("FenviNor.ModConfig.OutputConfigFileNamer").GetMethod("GetName").Invoke(null, new object[] { output, config, mods });
            object writer = New("FenviNor.ModConfig.ConfigurationFileWriter", outputName, console);
            object runner = New("FenviNor.ModConfig.CommandLineConfigPatcherRunner", console, patcher, new DriverModeFinder(), loader, writer);
            // An exception thrown inside ProcessConfig arrives wrapped in
            // TargetInvocationException, so it fails a test instead of matching an expected code.
            return (ProgramReturnCodes)runner.GetType().GetMethod("ProcessConfig").Invoke(runner, null);
        }

        static string TempFile(string text)
        {
            // A GUID in "N" format is 32 hex digits without hyphens, so tests never share a file;
            // callers delete the file themselves.
            string path = Path.Combine(Path.GetTempPath(), "mods-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, text);
            return path;
        }

        [Theory]
        [InlineData("single-channel.json", "peltatia-mods-single.json", "Single__INVALID", "dipSwitchTableEnabled", "dipCurrent1", 600)]
        [InlineData("two-channel-one-address.json", "peltatia-mods-two-channel.json", "OneAddress", "constantLumenEnabled", "dipCurrent3_7", 950)]
        public void ModifyBelowWpf_WritesChangedConfigurationUnderDefaultNameAndOutputOption(string config, string mods, string mode, string clicked, string tableEntry, int current)
        {
            // For single-channel.json and peltatia-mods-single.json the default name is
            // single-channel+peltatia-mods-single.json inside this folder.
            string folder = Path.Combine(Path.GetTempPath(), "mods-" + Guid.NewGuid().ToString("N"));
            string defaultName = Path.Combine(folder, Path.GetFileNameWithoutExtension(config) + "+" + Path.GetFileNameWithoutExtension(mods) + ".json");
            string output = Path.Combine(folder, "out.json");
            // The working directory is process-wide, so it is saved and restored both before the
            // second run and in finally.
            string workingDirectory = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            try
            {
                // The default name is taken in the working directory.
                Directory.SetCurrentDirectory(folder);
                // Long option form and no -o, so the output goes under the default name into the
                // current folder.
                Assert.Equal(ProgramReturnCodes.SUCCESS, RunBelowWpf(Example(config), "--modifyWith", Data(mods)));
                Directory.SetCurrentDirectory(workingDirectory);
                // Short forms; the -o file lies in the same folder, so the cleanup removes both
                // outputs.
                Assert.Equal(ProgramReturnCodes.SUCCESS, RunBelowWpf(Example(config), "-m", Data(mods), "-o", output));

                // Both naming paths must produce the same text.
                Assert.Equal(File.ReadAllText(defaultName), File.ReadAllText(output));
                var written = JObject.Parse(File.ReadAllText(output));
                var channel = written["Parameters"][mode]["Channel1"];
                Assert.Equal(250, (int)channel["maxLevel"]);
                Assert.Equal(1, (int)channel["linearDimmingCurve"]);
                // 50 % on the linear curve is level 127
                Assert.Equal(127, (int)channel["deratingLevel"]);
                Assert.True((bool)channel[clicked]);
                Assert.Equal(current, (int)channel[tableEntry]);
                // The Gtin must come through from the example configuration unchanged.
                Assert.Equal(JObject.Parse(File.ReadAllText(Example(config)))["Gtin"], written["Gtin"]);
            }
            finally
            {
                // Restored again, since an assertion failing between the two directory changes
                // would leave the folder current while it is deleted.
                Directory.SetCurrentDirectory(workingDirectory);
                Directory.Delete(folder, true);
            }
        }

        // A modifications file with one change; every value field is present, the unused ones null.
        static string OneChange(string group, string control, string verb, string field, object value)
        {
            // Fields other than field are written as JSON null, not left out; with field null all
            // four are null.
            var action = new JObject { ["verb"] = verb };
            foreach (string name in new[] { "float_value", "integer_value", "dropdown_decimal_id_value", "table_integer_changes" })
            {
                action[name] = name == field ? JToken.FromObject(value) : JValue.CreateNull();
            }
            var change = new JObject { ["group"] = group, ["control"] = control, ["action"] = action };
            // Shape: {"version": 1, "changes": [{"group", "control", "action": {"verb", four value
            // fields}}]}.
            return new JObject { ["version"] = 1, ["changes"] = new JArray(change) }.ToString();
        }

        /// <summary>
        /// Cases are a SetFloat without a value, then an unknown control, an unknown group, a
        /// dropdown id 7, a table change with no table data, and a maximum level of 100 that
        /// applies but leaves the configuration invalid.
        /// </summary>
        [Theory]
        [InlineData("Dimming levels", "Maximum level", "SetFloat", null, null, ProgramReturnCodes.ERROR_INFORMATION_MISSING_IN_MODIFY_WITH_FILE)]
        [InlineData("Dimming levels", "Brightness", "SetInteger", "integer_value", 9, ProgramReturnCodes.ERROR_COULD_NOT_APPLY_CHANGE)]
        [InlineData("Dimming", "Maximum level", "SetInteger", "integer_value", 9, ProgramReturnCodes.ERROR_COULD_NOT_APPLY_CHANGE)]
        [InlineData("Output options", "Dimming curve", "SelectDropdown", "dropdown_decimal_id_value", 7, ProgramReturnCodes.ERROR_COULD_NOT_APPLY_CHANGE)]
        [InlineData("Dip-switch currents", "Current by dip switches", "SetTableInteger", null, null, ProgramReturnCodes.ERROR_COULD_NOT_APPLY_CHANGE)]
        [InlineData("Dimming levels", "Maximum level", "SetInteger", "integer_value", 100, ProgramReturnCodes.ERROR_RESULTING_MODIFIED_CONFIGURATION_NOT_VALID)]
        public void ModifyBelowWpf_FailingChange_ReturnsItsCodeAndWritesNothing(string group, string control, string verb, string field, object value, ProgramReturnCodes expected)
        {
            string mods = TempFile(OneChange(group, control, verb, field, value));
            string output = Path.Combine(Path.GetTempPath(), "out-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // Each failure must stop the run before the writer creates the output file.
                Assert.Equal(expected, RunBelowWpf(Example("single-channel.json"), "-m", mods, "-o", output));
                Assert.False(File.Exists(output));
            }
            finally
            {
                File.Delete(mods);
            }
        }

        [Fact]
        public void ModifyBelowWpf_WithUnreadableModsFile_ReturnsIllegalModifyFile()
        {
            // A JSON array left unclosed, which cannot be parsed.
            string mods = TempFile("{ \"version\": 1, \"changes\": [");
            try
            {
                Assert.Equal(ProgramReturnCodes.ERROR_ILLEGAL_MODIFY_WITH_FILE, RunBelowWpf(Example("single-channel.json"), "-m", mods));
            }
            finally
            {
                File.Delete(mods);
            }
        }

        [Fact]
        public void ModifyBelowWpf_ToOutputThatCannotBeWritten_ReturnsWriteError()
        {
            // The parent directory is named by a fresh GUID and never created, so the write fails.
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "out.json");

            Assert.Equal(ProgramReturnCodes.ERROR_WRITE_TO_FILE, RunBelowWpf(Example("single-channel.json"), "-m", Data("peltatia-mods-single.json"), "-o", output));
        }
    }
}
