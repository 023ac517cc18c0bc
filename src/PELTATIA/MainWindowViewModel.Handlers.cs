/*
 * Reads driver configurations from a DALI bus or an NFC tag, creates default configurations or
 * loads them from JSON, lets the user edit them through generated parameter groups, and writes
 * them back with verification. An automatic mode keeps writing every compatible driver on the bus.
 * ShowConfiguration is the one place that sets the shared display state (CurrentInfo,
 * displayedProductDescription, displayedConfig, readAutoSmartParams), which editing, saving,
 * uploading and smart data all reuse. Every hardware step is bracketed by Connect and Close, and
 * the Connected flag lets a nested Connect reuse a port that is already open. Status lines go to
 * the logger and, through the dispatcher, to the bound StatusLog.
 */
using driver_config_common;
using driver_config_common.Ports;
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.AutoParameters;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.IO.InfineonNLM;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using driver_config_common.src.DriverInterfaces.NFC;
using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;
using driver_config_common.src.MVVM;
using driver_config_common.src.Ports.USB;
using driver_config_common.src.Updating;
using Elvotra;
using FenviNor;
using FenviNor.ViewModels;
using FenviNor.ViewModels.Controls;
using FenviNor.ViewModels.RealTimeControls;
using FenviNor.Visualization.Histograms;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;

namespace PELTATIA
{
    using InstanceConfigs = Dictionary<GroupInstance, IInstanceConfig>;

    /// <summary>
    /// The rest of the main window's view model: what App hands in, the state the window binds, the
    /// status log, the adapter port and the button handlers.
    /// </summary>
    internal partial class MainWindowViewModel
    {
        /// <summary>
        /// Status colours as ARGB strings passed to StatusInfo: White for progress, Green for
        /// success, Yellow for warnings and update notices, Red for failures.
        /// </summary>
        private const string White = "#ffffffff";
        private const string Green = "#ff00ff00";
        private const string Yellow = "#ffffff00";
        private const string Red = "#ffff0000";

        private readonly IDispatcher dispatcher;
        private readonly IFileObjectStore fileObjects;
        private readonly IParser ioParser;
        private readonly IWindowFactory windowFactory;
        private readonly IHDCFileObjectDependentFactory peltatiaFileObjectDependentFactory;
        private readonly LogLevelConfigurator logLevelConfigurator;
        private readonly IAppNames appNames_;
        private readonly IParameterMapLoader parameterMapLoader;
        private readonly BufferWriteOptimizer bufferWriteOptimizer;
        private readonly IDaliCurrentDriverOutputStatusProvider outputStatusProvider;
        private readonly IConfigToHistogramMapper configToHistogramMapper;
        private readonly Action aboutAction;
        private readonly DriverModeFinder driverModeFinder;
        private readonly AvailableModeCalculator availableModeCalculator;
        private readonly IProductDescriptionProvider productDescriptionProvider;
        private readonly IFeaturegroupTransactionInfoStore txInfoStore;
        private readonly IParameterUIBuilder parameterUIBuilder;

        /// <summary>
        /// The product, configuration and parameter entries on screen. ShowConfiguration sets them
        /// together, and they stay null until the first read, create or load, so HasConfiguration
        /// and DisplayedMode depend on them.
        /// </summary>
        private ProductDescription displayedProductDescription;
        private Dictionary<DriverMode, InstanceConfigs> displayedConfig;
        private List<ParameterUIEntry> parameterEntries;
        /// <summary>
        /// Set from the create window and passed to the parameter UI builder on every refresh;
        /// reads and loads leave it unchanged.
        /// </summary>
        private bool elvotraMode;
        /// <summary>
        /// At most one poller exists, because SetDALISmartDataPoller stops the old one before it
        /// creates another.
        /// </summary>
        private SmartDataPoller smartDataPoller;
        private bool _smartDataTabOpenValue;
        /// <summary>
        /// Backs only the command part of OperationOngoing; polling is tracked separately by
        /// SmartDataPollActive.
        /// </summary>
        private bool commandOngoing;
        private LoggerDecoderViewModel loggerDecoderVM;
        /// <summary>
        /// Auto smart data parameters from the last read, kept so a reset can rebuild the smart
        /// data view without reading again; null for created or loaded configurations.
        /// </summary>
        private List<(DriverMode, GroupInstance, AutoSmartDataParameter)> readAutoSmartParams;
        private common_wpf.ViewModels.TopBarViewModel cached_TopBarVM;

        /// <summary>
        /// Stores the services, fills the adapter list from the port watcher's current ports,
        /// starts with no DALI selection and logs the application name and version.
        /// </summary>
        public MainWindowViewModel(
            IDispatcher dispatcher,
            IFileObjectStore fileObjectStore,
            IPortWatcher portWatcher,
            IParser ioParser,
            Updater updater,
            IWindowFactory windowFactory,
            IFileObjectDependentFactory fileObjectDependentFactory,
            IHDCFileObjectDependentFactory peltatiaFileObjectDependentFactory,
            LogLevelConfigurator logLevelConfigurator,
            IAppNames appNames,
            IParameterMapLoader parameterMapLoader,
            BufferWriteOptimizer bufferWriteOptimizer,
            IDaliCurrentDriverOutputStatusProvider daliCurrentDriverOutputStatusProvider,
            IConfigToHistogramMapper configToHistogramMapper,
            Action aboutAction,
            DriverModeFinder driverModeFinder,
            AvailableModeCalculator availableModeCalculator,
            string appVersion)
        {
            this.dispatcher = dispatcher;
            fileObjects = fileObjectStore;
            this.ioParser = ioParser;
            this.windowFactory = windowFactory;
            this.peltatiaFileObjectDependentFactory = peltatiaFileObjectDependentFactory;
            this.logLevelConfigurator = logLevelConfigurator;
            appNames_ = appNames;
            this.parameterMapLoader = parameterMapLoader;
            this.bufferWriteOptimizer = bufferWriteOptimizer;
            outputStatusProvider = daliCurrentDriverOutputStatusProvider;
            this.configToHistogramMapper = configToHistogramMapper;
            this.aboutAction = aboutAction;
            this.driverModeFinder = driverModeFinder;
            this.availableModeCalculator = availableModeCalculator;

            StatusLog = new ObservableCollection<StatusInfo>();
            AdapterList = new ObservableCollection<ICompatiblePort>(portWatcher.getPorts());
            DaliBusItems = new List<DisplayableDaliBusItem>();
            // -1 means no DALI address is selected; DeviceSelected treats any index outside
            // DaliBusItems as no device.
            AddressSelectedIndex = -1;
            Status(appNames.AppName + " " + appVersion, White);

            // Runs before productDescriptionProvider, txInfoStore and parameterUIBuilder are
            // assigned below, so it cannot rely on any of them.
            LoadConfigFilesWithUI();
            productDescriptionProvider = fileObjectDependentFactory.CreateProductDescriptionProvider(fileObjects);
            txInfoStore = fileObjectDependentFactory.CreateStore(fileObjects);
            // These three are built once from fileObjects and never replaced.
            parameterUIBuilder = peltatiaFileObjectDependentFactory.CreateParameterUIBuilder(availableModeCalculator, fileObjects.deviceDescriptions.featureGroups);

            // Update messages arrive later through the callback and appear as yellow status lines.
            updater.CheckForUpdatesInBackground(message => Status(message, Yellow));
        }

