using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using driver_config_common;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.IO.InfineonNLM;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.NFC;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;
using Elvotra;
using FenviNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tags through the reader stand-in that --enable-file-nfc selects, read and written with the
    /// objects App builds (the window's handlers join in a later step).
    /// </summary>
    // Both classes use the one tag folder of the file reader.
    [Collection("NFC tag folder")]
    public class PeltatiaNfcTests
    {
        readonly FileObjectStore files;
        readonly ParameterMapLoader mapLoader;
        readonly IProductDescriptionProvider products;
        readonly IFeaturegroupTransactionInfoStore txInfoStore;
        readonly Parser parser = new Parser();

        public PeltatiaNfcTests()
        {
            var fileNames = new FileNames("PELTATIA", new Version(1, 0), new PELTATIANames());
            mapLoader = new ParameterMapLoader(fileNames.InstallationConfigFilesPath);
            files = new FileObjectStore(fileNames);
            files.LoadFiles();
            var factory = new FileObjectDependentFactory(mapLoader);
            products = factory.CreateProductDescriptionProvider(files);
            txInfoStore = factory.CreateStore(files);
        }

        // The file reader with the given files as the tags in its field, opened
        IPortNFC Reader(params (string name, string text)[] tagFiles)
        {
            if (Directory.Exists(FileNames.NFCFileDoubleFolder))
            {
                Directory.Delete(FileNames.NFCFileDoubleFolder, true);
            }
            var port = (IPortNFC)new PortWatcherNFCFileDouble(new BootstrapParameterLoaderFactory(mapLoader)).getPorts().Single();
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

        (NFCDriverInfo, ProductDescription, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>>) Read(IElvotraTag tag)
        {
            NFCIdentity id = tag.Identity;
            var info = new NFCDriverInfo(id.Gtin, id.Serial, id.SwVersion, id.MemMapVersions, id.ProductRevision, id.HardwareRevision);
            ProductDescription product = products.GetDeviceInfo(info.gtin, info.swVersion);
            var downloader = new UniversalParameterDownloader(txInfoStore, new InfineonParameterLoader(), parser,
                files.deviceDescriptions.featureGroups, new AvailableModeCalculator());
            var config = downloader.ReadMainConfig(product, new HardwareInterfaces(null, tag), ParameterAccessibility.Normal, null, false, true,
                mapLoader.GetParameterMap(info.MemMapVersions), null, false);
            return (info, product, config);
        }

        [Fact]
        public void ReadFromTagFile_IdentifiesDriverAndReadsItsParameters()
        {
            IPortNFC reader = Reader(TagFile("nfc-tag-300001.json"));

            var (info, product, config) = Read(reader.GetElvotraTags().Single());

            Assert.Equal((4052899000011L, 300001L, "1.2", "1.0", 'B', 3u),
                (info.gtin, info.serial, info.swVersion.ToString(), info.MemMapVersions.ToString(), info.productRevision.Value, info.hardwareRevision.Value));
            Assert.Equal("LED driver 35 W, one channel", product.Name);
            var channel = config[DriverMode.Single__INVALID][GroupInstance.Channel1];
            Assert.Equal(350L, channel.GetValue("outputCurrent"));
            Assert.Equal(254L, channel.GetValue("maxLevel"));
            Assert.Equal(true, channel.GetValue("thermalDeratingEnabled"));
            Assert.Equal(1L, channel.GetValue("physicalMinimum"));
        }

        [Fact]
        public void UploadToTagFile_WritesOnlyChangedBlocksAndVerifies()
        {
            IPortNFC reader = Reader(TagFile("nfc-tag-300001.json"));
            IElvotraTag tag = reader.GetElvotraTags().Single();
            var (_, product, _) = Read(tag);
            string example = Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles", "examples", "single-channel.json");
            var config = new MainConfigLoader(txInfoStore, parser, files.deviceDescriptions.featureGroups)
                .LoadConfigFromFile(new Configuration(example), product.ModeDescriptions, false);
            ParameterMap map = mapLoader.GetParameterMap(tag.Identity.MemMapVersions);

            var hw = new HardwareInterfaces(null, tag);
            var uploader = new UniversalParameterUploader(new AvailableModeCalculator(), new GroupUploader(parser),
                groups => txInfoStore.GetUploadScripts(groups, false), new DriverModeFinder());
            var (ok, modes) = uploader.UploadTo(product, config, hw, ParameterAccessibility.Normal, map, null, false);
            Dictionary<uint, byte[]> blocks = new BufferWriteOptimizer(4).CalculateBlocksToWrite(hw.NfcBuffer);

            Assert.True(ok);
            // bank 5 starts at byte 46: current, soft start (block 12), levels (13, 14), derating level,
            // dimming curve and dip-switch currents (14 to 16)
            Assert.Equal(new uint[] { 12, 13, 14, 15, 16 }, blocks.Keys.OrderBy(k => k));
            Assert.True(tag.WriteFullBuffer(blocks));
            var (_, _, readBack) = Read(reader.GetElvotraTags().Single());
            var (matching, _) = new ConfigurationVerifier(product.ModeDescriptions).DoVerifyOf(config, modes, readBack, DriverMode.Single__INVALID, null);
            Assert.True(matching);
        }

        [Fact]
        public void TagFolder_ListsOnlyElvotraTags()
        {
            string blank = "[" + string.Join(", ", new byte[512]) + "]";

            Assert.Empty(Reader().GetElvotraTags());
            Assert.Empty(Reader(("blank.json", blank), ("notes.txt", "no tag")).GetElvotraTags());
            Assert.Equal(new[] { 300001L, 300002L },
                Reader(TagFile("nfc-tag-300001.json"), TagFile("nfc-tag-300002.json")).GetElvotraTags().Select(t => t.Identity.Serial));
        }

        [Theory]
        [InlineData(6, 0)]
        [InlineData(2, 1)]
        [InlineData(5, 32)]
        public void TagMemory_RefusesLocationsOutsideItsBanks(byte bank, byte location)
        {
            NFCBuffer buffer = Reader(TagFile("nfc-tag-300001.json")).GetElvotraTags().Single().GetFullBuffer();

            Assert.Throws<InvalidDataException>(() => buffer.WriteMemory(bank, location, 1));
        }
    }
}
