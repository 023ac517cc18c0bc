/*
 * Each test uploads a configuration to simulated gear of one of three kinds and reads the written
 * bytes back. Values are set in the model after FillGroups, UploadTo writes them to the device
 * address, and VerifyConfiguration compares the gear with the model. Each test then changes one
 * byte on the gear to show that verify fails. The last tests call the command line with a missing
 * or incomplete configuration file and check its return codes.
 */
using System;
using System.IO;
using System.Linq;
using DaliBusSimulator;
using SolnoTia;
using Xunit;

namespace Tests
{
    // Upload (UploadTo) and its verify (VerifyConfiguration), below the WPF upload button, and the
    // command line that runs them.
    public class SolnoTiaUploadTests
    {
        [Fact]
        public void Upload_BelowWpfButton_Multifunction_WritesModeBytesAndGroups_ThenVerifies()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            bench.UseDevice(4052899000101L, 2);
            bench.FillGroups();
            bench.Model.SetValue("ntcEnabled", false);
            bench.Model.SetValue("simpleControl", false);
            bench.Model.SetValue("isetBySw", true);
            bench.Model.SetValue("switchControlEnabled", true);
            bench.Model.SetValue("outputCurrent", 700);
            bench.Model.SetValue("linearDimmingCurve", true);
            bench.Model.SetValue("powerOnLevel", 100);
            bench.Model.SetValue("systemFailureLevel", 0);

            Assert.True(bench.Model.UploadTo(SolnoTiaBench.DeviceAddress(2)));

            var gear = bench.Bus.GearAt(2);
            var bank5 = gear.GetBank(5).Bytes;
            Assert.Equal(0x01, bank5[7]);
            // Switch control sets bit 5 and keeps the other bits of 0x03.
            Assert.Equal(0x29, bank5[3]);
            // Output current 700 is stored low byte first in bytes 4 and 5.
            Assert.Equal(700, bank5[4] | (bank5[5] << 8));
            Assert.Equal(0x01, bank5[6]);
            // The bank is locked again at the end.
            Assert.Equal(0xFE, bank5[2]);
            Assert.Equal(100, gear.Levels.PowerOn);
            Assert.Equal(0, gear.Levels.SystemFailure);

            Assert.True(bench.Model.VerifyConfiguration());

            // Setting the mode byte on the gear to 0x04 makes the gear differ from the uploaded
            // model, so verify fails.
            bank5[7] = 0x04;
            Assert.False(bench.Model.VerifyConfiguration());
            // A failed verify keeps the configuration, not what the gear holds.
            Assert.Equal(false, bench.Value("simpleControl"));
        }

        [Fact]
        public void Upload_BelowWpfButton_Funcbyte1_WritesE2Byte51_ThenVerifies()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            var gear = bench.Bus.GearAt(4);
            // Preset so the test shows which bits the upload keeps: 0x43 has bits 0, 1 and 6 set.
            gear.E2[51] = 0x43;
            bench.UseDevice(4052899000202L, 4);
            bench.FillGroups();
            bench.Model.SetValue("oneAddressMode", false);
            bench.Model.SetValue("ntcEnabled", true);
            bench.Model.SetValue("switchControlEnabled", false);
            bench.Model.SetValue("linearDimmingCurve", false);
            bench.Model.SetValue("powerOnLevel", 50);
            bench.Model.SetValue("systemFailureLevel", 255);

            Assert.True(bench.Model.UploadTo(SolnoTiaBench.DeviceAddress(4)));

            // Bits 0, 1 and 6 are kept; bit 2 set for two addresses, NTC bit 4, no switch bit 5.
            Assert.Equal(0x57, gear.E2[51]);
            Assert.Equal(50, gear.Levels.PowerOn);
            Assert.Equal(255, gear.Levels.SystemFailure);
            Assert.True(bench.Model.VerifyConfiguration());

            // Setting switch bit 5 on the gear contradicts switchControlEnabled being false.
            gear.E2[51] |= 0x20;
            Assert.False(bench.Model.VerifyConfiguration());
        }

        [Fact]
        public void Upload_BelowWpfButton_Funcbyte2_WritesBank5AndColour_ThenVerifies()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            var gear = bench.Bus.GearAt(6);
            bench.UseDevice(4052899000303L, 6);
            // Read first, as the program does before an upload, so the read-only colour limits are
            // in the configuration too.
            bench.Model.ReadParameters();
            bench.FillGroups();
            bench.Model.SetValue("ntcEnabled", false);
            bench.Model.SetValue("switchControlEnabled", true);
            bench.Model.SetValue("outputCurrent", 350);
            bench.Model.SetValue("linearDimmingCurve", false);
            bench.Model.SetValue("powerOnColourTc", 333);

            Assert.True(bench.Model.UploadTo(SolnoTiaBench.DeviceAddress(6)));

            var bank5 = gear.GetBank(5).Bytes;
            // 0x88 -> NTC bit 3 cleared, switch bit 5 set, bit 7 kept.
            Assert.Equal(0xA0, bank5[3]);
            Assert.Equal(350, bank5[4] | (bank5[5] << 8));
            Assert.Equal(0x00, bank5[6]);
            // 333 is 0x014D, so byte 8 holds 0x4D and byte 9 holds 0x01, low byte first.
            Assert.Equal(333, bank5[8] | (bank5[9] << 8));
            Assert.Equal(0xFE, bank5[2]);
            Assert.True(bench.Model.VerifyConfiguration());

            // Byte 9 set to 0x02 makes the stored colour 0x024D = 589, no longer 333.
            bank5[9] = 0x02;
            Assert.False(bench.Model.VerifyConfiguration());
        }

        [Fact]
        public void CommandLine_AsAppCallsIt_MissingConfigurationFileGives2()
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");

            Assert.Equal(2, bench.Model.CommandLine(new[] { Path.Combine(AppContext.BaseDirectory, "missing.json"), "-p", "SIM", "-a", "2" }));
        }

        [Theory]
        [InlineData("{ \"name\": \"other\", \"parameters\": {} }")]
        [InlineData("{ \"gtin\": \"4052899000101\" }")]
        public void CommandLine_AsAppCallsIt_JsonWithoutGtinOrParametersGives3(string json)
        {
            var bench = SolnoTiaBench.Load("solnotia-bus.json");
            // A unique name in the temp folder, deleted in finally even when the assertion fails.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            File.WriteAllText(file, json);
            try
            {
                // Each file lacks either gtin or parameters, and either gap gives 3.
                Assert.Equal(3, bench.Model.CommandLine(new[] { file, "-p", "SIM", "-a", "2" }));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