        #region bindable state
        public ObservableCollection<StatusInfo> StatusLog { get; }
        public IUI_DriverInfo CurrentInfo { get; set; }
        public SmartDataViewModel ActiveSmartDataViewModel { get; set; }
        public ObservableCollection<ICompatiblePort> AdapterList { get; set; }
        public ICompatiblePort SelectedPort { get; set; }
        public List<DisplayableDaliBusItem> DaliBusItems { get; set; }
        public int AddressSelectedIndex { get; set; }
        public List<IParameterGroupModel> ParameterGroups { get; private set; }
        public List<ImageSource> Histograms { get; private set; }
        public bool SmartDataPollActive { get; set; }
        /// <summary>
        /// True while a command runs or smart data is polled. The setter changes only the command
        /// flag, so setting it false during polling still reads true.
        /// </summary>
        public bool OperationOngoing { get => commandOngoing || SmartDataPollActive; set => commandOngoing = value; }
        public bool Connected { get; set; }
        public bool AutomaticModeOn { get; set; }
        public bool AssignShortAddresses { get; set; }

        public bool DaliAdapterSelected => SelectedPort is ICompatibleDaliPort;
        public bool NFCAdapterSelected => SelectedPort is IPortNFC;
        public bool AdapterSelected => SelectedPort != null;
        /// <summary>
        /// An NFC adapter counts as a selected device at once, since the tag is looked up when it
        /// is used. A DALI adapter also needs AddressSelectedIndex inside DaliBusItems: with two
        /// scanned drivers, index 2 gives false.
        /// </summary>
        public bool DeviceSelected => NFCAdapterSelected || (DaliAdapterSelected && AddressSelectedIndex >= 0 && AddressSelectedIndex < DaliBusItems.Count);
        public bool HasConfiguration => displayedConfig != null;
        /// <summary>
        /// True before any configuration is shown, because there are no entries yet that could fail
        /// validation.
        /// </summary>
        public bool NoParameterValidationErrors => parameterEntries == null || !parameterEntries.HasValidationErrors();

        public string DeviceName => displayedProductDescription?.Name;
        /// <summary>
        /// Null while no driver info is shown.
        /// </summary>
        public string ProductCode => CurrentInfo?.gtin.ToString();
        public string Serial => CurrentInfo?.serial.ToString();
        public string SwVersion => CurrentInfo?.swVersion?.ToString();
        public char? ProductRevision => CurrentInfo?.productRevision;
        public uint? HardwareRevision => CurrentInfo?.hardwareRevision;
        #endregion

        #region helpers
        /// <summary>
        /// The command runs its action on a background thread while OperationOngoing is set; an
        /// exception ends the operation with a red status line and closes the port.
        /// </summary>
        private ICommand CreateDelegateCommand(Action doit, Func<object, bool> canExecute = null)
        {
            // Wraps the action so that OperationOngoing is true while it runs and false
            // afterwards, even when it throws.
            return new ViewModelCommand(() =>
            {
                OperationOngoing = true;
                try
                {
                    doit();
                }
                catch (Exception e)
                {
                    // Any exception ends the operation: it is logged, shown in red, and the port
                    // is closed.
                    logger.Error(e);
                    Status("Error: " + e.Message, Red);
                    // Closing clears Connected, so the next Connect opens the port again instead
                    // of assuming it is still open.
                    Close();
                }
                finally
                {
                    OperationOngoing = false;
                }
            }, canExecute);
        }

        /// <summary>
        /// An ICommand that executes through DelegateCommand and takes its enablement from the
        /// optional canExecute; a null canExecute leaves the command always enabled.
        /// </summary>
        private class ViewModelCommand : ICommand
        {
            private readonly DelegateCommand command;
            private readonly Func<object, bool> canExecute;

            public ViewModelCommand(Action action, Func<object, bool> canExecute)
            {
                command = new DelegateCommand(action);
                this.canExecute = canExecute;
            }

            public bool CanExecute(object parameter)
            {
                return canExecute == null || canExecute(parameter);
            }

            public void Execute(object parameter)
            {
                command.Execute(parameter);
            }

            /// <summary>
            /// Enablement is re-queried whenever WPF's CommandManager raises RequerySuggested, so
            /// this class never raises the event itself.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { CommandManager.RequerySuggested += value; }
                remove { CommandManager.RequerySuggested -= value; }
            }
        }

        /// <summary>
        /// Logs the line at once, then adds it to StatusLog through the dispatcher, because the
        /// bound collection must change on the UI thread while handlers run in the background.
        /// </summary>
        private void Status(string text, string colour)
        {
            logger.Info(text);
            dispatcher.Dispatch(() => StatusLog.Add(new StatusInfo(text, colour)));
        }

        private void StatusReady_()
        {
            Status("Ready", Green);
        }

