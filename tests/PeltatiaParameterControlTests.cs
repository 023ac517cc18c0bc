/*
 * Builds the controls of one feature group of the single-channel product, the same way the UI
 * builder does. Controls loads the installation files, copies Channel1 of the example
 * configuration, applies the requested changes and lets editParameter alter the group's
 * parameters. It then converts the parameters into control models whose edit callback appends to
 * reported. Tests set values on the models and check clamping, curve conversion, enabling by
 * parent checkboxes and the conflict marks read through IDataErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using driver_config_common;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using Elvotra;
using FenviNor;
using FenviNor.UIConverters;
using FenviNor.ViewModels.Controls;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The controls of one feature group of the single-channel product, built by the converter
    /// ParameterUIBuilder runs for each group, from the example configuration with some values
    /// changed.
    /// </summary>
    public class PeltatiaParameterControlTests
    {
        /// <summary>
        /// xUnit creates a new instance per test, so this starts empty and Single checks that one
        /// edit produced exactly one report.
        /// </summary>
        readonly List<(string id, object value)> reported = new List<(string, object)>();
        // Applied to each parameter of the group before its controls are built
        Action<Parameter> editParameter = _ => { };

        Dictionary<string, IControlModel> Controls(string group, params (string id, object value)[] changes)
        {
            // A store is loaded on every call, and editParameter then alters its group parameters
            // in place.
            var store = new FileObjectStore(new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames()));
            store.LoadFiles();
            var saved = new Configuration(Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles", "examples", "single-channel.json"));
            // A copy of Channel1's values, so changes land only in this instance config.
            var config = new InstanceConfig(new Dictionary<string, dynamic>(saved.Parameters[DriverMode.Single__INVALID][GroupInstance.Channel1]));
            foreach (var change in changes)
            {
                // Changes come before conversion, so controls, limits and enabling are built from
                // the changed values.
                config.SetValue(change.id, change.value, true);
            }
            store.deviceDescriptions.featureGroups[group].Parameters.ForEach(editParameter);
            var controls = new ParameterToControlModelConverter(config).Convert(null, store.deviceDescriptions.featureGroups[group].Parameters,
                (cm, id, value) => reported.Add((id, value)), new ClamperCreator(id => config.GetValue(id, false)), new DoubleParameterConverterFactory(config));
            // Several tuples may share an id; only the first control for each id is kept.
            return controls.GroupBy(c => c.Item1).ToDictionary(c => c.Key, c => c.First().Item2);
        }

        [Theory]
        [InlineData("maxLevel", 300, 254)]
        [InlineData("minLevel", 250, 230)]
        public void IntegerControl_ClampsToItsLimitsAndToLinkedParameter(string id, long entered, long expected)
        {
            var control = (IntegerControlModel)Controls("dimming_levels")[id];

            control.Value = entered;

            // For example maxLevel 300 ends at 254, and minLevel 250 ends at 230, below its own
            // entry.
            Assert.Equal(expected, control.Value);
            Assert.Equal((id, (object)expected), reported.Single());
        }

        [Theory]
        [InlineData(true, 50.0, 127L)]
        [InlineData(false, 50.0, 229L)]
        [InlineData(true, 20.0, 100L)]
        public void DoubleControl_StoresPercentageAsLevelOnDimmingCurveWithinLimits(bool linear, double percent, long level)
        {
            // linearDimmingCurve 1 picks the linear curve, 0 the other one.
            var control = (DoubleControlModel)Controls("thermal_protection", ("linearDimmingCurve", linear ? 1L : 0L))["deratingLevel"];

            control.Value = percent;

            // 50 % gives 127 on the linear curve but 229 on the other. 20 % on the linear curve
            // reports 100 rather than a value near 51, so the stored level is held within limits.
            Assert.Equal(("deratingLevel", (object)level), reported.Single());
        }

        [Fact]
        public void TableEntry_ClampsCurrentAndReportsItsOwnParameter()
        {
            var table = (ITableIntegerParameterViewControlModel)Controls("dip_switch_table", ("dipSwitchTableEnabled", true))["dipCurrent0"];
            // The control is found under dipCurrent0 but holds the whole table; the entry with
            // both switches set is the one checked.
            var entry = ((DualDipSwCurrentViewModel)table.DipSwCurrentTableViewModel).DipswitchEntries.Single(e => e.Sw1 == 1 && e.Sw2 == 1);

            entry.UiCurrent_mA = 2000;

            Assert.Equal(1050, entry.UiCurrent_mA);
            // 2000 is clamped to 1050, and the report names dipCurrent3, the entry's own
            // parameter, not dipCurrent0.
            Assert.Equal(("dipCurrent3", (object)1050L), reported.Single());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Controls_AreEnabledOnlyByTheirCheckedParent(bool parentChecked)
        {
            Assert.Equal(parentChecked, Controls("thermal_protection", ("thermalDeratingEnabled", parentChecked))["deratingLevel"].IsEnabled);
            Assert.Equal(parentChecked, Controls("dip_switch_table", ("dipSwitchTableEnabled", parentChecked))["dipCurrent2"].IsEnabled);
        }

        [Theory]
        [InlineData("maxLevel", 240, "")]
        [InlineData("maxLevel", 150, "maxLevel powerOnLevel systemFailureLevel")]
        [InlineData("minLevel", 210, "minLevel powerOnLevel")]
        [InlineData("powerOnLevel", 240, "maxLevel powerOnLevel")]
        [InlineData("powerOnLevel", 0, "")]
        public void ConflictCallbacks_MarkLevelsOutsideMinAndMaxInvalid(string id, long value, string invalid)
        {
            var controls = Controls("dimming_levels", (id, value));

            // An empty error string for Value means the control is valid.
            var marked = controls.Where(c => ((IDataErrorInfo)c.Value)["Value"] != string.Empty).Select(c => c.Key);

            // Ordinal sorting makes the joined ids comparable with the expected text, which is
            // empty when nothing is marked.
            Assert.Equal(invalid, string.Join(" ", marked.OrderBy(k => k, StringComparer.Ordinal)));
        }

        [Fact]
        public void ConflictCallbacks_LevelAtItsOverrideDoesNotHideTheOtherLevelAboveMax()
        {
            // Only powerOnLevel gets override 200; every other parameter keeps its own.
            editParameter = p => p.OverrideValue = p.Id == "powerOnLevel" ? 200 : p.OverrideValue;

            var controls = Controls("dimming_levels", ("maxLevel", 150L));

            // With maxLevel 150, another level above it must still mark maxLevel invalid.
            Assert.NotEqual(string.Empty, ((IDataErrorInfo)controls["maxLevel"])["Value"]);
        }

        [Fact]
        public void PassThroughDouble_ShowsNegativeValue_ChildOfTwoParentsEnabledOnlyByBoth()
        {
            editParameter = p =>
            {
                // deratingLevel then shows its stored value unconverted.
                p.Converter = p.Id == "deratingLevel" ? "DoublePassThrough" : p.Converter;
                // constantLumenEnabled gains deratingLevel as a child, so deratingLevel has two
                // parents.
                p.Children = p.Id == "constantLumenEnabled" ? new List<ChildParameter> { new ChildParameter { Id = "deratingLevel" } } : p.Children;
            };

            var derating = (DoubleControlModel)Controls("thermal_protection", ("deratingLevel", -5.0))["deratingLevel"];

            // -5.0 is shown as stored, and the control stays disabled unless both parents are
            // checked.
            Assert.Equal((-5.0, false), (derating.Value, derating.IsEnabled));
        }

        [Fact]
        public void RawToLumen_ShowsHalfTheRawValueRoundedHalfUp()
        {
            // RawToLumen is created by reflection from the program assembly and used through its
            // public interface.
            var converter = (PELTATIA.IIntegerParameterConverter)Activator.CreateInstance(typeof(ProgramReturnCodes).Assembly.GetType("PELTATIA.RawToLumen"));

            Assert.Equal(3, converter.ModelToVM(6));
            // 7 halves to 3.5, which rounds up to 4.
            Assert.Equal(4, converter.ModelToVM(7));
        }
    }
}
