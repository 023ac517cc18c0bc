/*
 * Runs against the simulator the real-time controls the main view model creates for a read driver.
 * The tests reach the view models only by reflection. They set properties or execute commands,
 * then poll the simulator's saved state file until the gear shows the expected level, colour
 * temperature or short address. The window must have closed the port again before the state is
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The real-time controls the main view model makes for a read tunable white driver on the
    /// simulator (CreateRealTimeControls), each sending its frames to the driver.
    /// </summary>
    public class PeltatiaRealTimeControlTests
    {
        static object Controls(ReadDriver driver)
        {
            // Single asserts that the read driver yields exactly one set of real-time controls.
            return ((IEnumerable<object>)driver.Window.Call("CreateRealTimeControls", driver.Item)).Single();
        }

        static object Get(object vm, string property)
        {
            // A missing property makes GetProperty return null, so this throws
            // NullReferenceException.
            return vm.GetType().GetProperty(property).GetValue(vm);
        }

        static void Set(object vm, string property, object value)
        {
            vm.GetType().GetProperty(property).SetValue(vm, value);
        }

        /// <summary>
        /// The commands are executed with a null parameter.
        /// </summary>
        static void Execute(object vm, string command)
        {
            ((ICommand)Get(vm, command)).Execute(null);
        }

        // Waits until the window has closed the port again and the gear holds what check expects
        // (commands run on a background worker; the simulator saves its state after each frame).
        static bool Holds(ReadDriver driver, Func<JToken, bool> check)
        {
            // SpinUntil polls until both conditions hold or 5 s pass, returning false on timeout,
            // so Assert.True fails instead of hanging. The state's gear array must hold exactly
            // one gear.
            return SpinWait.SpinUntil(() => !(bool)driver.Window.Property("Connected") &&
                check(JObject.Parse(File.ReadAllText(driver.Sim.StatePath))["gear"].Single()), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void LightLevel_ClampedToDriverLimitsReachesGear_OffAndOnRestoresIt()
        {
            // Disposing ends the simulated driver at the end of the test.
            using var driver = new ReadDriver();
            var intensity = Get(Controls(driver), "IntensityViewModel");

            Assert.Equal("5.8 %", Get(intensity, "LightLevelPercentageString"));
            Set(intensity, "LightLevel", (byte)250);
            // 250 is clamped to 230, and 10 below is raised to 40, the driver's limits.
            Assert.True(Holds(driver, g => (int)g["levels"]["actual"] == 230));
            Set(intensity, "LightLevel", (byte)10);
            Assert.True(Holds(driver, g => (int)g["levels"]["actual"] == 40));

            // The command toggles: first it switches off, then it restores the last level, 40.
            Execute(intensity, "SetLightLevelToZero");
            Assert.True(Holds(driver, g => (int)g["levels"]["actual"] == 0));
            Execute(intensity, "SetLightLevelToZero");
            Assert.True(Holds(driver, g => (int)g["levels"]["actual"] == 40));

            // a level of 0 set by the slider is switched on at the maximum level
            Set(intensity, "LightLevel", (byte)0);
            Assert.True(Holds(driver, g => (int)g["levels"]["actual"] == 0));
            Execute(intensity, "SetLightLevelToZero");
            Assert.True(Holds(driver, g => (int)g["levels"]["actual"] == 230));
        }

        [Fact]
        public void ColourTemperatureLimitsReadFromTunableWhiteDriver_NewTemperatureReachesIt()
        {
            using var driver = new ReadDriver();
            var tunableWhite = Controls(driver);

            Assert.Equal((2703u, 6494u, 4000u), ((uint)Get(tunableWhite, "CurrentColourMin"), (uint)Get(tunableWhite, "CurrentColourMax"),
                (uint)Get(tunableWhite, "CurrentColourKelvins")));
            Set(tunableWhite, "CurrentColourKelvins", 3000u);
            // Mirek is 1,000,000 divided by kelvin, so 3000 K gives 333.
            Assert.True(Holds(driver, g => (int)g["colour"]["tcMirek"] == 333));
            Set(tunableWhite, "CurrentColourKelvins", 9000u);
            // 9000 K lies above the 6494 K maximum; 1,000,000 / 6494 gives 154, so the value was
            // clamped.
            Assert.True(Holds(driver, g => (int)g["colour"]["tcMirek"] == 154));
        }

        [Fact]
        public void ShortAddress_CountedFromOne_SetThenRemovedAfterScan_OutOfRangeAddressIgnored()
        {
            using var driver = new ReadDriver();
            var shortAddress = Get(Controls(driver), "ShortAddressVM");

            Assert.Equal((byte)5, Get(shortAddress, "NewShortAddress"));
            // 65 and 0 are outside the range and ignored, so 10 stays and is stored counted from
            // zero as 9.
            Set(shortAddress, "NewShortAddress", (byte)10);
            Set(shortAddress, "NewShortAddress", (byte)65);
            Set(shortAddress, "NewShortAddress", (byte)0);
            Execute(shortAddress, "SetShortAddress");
            Assert.True(Holds(driver, g => (int?)g["shortAddress"] == 9));

            // Reading again makes the controls start from the address just set.
            driver.Read();
            Execute(Get(Controls(driver), "ShortAddressVM"), "RemoveShortAddress");
            Assert.True(Holds(driver, g => g["shortAddress"].Type == JTokenType.Null));
        }
    }
}