        /// <summary>
        /// Used here for DeviceName and NoParameterValidationErrors, whose changes are announced
        /// explicitly.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Opens the selected adapter; an open port stays in use until Close.
        /// </summary>
        private bool Connect()
        {
            // Returns at once when already connected, so a call made while an operation already
            // holds the port reuses it instead of opening it again.
            if (Connected)
            {
                return true;
            }
            if (SelectedPort is IPortNFC nfc)
            {
                // NFC Open returns no result, so an NFC adapter always counts as connected here; a
                // DALI port counts only when its Open returns true.
                nfc.Open();
                Connected = true;
            }
            else if (SelectedPort is ICompatibleDaliPort dali)
            {
                Connected = dali.Open();
            }
            // Also reached when no adapter is selected, which leaves Connected false.
            if (!Connected)
            {
                Status("Port not available", Red);
            }
            return Connected;
        }

        private void Close()
        {
            // The reader's RF field is switched off before the NFC port closes.
            if (SelectedPort is IPortNFC nfc)
            {
                nfc.SetRF(false);
                nfc.Close();
            }
            else if (SelectedPort is ICompatibleDaliPort dali)
            {
                dali.Close();
            }
            // Cleared in every case, even with no adapter selected, so the next Connect always
            // tries to open the port again.
            Connected = false;
        }

        private bool IsExtended(long gtin, DriverSoftwareVersion swVersion)
        {
            // A product the provider does not know counts as not extended.
            return productDescriptionProvider.GetDeviceInfo(gtin, swVersion)?.HasExtendedSwVersion ?? false;
        }

        /// <summary>
        /// Throws when AddressSelectedIndex is -1 or past the end of the list, so it is valid only
        /// while a DALI driver is selected.
        /// </summary>
        private DisplayableDaliBusItem SelectedBusItem => DaliBusItems[AddressSelectedIndex];

        /// <summary>
        /// The one tag in the reader's field, or null with a status line when there are none or
        /// several.
        /// </summary>
        private IElvotraTag SingleTag()
        {
            // Casts SelectedPort to IPortNFC, so this is called only on the NFC path.
            List<IElvotraTag> tags = ((IPortNFC)SelectedPort).GetElvotraTags();
            if (tags.Count != 1)
            {
                Status("Wrong number of tags available", Red);
                return null;
            }
            return tags[0];
        }

        private ParameterAccessibility AccessibilityOf(DisplayableDaliBusItem item)
        {
            // A product without multi-mode bootstrap info is always Normal; otherwise the second
            // value of the solver's result decides.
            return item.productDescription.MultiModeBootstrapInfo == null ? ParameterAccessibility.Normal
                : DaliParameterAccessibilitySolver.GetDaliDriverAccessibility(item).Item2;
        }

        private UniversalParameterDownloader Downloader()
        {
            // A fresh downloader per call, built from the same store, parser, feature groups and
            // mode calculator.
            return new UniversalParameterDownloader(txInfoStore, new InfineonParameterLoader(), ioParser,
                fileObjects.deviceDescriptions.featureGroups, availableModeCalculator);
        }

        private UniversalParameterUploader Uploader()
        {
            // Upload scripts are requested with false here, while WriteSpecificGroups requests
            // them with true.
            return new UniversalParameterUploader(availableModeCalculator, new GroupUploader(ioParser),
                groups => GetUploadScriptsFor(txInfoStore, groups, false), driverModeFinder);
        }

        /// <summary>
        /// Needs a shown configuration: it dereferences displayedProductDescription.
        /// </summary>
        private DriverMode DisplayedMode => driverModeFinder.GetDriverMode(displayedProductDescription.MultiModeBootstrapInfo, displayedConfig);
        #endregion

