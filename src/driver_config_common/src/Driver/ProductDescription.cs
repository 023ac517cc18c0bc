using System.Collections.Generic;
using driver_config_common.src.Driver.Parameters;

namespace driver_config_common.src.Driver
{
    /// <summary>
    /// One product as the installation config file products.json describes it.
    /// </summary>
    public class ProductDescription
    {
        public long Gtin { get; set; }
        public string Name { get; set; }
        // "major.minor"; a product without one matches every software version of its GTIN
        public string SoftwareVersion { get; set; }
        public string ProductRevision { get; set; }
        public bool HasExtendedSwVersion { get; set; }
        public bool CreateCandidate { get; set; }
        // null for a single-mode product
        public MultiModeBootstrapInfo MultiModeBootstrapInfo { get; set; }
        public Dictionary<DriverMode, Dictionary<GroupInstance, InstanceDescription>> ModeDescriptions { get; set; } = new Dictionary<DriverMode, Dictionary<GroupInstance, InstanceDescription>>();
        public TransferSettings TransferSettings { get; set; }
        public IntraInstanceDependencies IntraInstanceDependencies { get; set; }
        public FeatureGroupConfiguration FeatureGroupConfiguration { get; set; }
    }

    /// <summary>
    /// How the mode of a multi-mode driver is read and written: the read and write scripts of
    /// feature group GroupToRead carry the raw mode value in the variable CompareId, and ModeMap
    /// turns the raw value into a mode.
    /// </summary>
    public class MultiModeBootstrapInfo
    {
        public Dictionary<long, DriverMode> ModeMap { get; set; }
        public string GroupToRead { get; set; }
        public string CompareId { get; set; }
    }

    /// <summary>
    /// The feature groups of one instance in one mode, in upload order.
    /// </summary>
    public class InstanceDescription
    {
        public List<string> Groups { get; set; } = new List<string>();
        public IEnumerable<ParameterLinks> InterGroupParameterLinks { get; set; } = new List<ParameterLinks>();
    }

    public class TransferSettings
    {
        public UploadSettings Upload { get; set; }
        public VerificationSettings Verification { get; set; }
    }

    public class UploadSettings
    {
        public UploadTiming Timing { get; set; }
    }

    public class UploadTiming
    {
        // milliseconds between the end of an upload and the read-back
        public long? DelayBeforeVerify { get; set; }
    }

    public class VerificationSettings
    {
        // parameters whose read-back value replaces the reference instead of being compared
        public string[] ReadValueIsAlwaysCorrect { get; set; }
    }

    public class IntraInstanceDependencies
    {
        public OverrideLinkedInstance OverrideLinkedInstance { get; set; }
    }

    public class OverrideLinkedInstance
    {
        public DriverMode TargetMode { get; set; }
        public GroupInstance TargetInstance { get; set; }
        public string TargetGroupId { get; set; }
        public DriverMode WithMode { get; set; }
        public GroupInstance WithInstance { get; set; }
    }

    public class FeatureGroupConfiguration
    {
        public InternalThermalProtectionConfig InternalThermalProtectionConfig { get; set; }
    }

    public class InternalThermalProtectionConfig
    {
        public bool EnforceDeratingTempShutdownTemp5degreeDiff { get; set; }
    }
}
