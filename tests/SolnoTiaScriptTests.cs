/*
 * AppModel scripts run here with no bus. The model is made without its constructor and given only
 * an empty variable store, so only steps that work on that store can run. Steps run in order, and
 * each one sees what earlier steps stored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using SolnoTia;
using Xunit;

namespace Tests
{
    // AppModel's constructor needs WPF, so the model is created without it and given the
    // variable store its constructor would create.
    public class SolnoTiaScriptTests
    {
        static AppModel NewModel()
        {
            // GetUninitializedObject leaves every field at its default, so a step touching
            // anything but _dynamicVariables would meet null.
            var model = (AppModel)RuntimeHelpers.GetUninitializedObject(typeof(AppModel));
            typeof(AppModel).GetField("_dynamicVariables", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(model, new Dictionary<string, object>());
            return model;
        }

        [Fact]
        public void ParseScript_RunsStepsWithoutHardware()
        {
            var model = NewModel();
            model.ParseScript(JArray.Parse(@"[
                [""SetValue"", ""0x1F"", ""hex""],
                [""SetValue"", ""42"", ""dec""],
                [""SetValue"", 7, ""number""],
                [""SetValue"", ""TRUE"", ""flag""],
                [""SetValue"", ""hex"", ""copy""],
                [""SetValue"", ""QUERY_ACTUAL_LEVEL"", ""command""],
                [""GetBit"", ""hex"", 4, ""bit4""],
                [""GetBit"", ""dec"", 0, ""bit0""],
                [""SetBit"", ""dec"", 0, ""flag""],
                [""SetBit"", ""hex"", 1, false],
                [""RemoveKey"", ""copy""]
            ]"));

            // hex starts as 0x1F = 31. GetBit reads its bit 4 as true before SetBit clears bit 1,
            // which leaves 29. dec 42 has bit 0 clear, so bit0 is false, and setting that bit from
            // flag gives 43.
            Assert.Equal(29, model.GetValue("hex", true));
            Assert.Equal(43, model.GetValue("dec", true));
            Assert.Equal(7, model.GetValue("number", true));
            Assert.Equal(true, model.GetValue("flag", true));
            Assert.Equal(0xA0, model.GetValue("command", true));
            Assert.Equal(true, model.GetValue("bit4", true));
            Assert.Equal(false, model.GetValue("bit0", true));
            // RemoveKey deleted copy, so reading it throws.
            Assert.Throws<Exception>(() => model.GetValue("copy", true));
        }

        [Fact]
        public void ParseScript_UnknownCommandThrowsAfterEarlierSteps()
        {
            var model = NewModel();
            var error = Assert.Throws<Exception>(() => model.ParseScript(JArray.Parse(@"[
                [""SetValue"", ""5"", ""before""],
                [""setvalue"", ""6"", ""after""]
            ]")));

            // Command names are case-sensitive, so setvalue is unknown.
            Assert.Contains("unknown command setvalue", error.Message);
            // The first step stays applied; a failing step does not undo earlier ones.
            Assert.Equal(5, model.GetValue("before", true));
        }
    }
}