        #region handlers
        /// <summary>
        /// Lists the drivers on the DALI bus of the selected adapter in the address box.
        /// </summary>
        private void ScanDevicesButtonPressed(bool connect, bool close)
        {
            // With (false, false), as UploadToDali calls it, the scan reuses the caller's open
            // port and leaves it open.
            if (connect && !Connect())
            {
                return;
            }
            try
            {
                Status("Scanning DALI bus...", White);
                // Scans without assigning short addresses; automatic mode builds its own scanner,
                // which can assign them.
                var scanner = new DaliDriverScanner(false, new DaliDriverFinder(productDescriptionProvider),
                    new DaliNetwork(new DaliPortHelper((ICompatibleDaliPort)SelectedPort), null, null), IsExtended);
                DaliBusItems = scanner.ScanDrivers();
                // Selects the first driver found, or -1 when there is none; three drivers give
                // index 0.
                AddressSelectedIndex = DaliBusItems.Count > 0 ? 0 : -1;
                // Green when at least one driver answered, yellow for an empty bus.
                Status($"Found {DaliBusItems.Count} driver(s)", DaliBusItems.Count > 0 ? Green : Yellow);
            }
            finally
            {
                if (close)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Makes the selected driver show itself (DALI IDENTIFY DEVICE on each of its addresses).
        /// </summary>
        private void IdentifyDeviceButtonPressed()
        {
            // DALI only: nothing is sent on an NFC adapter, without a selection, or when the port
            // does not open.
            if (!DeviceSelected || NFCAdapterSelected || !Connect())
            {
                return;
            }
            try
            {
                // A driver with several addresses gets the command on each of them.
                foreach (IDaliEndpoint endpoint in SelectedBusItem.EndpointsDictionary.Values)
                {
                    endpoint.SendCommand(DaliCommandConstants.IDENTIFY_DEVICE, true);
                }
                Status("Identifying " + SelectedBusItem.DisplayName, White);
            }
            finally
            {
                // The port is closed even when sending fails.
                Close();
            }
        }

        private void ReadDeviceDataButtonPressed()
        {
            if (!DeviceSelected || !Connect())
            {
                return;
            }
            try
            {
                if (NFCAdapterSelected)
                {
                    ReadFromTag();
                }
                else
                {
                    ReadFromDali(SelectedBusItem);
                }
            }
            finally
            {
                // Closed in every case, including when the read throws.
                Close();
            }
        }

        private void ReadFromDali(DisplayableDaliBusItem item)
        {
            // A driver the scan could not match to a product is reported and not read.
            if (item.productDescription == null)
            {
                Status("Unknown device " + item.DisplayName, Red);
                return;
            }
            Status("Reading configuration of " + item.DisplayName + "...", White);
            ParameterMap map = parameterMapLoader.GetParameterMap(item.MemMapVersions);
            // The parameter map follows the driver's memory map versions, and the accessibility
            // comes from AccessibilityOf.
            var (config, autoSmartParams, statistics) = ReadFromDriver(item.productDescription,
                new HardwareInterfaces(item.EndpointsDictionary, null), map, AccessibilityOf(item), false);
            ShowConfiguration(item, item.productDescription, config, autoSmartParams);
            // Histograms and real-time controls exist only for DALI reads; ReadFromTag discards
            // the statistics and clears the controls.
            Histograms = configToHistogramMapper.GetHistograms(config, statistics);
            RealTimeControls = CreateRealTimeControls(item);
        }

        private void ReadFromTag()
        {
            IElvotraTag tag = SingleTag();
            if (tag == null)
            {
                return;
            }
            NFCIdentity id = tag.Identity;
            // Builds the driver info from the tag's identity, so the labels and the later
            // compatibility checks use the tag's GTIN, serial and versions.
            var info = new NFCDriverInfo(id.Gtin, id.Serial, id.SwVersion, id.MemMapVersions, id.ProductRevision, id.HardwareRevision);
            ProductDescription product = productDescriptionProvider.GetDeviceInfo(info.gtin, info.swVersion);
            // A tag whose GTIN and software version the provider does not know stops here with a
            // red line.
            if (product == null)
            {
                Status($"Unknown device {info.gtin} {info.swVersion}", Red);
                return;
            }
            Status("Reading NFC tag...", White);
            // NFC reads always use Normal accessibility and pass true as isNFC, which reaches both
            // script building and auto parameter building.
            var (config, autoSmartParams, _) = ReadFromDriver(product, new HardwareInterfaces(null, tag),
                parameterMapLoader.GetParameterMap(info.MemMapVersions), ParameterAccessibility.Normal, true);
            ShowConfiguration(info, product, config, autoSmartParams);
            RealTimeControls = null;
        }

        /// <summary>
        /// Reads every group of the driver, the read-only and smart data ones and its auto
        /// parameters included, and lists the auto parameters per mode and instance.
        /// </summary>
        private (Dictionary<DriverMode, InstanceConfigs>, List<(DriverMode, GroupInstance, AutoSmartDataParameter)>, List<(DriverMode, GroupInstance, StatisticsParameter)>)
            ReadFromDriver(ProductDescription product, HardwareInterfaces hw, ParameterMap map, ParameterAccessibility access, bool isNFC)
        {
            // Builders made from the auto parameter descriptions: the script builder is used
            // during the read, the auto builder on its result.
            var (autoBuilder, scriptBuilder) = peltatiaFileObjectDependentFactory.CreateAutoSmartParameterBuilders(fileObjects.deviceDescriptions.autoParameters);
            // Each instance gets its scripts from the script builder, and an incompatible
            // connector mode is reported through the callback as a red line.
            var config = Downloader().ReadMainConfig(product, hw, access, instance => scriptBuilder.BuildForAll(instance, map, isNFC), false, true,
                map, () => Status("Device has incompatible connector mode!", Red), true);
            var autoSmartParams = new List<(DriverMode, GroupInstance, AutoSmartDataParameter)>();
            var statistics = new List<(DriverMode, GroupInstance, StatisticsParameter)>();
            // Every parameter is paired with its mode and instance: a read with one mode and two
            // instances lists the auto parameters of both instances, each tagged with that mode.
            foreach (var (mode, instances) in config)
            {
                foreach (GroupInstance instance in instances.Keys)
                {
                    autoSmartParams.AddRange(autoBuilder.BuildAutoSmartDataParams(instance, map, isNFC).Select(p => (mode, instance, p)));
                    statistics.AddRange(autoBuilder.BuildStatisticsParams(instance, map).Select(p => (mode, instance, p)));
                }
            }
            return (config, autoSmartParams, statistics);
        }

        /// <summary>
        /// Shows a configuration: identity labels, parameter groups and, for a read driver, its
        /// smart data.
        /// </summary>
        private void ShowConfiguration(IUI_DriverInfo info, ProductDescription product, Dictionary<DriverMode, InstanceConfigs> config,
            List<(DriverMode, GroupInstance, AutoSmartDataParameter)> autoSmartParams)
        {
            // All shared display state is set before the refresh is dispatched, because
            // RefreshParameterGroups reads it.
            CurrentInfo = info;
            displayedProductDescription = product;
            displayedConfig = config;
            readAutoSmartParams = autoSmartParams;
            dispatcher.Dispatch(RefreshParameterGroups);
            // Cleared first, so a created or loaded configuration, which has no autoSmartParams,
            // shows no smart data from an earlier read.
            ActiveSmartDataViewModel = null;
            if (autoSmartParams != null)
            {
                UpdateSmartDataViewModel(config, fileObjects.deviceDescriptions.featureGroups, product, autoSmartParams);
            }
            OnPropertyChanged(nameof(DeviceName));
            StatusReady_();
        }

        private void RefreshParameterGroups()
        {
            // Builds the entries for the displayed mode and passes HandleControlModelUpdated so
            // every edit returns here. A group info request opens a window on the UI thread with
            // the two parts of its tuple.
            parameterEntries = parameterUIBuilder.GetParameterGroupsFromCurrentStatus(displayedProductDescription, elvotraMode, DisplayedMode,
                displayedConfig, HandleControlModelUpdated, info => dispatcher.Dispatch(() => windowFactory.ProduceGroupInfoWindow(info.Item1, info.Item2).Show()));
            // Several entries can share a group model, so the groups are de-duplicated and keep
            // their first-seen order.
            ParameterGroups = parameterEntries.Select(e => e.group_model).Distinct().ToList();
            // The validation state depends on the new entries, so its binding is notified after
            // they are rebuilt.
            OnPropertyChanged(nameof(NoParameterValidationErrors));
        }

        /// <summary>
        /// A control's new value goes into the configuration, or the old one back when the
        /// configuration has no data for the driver mode it selects; the groups are built again.
        /// </summary>
        private void HandleControlModelUpdated(DriverMode mode, GroupInstance instance, IControlModel cm, string id, object value)
        {
            // The old value is read first so it can be written back if the update is refused.
            object old = displayedConfig[mode][instance].GetValue(id);
            // A new handler for each change, given a snapshot array of the current entries.
            var handler = new ControlUpdateHandler(displayedProductDescription, txInfoStore, displayedConfig,
                parameterEntries.ToArray(), driverModeFinder);
            // newMode is the driver mode the changed value selects; ok is false when
            // displayedConfig has no data for that mode.
            var (ok, newMode) = handler.HandleUpdate(mode, instance, cm, id, value);
            if (!ok)
            {
                Status($"The configuration has no data for mode {newMode}", Red);
                // Restores the old value through the same handler; the result of this call is not
                // checked.
                handler.HandleUpdate(mode, instance, cm, id, old);
            }
            // The groups are rebuilt after every change, because a mode change can alter which
            // groups are shown.
            dispatcher.Dispatch(RefreshParameterGroups);
        }

        /// <summary>
        /// The real-time controls of each logical control gear of a driver, sending each change at
        /// once.
        /// </summary>
        private List<IViewModel> CreateRealTimeControls(DisplayableDaliBusItem item)
        {
            var controls = new List<IViewModel>();
            // One control set for each endpoint of the item.
            foreach ((byte address, uint? gear, IDaliEndpoint endpoint) in item.endPoints)
            {
                // The provider gets Connect and Close for its own reads; an endpoint it returns
                // nothing for gets no controls.
                RealTimeControlSettings? read = outputStatusProvider.GetRealtimeControlsInfo(Connect, Close, endpoint);
                if (read == null)
                {
                    continue;
                }
                RealTimeControlSettings settings = read.Value;
                // The gear is shown one-based (gear 0 becomes 1, a null gear stays null), while
                // the address is passed unchanged.
                var header = new HeaderViewModel(gear + 1, address);
                // Level changes are sent at once as arc power; the displayed percentage comes from
                // the level and whether the dimming curve is linear.
                var intensity = new IntensityViewModel(settings.LightLevel, settings.NoLightOutputFailureMessage, settings.SelectedDeviceMinLevel,
                    settings.SelectedDeviceMaxLevel, level => SendToGear(() => endpoint.SetArcPower(level)),
                    level => DirectControlValueCalculator.GetPercentageAndIfValid(level, settings.LinearDimmingCurve).value);
                // Short addresses are shown and entered one-based. A new value n is sent as (n -
                // 1) << 1 | 1, so 5 becomes 4 << 1 | 1 = 9.
                var shortAddress = new ShortAddressViewModel((byte)(address + 1),
                    newAddress => SendToGear(() => SetShortAddress(endpoint, (byte)((newAddress - 1) << 1 | 1))),
                    () => SendToGear(() => SetShortAddress(endpoint, 0xFF)));
                // Gear with colour temperature gets the tunable-white control, which uses its
                // current, minimum and maximum colour; all other gear gets the single-channel
                // control.
                if (settings.ColourTemperatureEnabled)
                {
                    controls.Add(new TunableWhiteRealTimeControlViewModel(header, intensity, shortAddress, settings.CurrentColour.Value,
                        settings.CurrentColourMin.Value, settings.CurrentColourMax.Value, kelvin => SendToGear(() => SetColourTemperature(endpoint, kelvin))));
                }
                else
                {
                    controls.Add(new SingleChannelRealTimeControlViewModel(header, intensity, shortAddress));
                }
            }
            return controls;
        }

        private void SendToGear(Action send)
        {
            // Each real-time change opens the port, sends, and closes the port again, even when
            // sending throws.
            if (!Connect())
            {
                return;
            }
            try
            {
                send();
            }
            finally
            {
                Close();
            }
        }

        // SET SHORT ADDRESS (DTR0), sent twice; 0xFF removes it
        private static void SetShortAddress(IDaliEndpoint endpoint, byte addressByte)
        {
            // The address byte goes into DTR0 first, because SET SHORT ADDRESS takes its value
            // from there.
            endpoint.SetDTR0(addressByte);
            endpoint.SendCommand(DaliCommandConstants.SET_SHORT_ADDRESS, true);
        }

        // Device type 8: SET TEMPORARY COLOUR TEMPERATURE (DTR1:DTR0 in mirek), then ACTIVATE
        private static void SetColourTemperature(IDaliEndpoint endpoint, uint kelvin)
        {
            // Kelvin becomes mirek as 1,000,000 / kelvin, rounded: 4000 K gives 250, and 2700 K
            // gives 370.37, sent as 370.
            endpoint.SetDTR16((ushort)Math.Round(1E6 / kelvin));
            endpoint.SendExtendedCommand(8, DaliCommandConstants.SET_TEMPORARY_COLOUR_TEMPERATURE);
            endpoint.SendExtendedCommand(8, DaliCommandConstants.ACTIVATE);
        }

        /// <summary>
        /// Creates a configuration with the default values of a product chosen in the create
        /// window.
        /// </summary>
        private void CreateButtonPressed()
        {
            // Products are grouped by their GTIN text, so several versions of one product form a
            // single entry for the create window.
            var products = fileObjects.deviceDescriptions.products.GroupBy(p => p.Gtin.ToString()).ToDictionary(g => g.Key, g => g.ToList());
            List<DeviceInfo> devices = new PresentableDeviceInfoCreator().CreateDeviceInfos(products);
            ICreateConfigurationWindow window = null;
            // The modal window is created and shown through the dispatcher, and its results are
            // read after Dispatch returns, so Dispatch must wait until the dialog closes.
            dispatcher.Dispatch(() =>
            {
                window = windowFactory.ProduceCreateConfigurationWindow(devices);
                window.ShowDialog();
            });
            // Elvotra mode and detailed logging are applied even when the window is cancelled.
            elvotraMode = window.IsElvotraMode();
            if (window.IsDetailedLoggingEnabled)
            {
                logLevelConfigurator.EnableDetailedLogging();
            }
            if (!window.IsSuccess())
            {
                return;
            }
            ProductDescription product = productDescriptionProvider.GetDeviceInfo(window.GetGTIN(), window.GetVersion());
            // A created configuration gets a stub driver info holding only GTIN and version, and
            // no smart data.
            ShowConfiguration(new UI_Stub_DriverInfo(window.GetGTIN(), window.GetVersion()), product, CreateDefaultConfiguration(product), null);
            Status("Created a configuration for " + product.Name, Green);
        }

        /// <summary>
        /// Every mode and instance of the product with the default values of its parameters and of
        /// its input and test groups; a multi-mode product's mode group holds each mode's own value.
        /// </summary>
        private Dictionary<DriverMode, InstanceConfigs> CreateDefaultConfiguration(ProductDescription product)
        {
            // Starts with an empty instance config for every mode and instance the product
            // describes.
            var empty = product.ModeDescriptions.ToDictionary(mode => mode.Key,
                mode => mode.Value.ToDictionary(instance => instance.Key, instance => (IInstanceConfig)new InstanceConfig()));
            // The empty configuration goes through the loader used for saved files, here with true
            // as its last argument, and the defaults are filled into the result.
            var config = new MainConfigLoader(txInfoStore, ioParser, fileObjects.deviceDescriptions.featureGroups)
                .LoadConfigFromFile(new Configuration(product.Gtin, null, empty), product.ModeDescriptions, true);
            var defaults = new DefaultConfigurationLoader(fileObjects.deviceDescriptions.featureGroups);
            MultiModeBootstrapInfo modeInfo = product.MultiModeBootstrapInfo;
            foreach (var (mode, instances) in product.ModeDescriptions)
            {
                foreach (var (instance, description) in instances)
                {
                    defaults.Load(description.Groups, config[mode][instance]);
                    if (modeInfo != null && description.Groups.Contains(modeInfo.GroupToRead))
                    {
                        // In a multi-mode product, the mode group gets the ModeMap key whose value
                        // is this mode: a map {1: A, 2: B} puts 2 into every instance of mode B.
                        // First throws when a mode is missing from the map.
                        config[mode][instance].SetValue(modeInfo.CompareId, modeInfo.ModeMap.First(m => m.Value == mode).Key, true);
                    }
                }
            }
            return config;
        }

        /// <summary>
        /// The configuration file the user picks in the dialog, or null when cancelled.
        /// </summary>
        private string AskForFile(Func<FileDialog> createDialog)
        {
            // The dialog runs on the UI thread, and file stays null unless ShowDialog returns
            // true.
            string file = null;
            dispatcher.Dispatch(() =>
            {
                FileDialog dialog = createDialog();
                // Limits the dialog to .json files.
                dialog.Filter = "json files | *.json";
                if (dialog.ShowDialog() == true)
                {
                    file = dialog.FileName;
                }
            });
            return file;
        }

        private void LoadButtonPressed()
        {
            string file = AskForFile(() => new OpenFileDialog());
            // A cancelled dialog or a failed load changes nothing on screen.
            var loaded = file == null ? null : LoadConfiguration(file);
            if (loaded != null)
            {
                ShowConfiguration(loaded.Value.info, loaded.Value.product, loaded.Value.config, null);
                Status("Loaded " + file, Green);
            }
        }

        /// <summary>
        /// A saved configuration with its product, or null with a red status line.
        /// </summary>
        private (IUI_DriverInfo info, ProductDescription product, Dictionary<DriverMode, InstanceConfigs> config)? LoadConfiguration(string file)
        {
            Configuration saved;
            try
            {
                // Only ConfigurationLoadFailedException is handled here; any other exception
                // reaches the command wrapper, which reports it and closes the port.
                saved = new Configuration(file);
            }
            catch (ConfigurationLoadFailedException e)
            {
                Status("Loading " + file + " failed: " + e.Message, Red);
                return null;
            }
            // The saved GTIN is converted to long for both the product lookup and the stub driver
            // info.
            long gtin = Convert.ToInt64(saved.Gtin);
            ProductDescription product = productDescriptionProvider.GetDeviceInfo(gtin, saved.SwVersion);
            if (product == null)
            {
                Status($"The configuration is for an unknown device {gtin} {saved.SwVersion}", Red);
                return null;
            }
            // The saved values are mapped onto the product's modes with false, unlike the true
            // used when defaults are created.
            var config = new MainConfigLoader(txInfoStore, ioParser, fileObjects.deviceDescriptions.featureGroups)
                .LoadConfigFromFile(saved, product.ModeDescriptions, false);
            return (new UI_Stub_DriverInfo(gtin, saved.SwVersion), product, config);
        }

        private void SaveButtonPressed()
        {
            string file = AskForFile(() => new SaveFileDialog());
            if (file != null)
            {
                SaveConfiguration(file);
            }
        }

        private void SaveConfiguration(string file)
        {
            // Writes with CurrentInfo's GTIN and software version: a read configuration keeps the
            // driver's identity, and a created or loaded one keeps the identity it was made with.
            new Configuration(CurrentInfo.gtin, CurrentInfo.swVersion, displayedConfig).WriteToFile(file);
            Status("Saved to " + file, Green);
        }

        /// <summary>
        /// Writes the configuration to the selected driver, switching its mode first where needed,
        /// and verifies it; on an NFC port only the changed blocks of the tag are written.
        /// </summary>
        private void UploadButtonPressed()
        {
            if (!Connect())
            {
                return;
            }
            try
            {
                // Whichever path runs, its result decides the final green or red line.
                bool ok = NFCAdapterSelected ? UploadToTag() : UploadToDali();
                Status(ok ? "Upload and verify succeeded" : "Upload failed", ok ? Green : Red);
            }
            finally
            {
                // The port is closed even when the upload throws.
                Close();
            }
        }

        private bool Compatible(long gtin, DriverSoftwareVersion swVersion)
        {
            // Checks the target device against the GTIN and version of the source of the shown
            // configuration.
            if (new DriverCompatibilityChecker(productDescriptionProvider, CurrentInfo.gtin, CurrentInfo.swVersion).IsCompatible(gtin, swVersion))
            {
                return true;
            }
            Status("Device not compatible with the configuration", Red);
            return false;
        }

        private bool UploadToDali()
        {
            // Taken from the current selection; it is fetched again after a mode switch.
            DisplayableDaliBusItem item = SelectedBusItem;
            if (!Compatible(item.gtin, item.swVersion))
            {
                return false;
            }
            var port = (ICompatibleDaliPort)SelectedPort;
            var modeManager = new DaliDriverModeManager(ioParser, parameterMapLoader, txInfoStore, driverModeFinder, port.Open, port.Close);
            DriverMode configMode = DisplayedMode;
            // Only a driver whose current mode differs from the configuration's mode is switched.
            if (modeManager.GetDaliDriverMode(item, false, () => Status("Reading driver mode...", White)) != configMode)
            {
                Status($"Switching driver mode to {configMode}", White);
                if (!modeManager.WriteNewDaliDriverMode(item, configMode, false))
                {
                    Status("Writing DALI driver mode failed", Red);
                    return false;
                }
                // The driver restarts in its new mode and is found again by its serial
                Thread.Sleep(1000);
                // The rescan can change addresses and list order, so the serial is kept to find
                // the driver again.
                long serial = item.serial;
                // Rescans on the port that is already open, without closing it.
                ScanDevicesButtonPressed(false, false);
                AddressSelectedIndex = DaliBusItems.FindIndex(a => a.serial == serial);
                if (AddressSelectedIndex < 0)
                {
                    Status("Did not find the driver after the mode switch", Red);
                    return false;
                }
                // From here on, item is the driver as found after the switch.
                item = SelectedBusItem;
            }
            Status("Uploading...", White);
            var hw = new HardwareInterfaces(item.EndpointsDictionary, null);
            ParameterMap map = parameterMapLoader.GetParameterMap(item.MemMapVersions);
            ParameterAccessibility access = AccessibilityOf(item);
            // Upload progress appears as white status lines; modes lists the modes the upload
            // touched, which the verification then checks.
            var (ok, modes) = Uploader().UploadTo(displayedProductDescription, displayedConfig, hw, access, map, text => Status(text, White), false);
            // Verification runs only when the upload succeeded.
            return ok && Verify(hw, map, access, modes);
        }

        private bool UploadToTag()
        {
            IElvotraTag tag = SingleTag();
            if (tag == null || !Compatible(tag.Identity.Gtin, tag.Identity.SwVersion))
            {
                return false;
            }
            Status("Uploading...", White);
            var hw = new HardwareInterfaces(null, tag);
            ParameterMap map = parameterMapLoader.GetParameterMap(tag.Identity.MemMapVersions);
            // The uploader fills the tag buffer held in hw, without progress lines; the optimizer
            // then picks only the blocks that need writing.
            var (ok, modes) = Uploader().UploadTo(displayedProductDescription, displayedConfig, hw, ParameterAccessibility.Normal, map, null, false);
            Dictionary<uint, byte[]> blocks = bufferWriteOptimizer.CalculateBlocksToWrite(hw.NfcBuffer);
            Status($"Writing {blocks.Count} changed block(s)", White);
            // Neither a failed upload nor a failed write is verified.
            if (!ok || !tag.WriteFullBuffer(blocks))
            {
                return false;
            }
            // The tag is looked up again so the verification reads from a fresh tag object.
            tag = SingleTag();
            return tag != null && Verify(new HardwareInterfaces(null, tag), map, ParameterAccessibility.Normal, modes);
        }

        /// <summary>
        /// Reads the driver back after the product's delay and compares it with the configuration.
        /// </summary>
        private bool Verify(HardwareInterfaces hw, ParameterMap map, ParameterAccessibility access, IEnumerable<DriverMode> modes)
        {
            // An optional delay from the product, in milliseconds, before the driver is read back.
            long? delay = displayedProductDescription.TransferSettings?.Upload?.Timing?.DelayBeforeVerify;
            if (delay != null)
            {
                Thread.Sleep((int)delay);
            }
            Status("Verifying...", White);
            // Reads back without scripts, using the same hardware, map and accessibility as the
            // upload.
            var read = Downloader().ReadMainConfig(displayedProductDescription, hw, access, _ => null, false, false, map, null, false);
            // Only the success flag of the verifier's result is used; the product can mark read
            // values as always correct.
            return new ConfigurationVerifier(displayedProductDescription.ModeDescriptions).DoVerifyOf(displayedConfig, modes, read, DisplayedMode,
                displayedProductDescription.TransferSettings?.Verification?.ReadValueIsAlwaysCorrect).Item1;
        }

        /// <summary>
        /// Switches automatic mode: while it is on, the bus is scanned again and again and every
        /// compatible driver not yet written gets the configuration, unaddressed gear a short
        /// address first when the box is checked.
        /// </summary>
        private void AutomaticModeButtonPressed()
        {
            // One button starts and stops this mode: a second press sets the flag false, and the
            // loop below ends after its current pass.
            AutomaticModeOn = !AutomaticModeOn;
            if (!AutomaticModeOn)
            {
                Status("Automatic mode stopped", White);
                return;
            }
            // Starting needs a shown configuration, a DALI adapter and an open port; otherwise the
            // flag is reset at once.
            if (!HasConfiguration || !DaliAdapterSelected || !Connect())
            {
                Status("Automatic mode needs a configuration and a DALI adapter", Red);
                AutomaticModeOn = false;
                return;
            }
            try
            {
                Status("Automatic mode started", White);
                var port = (ICompatibleDaliPort)SelectedPort;
                // Routes the automatic uploader's messages into the status log.
                var console = new UIConsole(Status);
                var modeManager = new DaliDriverModeManager(ioParser, parameterMapLoader, txInfoStore, driverModeFinder, port.Open, port.Close);
                // For each driver, the single uploader reads and switches the mode, then uploads
                // and verifies with the shown mode and configuration.
                var singleUploader = new DaliAutomaticSingleUploader(console, Uploader(), parameterMapLoader,
                    item => modeManager.GetDaliDriverMode(item, false, () => Status("Reading driver mode...", White)),
                    (item, mode) => modeManager.WriteNewDaliDriverMode(item, mode, false),
                    (item, map, modes, _) => Verify(new HardwareInterfaces(item.EndpointsDictionary, null), map, AccessibilityOf(item), modes),
                    displayedProductDescription, (DisplayedMode, displayedConfig), !AssignShortAddresses);
                // This scanner assigns short addresses when the box is checked.
                var scanner = new DaliDriverScanner(AssignShortAddresses, new DaliDriverFinder(productDescriptionProvider),
                    new DaliNetwork(new DaliPortHelper(port), null, null), IsExtended);
                // Compatibility is judged against the GTIN and version of the shown configuration;
                // the list starts empty.
                var busChangeHandler = new DaliAutoUploaderBusChangeHandler(new DaliAutomaticUploader(singleUploader,
                    new DriverCompatibilityChecker(productDescriptionProvider, CurrentInfo.gtin, CurrentInfo.swVersion), new List<long>(), console, scanner));
                // Polls the bus once per second until the flag turns off; the port stays open for
                // the whole loop and closes in finally.
                while (AutomaticModeOn)
                {
                    busChangeHandler.AutoUploadHandleBusUpdates();
                    Thread.Sleep(1000);
                }
            }
            finally
            {
                Close();
            }
        }

        private void OnAboutWindowPressed()
        {
            aboutAction();
        }
        #endregion

        #region smart data
        /// <summary>
        /// The feature group and smart parameter that describe a value, or no group and the auto
        /// parameter that names it.
        /// </summary>
        private (string, ISmartParameter) SearchForSmartParameter(IEnumerable<KeyValuePair<string, FeatureGroup>> featureGroups,
            IEnumerable<AutoSmartDataParameter> autoSmartParameters, string name)
        {
            // Feature groups are searched in order, and the first smart parameter with a matching
            // Id wins, returned with its group key.
            foreach (KeyValuePair<string, FeatureGroup> group in featureGroups)
            {
                ISmartParameter param = group.Value.SmartParameters.FirstOrDefault(p => p.Id == name);
                if (param != null)
                {
                    return (group.Key, param);
                }
            }
            // Without a match, the first auto parameter whose PmIds contain the name is returned
            // with a null group; with no auto parameters, both parts are null.
            return (null, autoSmartParameters?.FirstOrDefault(a => a.PmIds.Contains(name)));
        }

        /// <summary>
        /// Writes the reset value 0 of a smart data value to the driver and shows it.
        /// </summary>
        private void ResetSmartDataValuesInDevice(DriverMode mode, GroupInstance instance, string groupName, string name)
        {
            // The zero goes into the displayed configuration first, because WriteSpecificGroups
            // uploads from there.
            displayedConfig[mode][instance].SetValue(name, 0, true);
            // Only the one group that holds the value is written.
            bool ok = WriteSpecificGroups(mode, instance, new[] { groupName });
            Status(ok ? $"Reset {name}" : $"Resetting {name} failed", ok ? Green : Red);
            // The view is rebuilt from the changed configuration and the auto parameters of the
            // last read.
            UpdateSmartDataViewModel(displayedConfig, fileObjects.deviceDescriptions.featureGroups, displayedProductDescription, readAutoSmartParams);
        }

        /// <summary>
        /// Starts or stops reading the selected driver's smart data every two seconds.
        /// </summary>
        private void SetDALISmartDataPoller(bool state)
        {
            // Any running poller is stopped first, so at most one polls at a time; passing false
            // only stops.
            smartDataPoller?.stop();
            smartDataPoller = null;
            if (state)
            {
                // The driver and its map are fixed when polling starts, so later changes to the
                // selection do not reach the running poller.
                DisplayableDaliBusItem item = SelectedBusItem;
                ParameterMap map = parameterMapLoader.GetParameterMap(item.MemMapVersions);
                // The poller gets Connect and Close and, on each pass, reads the driver again;
                // only the smart data view is refreshed, never displayedConfig.
                smartDataPoller = new SmartDataPoller(Connect, Close, () =>
                {
                    var (config, autoSmartParams, _) = ReadFromDriver(displayedProductDescription,
                        new HardwareInterfaces(item.EndpointsDictionary, null), map, AccessibilityOf(item), false);
                    UpdateSmartDataViewModel(config, fileObjects.deviceDescriptions.featureGroups, displayedProductDescription, autoSmartParams);
                });
            }
        }

        /// <summary>
        /// Writes the given feature groups of one instance to the selected driver or tag.
        /// </summary>
        private bool WriteSpecificGroups(DriverMode mode, GroupInstance instance, IEnumerable<string> groupNames)
        {
            if (!Connect())
            {
                return false;
            }
            try
            {
                // Targets the tag or the selected DALI driver, depending on the adapter.
                HardwareInterfaces hw = NFCAdapterSelected ? new HardwareInterfaces(null, SingleTag()) : new HardwareInterfaces(SelectedBusItem.EndpointsDictionary, null);
                // The map comes from CurrentInfo's memory map versions; the operator and endpoint
                // belong to the given instance.
                var (parameterOperator, endpoint) = InstanceMappedParameterOperatorCreator.Create(hw, parameterMapLoader.GetParameterMap(CurrentInfo.MemMapVersions), false, instance);
                // Upload scripts are requested with true here.
                new GroupUploader(ioParser).Upload(GetUploadScriptsFor(txInfoStore, groupNames, true), displayedConfig[mode][instance], parameterOperator, endpoint);
                // On DALI the upload itself is the write; on NFC only the changed blocks of the
                // buffer are then written to the tag.
                return hw.NfcTag == null || hw.NfcTag.WriteFullBuffer(bufferWriteOptimizer.CalculateBlocksToWrite(hw.NfcBuffer));
            }
            catch (Exception e)
            {
                // A failure is logged and returned as false instead of reaching the command
                // wrapper; the port is still closed.
                logger.Error(e);
                return false;
            }
            finally
            {
                Close();
            }
        }
        #endregion
    }
}
