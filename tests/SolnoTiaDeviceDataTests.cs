/*
 * The tests load a simulated DALI bus through SolnoTiaBench and read gear on it. First they read
 * identity from bank 0 for a DALI-2 and a DALI-1 device. Then they run ReadParameters for three
 * device kinds, each chosen with UseDevice by GTIN and short address before the read, and check
 * the resulting values in the model through bench.Value. The colour test also checks every group
 * control against the language table. The last tests cover the AddOne converter and sending a
 * temporary colour together with a light level.
 */
using System.Collections.Generic;
using System.Reflection;
using DaliBusSimulator;
using SolnoTia;
using Xunit;

namespace Tests
{
    // Reading device data: identity from bank 0, then ReadParameters (below the WPF status calls
    // of ReadDeviceDataButtonPressed).
    public class SolnoTiaDeviceDataTests
    {
        [Theory]
        [InlineData(2, 4052899000101L, 305419896L, "1.2.300")]     // DALI-2 bank 0
        [InlineData(4, 4052899000202L, 2864434397L, "3.0.4660")]   // DALI-1 bank 0
        public void ReadIdentity_FollowsTheBank0LayoutOfTheDaliVersion(int shortAddress, long gtin, long serial, string version)
        {
            // A fresh bench for each case, so no gear state carries over.
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            byte address = SolnoTiaBench.DeviceAddress(shortAddress);

            // GTIN, serial and version must come out right for both DALI versions, although bank 0
            // is laid out differently in each.
            Assert.Equal(gtin, bench.Dali.ReadGTIN(address));
            Assert.Equal(serial, bench.Dali.ReadSerial(address));
            Assert.Equal(version, bench.Dali.ReadSwVersion(address));
        }

        [Fact]
        public void ReadParameters_Multifunction_TakesModeAndGroupsFromTheGear()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.UseDevice(4052899000101L, 2);

            bench.Model.ReadParameters();

            // Bank 5: mode 4 at 0x07 is simple control, 0x03 = 0x09 has no switch bit.
            Assert.Equal(true, bench.Value("simpleControl"));
            Assert.Equal(true, bench.Value("isetBySw"));
            Assert.Equal(false, bench.Value("ntcEnabled"));
            Assert.Equal(false, bench.Value("switchControlEnabled"));
            Assert.Equal(350, bench.Value("outputCurrent"));
            Assert.Equal(false, bench.Value("linearDimmingCurve"));
            Assert.Equal(200, bench.Value("powerOnLevel"));
            Assert.Equal(100, bench.Value("systemFailureLevel"));
            Assert.Equal(8, bench.Value("_defaultConnectorMode"));
        }

        [Fact]
        public void ReadParameters_Funcbyte1_TakesTheModeFromE2Byte51()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.UseDevice(4052899000202L, 4);

            bench.Model.ReadParameters();

            // E2[51] = 0x30: bit 2 clear, NTC bit 4 and switch bit 5 set.
            Assert.Equal(true, bench.Value("oneAddressMode"));
            Assert.Equal(true, bench.Value("ntcEnabled"));
            Assert.Equal(true, bench.Value("switchControlEnabled"));
            // Bank 5 byte 6 bit 0: the dimming curve the light level percentage reads.
            Assert.Equal(true, bench.Value("linearDimmingCurve"));
            Assert.Equal(254, bench.Value("powerOnLevel"));
        }

        [Fact]
        public void ReadParameters_Funcbyte2TunableWhite_TakesBank5AndColourLimits()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.UseDevice(4052899000303L, 6);

            bench.Model.ReadParameters();

            // Bank 5: 0x03 = 0x88 is NTC on, switch off; curve byte bit 0 set.
            Assert.Equal(true, bench.Value("ntcEnabled"));
            Assert.Equal(false, bench.Value("switchControlEnabled"));
            Assert.Equal(700, bench.Value("outputCurrent"));
            Assert.Equal(true, bench.Value("linearDimmingCurve"));
            Assert.Equal(3, bench.Value("_physicalMinimum"));
            // Device type 8 colour limits come through QUERY COLOUR VALUE and DTR1/DTR0.
            Assert.Equal(153, bench.Value("ch1Tc"));
            Assert.Equal(370, bench.Value("ch2Tc"));
            Assert.Equal(250, bench.Value("powerOnColourTc"));
            // Querying colour value 2 directly on the gear gives the same 250 that ReadParameters
            // stored as powerOnColourTc.
            Assert.Equal(250, bench.Dali.QueryColourValue(SolnoTiaBench.DeviceAddress(6), 2));

            // Every control of its groups has the tooltip text the group view binds (ControlModel.ToolTip).
            bench.FillGroups();
            var lang = (IDictionary<string, object>)bench.Model.Lang;
            // Reads each group's private _json through reflection and walks its controls
            // dynamically. The assert message is the control id, so a failure names the control
            // that lacks a tooltip or whose tooltip key is missing from Lang.
            foreach (ParameterGroupModel group in bench.Model.ParametersByGroup)
                foreach (dynamic control in ((dynamic)typeof(ParameterGroupModel).GetField("_json", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(group)).controls)
                    Assert.True(control.tooltip != null && lang.ContainsKey((string)control.tooltip), (string)control.id);
        }

        [Fact]
        public void AddOneConverter_StoresBackTheValueItShowsLessOne()
        {
            // AddOne is not public, so it is created by name from the assembly that defines
            // ParameterConverter.
            var converter = (ParameterConverter)System.Activator.CreateInstance(typeof(ParameterConverter).Assembly.GetType("SolnoTia.AddOne"));

            // Round trip: 5 shows as 6.0, and 6.0 stores back as 5.
            Assert.Equal(6.0, converter.ModelToVM(5));
            Assert.Equal(5, converter.VMToModel(6.0));
        }

        [Fact]
        public void TransferCurrentColour_AppliesTheTemporaryColourWithTheLevel()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.UseDevice(4052899000303L, 6);
            // Private fields are set through the bench: colour 300 and level 90.
            SolnoTiaBench.Set(bench.Model, "_currentColour", (ushort)300);
            SolnoTiaBench.Set(bench.Model, "_lightLevel", (byte)90);

            bench.Model.TransferCurrentColour();

            // Both the colour and the actual level end up on the gear after one transfer.
            var gear = bench.Bus.GearAt(6);
            Assert.Equal(300, gear.Colour.TcMirek);
            Assert.Equal(90, gear.Levels.Actual);
        }
    }
}
