/*
 * Minimal IUI_DriverInfo that holds only a GTIN and a software version. The other get-only
 * properties are never assigned, so they keep their defaults. The nullable revisions are null,
 * serial is 0, and MemMapVersions has its type's default.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.ParameterMaps;
using FenviNor.ViewModels.Controls;
using FenviNor.Visualization.Histograms;
using Newtonsoft.Json;
using NLog;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Windows;

namespace FenviNor
{
    public class UI_Stub_DriverInfo : IUI_DriverInfo
    {
        public UI_Stub_DriverInfo(long gtin, DriverSoftwareVersion softwareVersion)
        {
            this.gtin = gtin;
            swVersion = softwareVersion;
        }

        public DriverSoftwareVersion swVersion { get; }

        public MemMapVersions MemMapVersions { get; }

        public char? productRevision { get; }

        public uint? hardwareRevision { get; }

        public long gtin { get; }
        public long serial { get; }
    }
}
