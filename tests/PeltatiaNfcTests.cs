/*
 * Exercises the file-backed NFC reader, in which tags are JSON byte images lying in one shared
 * folder. Reader resets that folder, opens the single port the file port watcher offers, and only
 * then places the given files as tags. One test reads a tag through the main window view model
 * with an empty UI builder and checks identity and channel values. The others check which files
 * count as tags and that the tag buffer refuses writes outside its banks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using driver_config_common;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces.NFC;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;
using Elvotra;
using FenviNor;
using Newtonsoft.Json.Linq;
using PELTATIA;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tags through the reader stand-in that --enable-file-nfc selects: read by the main window's
    /// view model (its upload is in PeltatiaMainWindowTests), listed and written by the tag memory.
    /// </summary>
    // Both classes use the one tag folder of the file reader.
    [Collection("NFC tag folder")]
    public class PeltatiaNfcTests
    {
        /// <summary>
        /// Parameter maps of the PELTATIA installation files, passed to the bootstrap loader
        /// factory of every port watcher.
        /// </summary>
        readonly ParameterMapLoader mapLoader = new ParameterMapLoader(new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames()).InstallationConfigFilesPath);

        // The file reader with the given files as the tags in its field, opened
        IPortNFC Reader(params (string name, string text)[] tagFiles)
        {
            // Deleted so each Reader starts without tags left by an earlier test.
            if (Directory.Exists(FileNames.NFCFileDoubleFolder))
            {
                Directory.Delete(FileNames.NFCFileDoubleFolder, true);
            }
            // Single throws unless the watcher offers exactly one port.
            var port = (IPortNFC)new PortWatcherNFCFileDouble(new BootstrapParameterLoaderFactory(mapLoader)).getPorts().Single();
            // Files are written only after Open; the folder was just deleted, so it must exist
            // again by now for File.WriteAllText to succeed.
            port.Open();
            foreach (var (name, text) in tagFiles)
            {
                File.WriteAllText(Path.Combine(FileNames.NFCFileDoubleFolder, name), text);
            }
            return port;
        }

        static (string, string) TagFile(string name)
        {
            return (name, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name)));
        }

        [Fact]
        public void ReadFromTag_BelowParameterViews_ShowsIdentityAndParametersOfTheTag()
        {
            var window = new PeltatiaMainWindowTests.Window(Reader(TagFile("nfc-tag-300001.json")));
            // An empty entry list keeps reading from building any controls; the discards ignore
            // method and arguments.
            window.Set("parameterUIBuilder", PeltatiaModConfigTests.Implement("FenviNor.IParameterUIBuilder", (_, _) => new List<ParameterUIEntry>()));

            window.Call("ReadDeviceDataButtonPressed");

            var info = (IUI_DriverInfo)window.Property("CurrentInfo");
            // The expected identity and channel values are those stored in nfc-tag-300001.json.
            Assert.Equal((4052899000011L, 300001L, "1.2", "1.0", 'B', 3u),
                (info.gtin, info.serial, info.swVersion.ToString(), info.MemMapVersions.ToString(), info.productRevision.Value, info.hardwareRevision.Value));
            Assert.Equal("LED driver 35 W, one channel", window.Property("DeviceName"));
            var channel = window.Config[DriverMode.Single__INVALID][GroupInstance.Channel1];
            Assert.Equal(350L, channel.GetValue("outputCurrent"));
            Assert.Equal(254L, channel.GetValue("maxLevel"));
            Assert.Equal(true, channel.GetValue("thermalDeratingEnabled"));
            Assert.Equal(1L, channel.GetValue("physicalMinimum"));
        }

        [Fact]
        public void TagFolder_ListsOnlyElvotraTags()
        {
            // 512 zero bytes written as a JSON array, the same form as a tag image.
            string blank = "[" + string.Join(", ", new byte[512]) + "]";
            // the serial's low byte: 300002
            var other = JArray.Parse(TagFile("nfc-tag-300001.json").Item2);
            other[14] = 226;

            Assert.Empty(Reader().GetElvotraTags());
            Assert.Empty(Reader(("blank.json", blank), ("notes.txt", "no tag")).GetElvotraTags());
            // Assert.Equal compares sequences in order, so the tags must be listed as 300001 then
            // 300002.
            Assert.Equal(new[] { 300001L, 300002L },
                Reader(TagFile("nfc-tag-300001.json"), ("nfc-tag-300002.json", other.ToString())).GetElvotraTags().Select(t => t.Identity.Serial));
        }

        [Theory]
        [InlineData(6, 0)]
        [InlineData(2, 1)]
        public void TagMemory_RefusesLocationsOutsideItsBanks(byte bank, byte location)
        {
            NFCBuffer buffer = Reader(TagFile("nfc-tag-300001.json")).GetElvotraTags().Single().GetFullBuffer();

            // Assert.Throws requires exactly InvalidDataException, not a derived type.
            Assert.Throws<InvalidDataException>(() => buffer.WriteMemory(bank, location, 1));
        }
    }
}
