/*
 * Loads a saved driver configuration file, opens a DALI port, and then writes that configuration
 * to drivers, verifying it by reading the parameters back. CommandLineApp runs the internal flow
 * and prints one console message for the return code it gets. LoadConfiguration has to run first,
 * because it sets the product description provider, the product description and the transaction
 * info store fields that the upload, verify and scan paths read. The port then goes to one of two
 * paths. One uploads to explicitly given addresses, switching the driver mode and rescanning if
 * needed. The other scans the bus and hands each found driver to an automatic uploader. Both paths
 * close the port themselves before returning their result.
 */
using driver_config_common;
using driver_config_common.src.CommandLine;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.DeviceParameterMaps;
using driver_config_common.src.Driver.IO;
using driver_config_common.src.Driver.IO.InfineonNLM;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.DriverInterfaces;
using driver_config_common.src.DriverInterfaces.DALI;
using driver_config_common.src.Driver.ParameterMaps;
using driver_config_common.src.Ports.USB;
using Elvotra;
using static Elvotra.ParseProgramArgs;
using FenviNor;
using NLog;
using System;
using System.Collections.Generic;
using driver_config_common.Ports;
using ProgramReturnCodes = FenviNor.ProgramReturnCodes;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Immutable;

namespace PELTATIA
{
    class CommandLineUpload
    {
        IPortWatcher portWatcher;
        IParser parser;
        IFileObjectStore files;
        IFileObjectDependentFactory dependentFactory;
        IParameterMapLoader parameterMapLoader;
        IColoredConsole console;
        IFeaturegroupTransactionInfoStore txInfoStore;
        /// <summary>
        /// Null until LoadConfiguration runs, which creates it from the loaded files; IsExtended,
        /// DevicesCompatible and the scanner depend on it.
        /// </summary>
        IProductDescriptionProvider productDescriptionProvider;
        /// <summary>
        /// Set by LoadConfiguration from the configuration's GTIN and software version, and read by
        /// upload, verify, mode and parameter-read steps, so those steps assume the configuration
        /// has been loaded.
        /// </summary>
        ProductDescription productDescription;

        /// <summary>
        /// One shared finder that works out which driver mode a configuration belongs to; it is
        /// also handed to every DaliDriverModeManager created here.
        /// </summary>
        DriverModeFinder driverModeFinder = new DriverModeFinder();

        public CommandLineUpload(IPortWatcher pw, IParser p, IFileObjectStore f, IFileObjectDependentFactory depFactory, 
            IParameterMapLoader pml, IColoredConsole coloredConsole)
        {
            portWatcher = pw;
            parser = p;
            files = f;
            dependentFactory = depFactory;
            parameterMapLoader = pml;
            console = coloredConsole;
        }

        /// <summary>
        /// Entry point for a command-line upload. It runs the whole flow, prints a message with a
        /// matching severity for the resulting code, and returns that same code unchanged.
        /// Bus-empty and device-not-compatible are printed as warnings, the other failures as
        /// errors, and a code with no case gets a generic message.
        /// </summary>
        public ProgramReturnCodes CommandLineApp(ParseArgResult parsedArgs)
        {
            ProgramReturnCodes code = CommandLineAppInternal(parsedArgs);
            switch (code)
            {
                case ProgramReturnCodes.SUCCESS:
                    console.WriteLine("SUCCESS!", ConsoleSeverity.success);
                    break;
                case ProgramReturnCodes.ERROR_DALI_BUS_EMPTY:
                    console.WriteLine("Error: Dali bus empty!", ConsoleSeverity.warning);
                    break;
                case ProgramReturnCodes.ERROR_UNKNOWN:
                    console.WriteLine("Error: Unknown error!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_ILLEGAL_ARGUMENT:
                    console.WriteLine("Error: Illegal argument!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_VERIFY_FAILED:
                    console.WriteLine("Error: Verify failed!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_PORT_NOT_AVAILABLE:
                    console.WriteLine("Error: Port not available!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_DEVICE_NOT_COMPATIBLE:
                    console.WriteLine("Error: Device not compatible!", ConsoleSeverity.warning);
                    break;
                case ProgramReturnCodes.ERROR_NO_RESPONSE:
                    console.WriteLine("Error: No response!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_MULTIPLE_RESPONSE:
                    console.WriteLine("Error: Multiple response!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_ILLEGAL_CONFIGURATION_FILE:
                    console.WriteLine("Error: Illegal configuration file!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_FILE_NOT_FOUND:
                    console.WriteLine("Error: File not found!", ConsoleSeverity.error);
                    break;
                case ProgramReturnCodes.ERROR_ADDRESS_COUNT_DOES_NOT_MATCH:
                    console.WriteLine("Error: Given number of addresses does not match driver's number of logical control gear", ConsoleSeverity.error);
                    break;
                default:
                    console.WriteLine("Error: UNKNOWN ERROR CODE", ConsoleSeverity.error);

                    break;
            }
            return code;
        }

        /// <summary>
        /// Runs the steps in a fixed order: echo the arguments, load the configuration, open the
        /// port, then upload either by address or by scanning. Any non-success code from an earlier
        /// step is returned at once, so later steps never run with a missing configuration or port.
        /// </summary>
        ProgramReturnCodes CommandLineAppInternal(ParseArgResult parsedArgs)
        {
            console.WriteLine("Filename: " + parsedArgs.fileName);
            console.WriteLine("Port: " + parsedArgs.portName);

            string address_str;

            // The address text is only for display. With scan set it reads SCAN. A single address
            // of 0xff reads BROADCAST. Otherwise each device address is converted to a short
            // address and the results are comma-joined.
            if (parsedArgs.scan)
            {
                address_str = "SCAN";
            }
            else if(parsedArgs.deviceAddresses.Count() == 1 && parsedArgs.deviceAddresses[0] == 0xff)
            {
                address_str = "BROADCAST";
            }
            else
            {
                address_str = String.Join(",", parsedArgs.deviceAddresses.Select(a => DaliNetwork.DeviceAddressToShortAddress(a)));
            }

            console.WriteLine("Address: " + address_str);

            //------------------ LOAD CONFIG FILE ------------------

            var configRead = LoadConfiguration(parsedArgs.fileName);

            // On a load failure the other tuple items are null or 0, so they may only be used
            // after the check below.
            ProgramReturnCodes configErr = configRead.Item1;
            string deviceName = configRead.Item2;
            long gtin = configRead.Item3;
            DriverSoftwareVersion sw_version = configRead.Item4;
            Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> mainConfig = configRead.Item5;

            if (configErr != ProgramReturnCodes.SUCCESS)
                return configErr;

            console.WriteLine("Device: " + deviceName);

            console.WriteLine("");
            console.WriteLine("");

            //------------------- OPEN PORT ------------------

            ICompatibleDaliPort port = ConnectBasedOnPortName(parsedArgs.portName);
            // Null covers an NFC port name, no USB adapter found, an unrecognised name and a port
            // that failed to open.
            if (port == null)
                return ProgramReturnCodes.ERROR_PORT_NOT_AVAILABLE;

            ProgramReturnCodes? earlyReturn;

            //------------- UPLOAD --------------

            if (!parsedArgs.scan)
                earlyReturn = UploadToDeviceAddress(port, gtin, sw_version, mainConfig,
                    parsedArgs.deviceAddresses, parsedArgs.assignShortAddressesInScan);
            else
                earlyReturn = ScanningUpload(port, gtin, sw_version, mainConfig, parsedArgs.assignShortAddressesInScan);

            // The upload helpers return null for success and a code for any early exit.
            if (earlyReturn != null)
                return (ProgramReturnCodes)earlyReturn;
            //-----------------------------------------------

            console.WriteLine("Ready.");

            return ProgramReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Builds the automatic upload pipeline from several parts: a parameter uploader, a DALI
        /// network over the port, a single-driver uploader wired to the mode read, mode write and
        /// verify callbacks, and a scanner. Bus updates are then left to a bus change handler whose
        /// result becomes the return code. Any exception is logged and turned into ERROR_UNKNOWN.
        /// The finally block closes the port on every exit of this method.
        /// </summary>
        ProgramReturnCodes? ScanningUpload(ICompatibleDaliPort port, long gtin, DriverSoftwareVersion sw_version, 
            Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config, bool assignShortAddressesInScan)
        {
            console.WriteLine("Scanning and uploading...");

            try
            {
                var compatChecker = new DriverCompatibilityChecker(productDescriptionProvider, gtin, sw_version);
                // Empty list handed to the automatic uploader together with the compatibility
                // checker built from the configuration's GTIN and version.
                var allScannedDBItems = new List<long>();

                // The upload script lookup is given as a lambda over txInfoStore, so it uses the
                // store created during LoadConfiguration.
                var uploader = new UniversalParameterUploader(
                        new AvailableModeCalculator(),
                        new GroupUploader(parser),
                        requirements => MainWindowViewModel.GetUploadScriptsFor(txInfoStore, requirements, false),
                        new DriverModeFinder()
                    );

                var daliNetwork = new DaliNetwork(new DaliPortHelper(port), null, null);

                // The configuration's own mode is computed once here. The verify callback compares
                // against it, and it is also passed to the auto uploader paired with the
                // configuration.
                DriverMode configDriverMode = driverModeFinder.GetDriverMode(productDescription.MultiModeBootstrapInfo, config);

                // Local verify callback that mirrors VerifyConfiguration for a driver found during
                // the scan. It reads the parameters through that driver's endpoints and compares
                // them with the configuration for the given modes. A modified reference is only
                // logged at debug level and does not change the result.
                bool verifyDone(DisplayableDaliBusItem dbItem, ParameterMap map, IEnumerable<DriverMode> modes_to_verify,
                    string[] read_always_correct)
                {

                    // Accessibility is only resolved for products with multi-mode bootstrap info;
                    // all others are read with Normal access.
                    ParameterAccessibility access = ParameterAccessibility.Normal;
                    if (productDescription.MultiModeBootstrapInfo != null)
                    {
                        access = DaliParameterAccessibilitySolver.GetDaliDriverAccessibility(dbItem).Item2;
                    }

                    var readConfig = ReadParameters(new HardwareInterfaces(dbItem.EndpointsDictionary, null), map, access);

                    var res = new ConfigurationVerifier(productDescription.ModeDescriptions).DoVerifyOf(config, modes_to_verify, readConfig, configDriverMode, read_always_correct);

                    bool ok = res.Item1;
                    bool reference_modified = res.Item2;
                    if (reference_modified)
                    {
                        _logger.Debug($"Reference config modified");
                    }
                    return ok;
                }

                // The mode read and mode write lambdas capture the open port, so each found driver
                // is handled over the same connection. The scan's short-address flag is passed to
                // the uploader inverted.
                var daliAutoUploader = new DaliAutomaticSingleUploader(console, uploader, parameterMapLoader,
                    dbItem => GetDaliDriverMode(dbItem, port),
                    (dbItem, mode) => WriteNewDaliDriverMode(dbItem, mode, port),
                    verifyDone,
                    productDescription, (configDriverMode, config), !assignShortAddressesInScan);

                var newDaliFinder = new DaliDriverFinder(productDescriptionProvider);

                // The scanner gets IsExtended as a method group, so it can look up whether a GTIN
                // and software version pair has an extended software version in the loaded product
                // descriptions.
                DaliDriverScanner scanner = new DaliDriverScanner(assignShortAddressesInScan, newDaliFinder, 
                    daliNetwork, this.IsExtended);

                var autoUploaderListener = new DaliAutoUploaderBusChangeHandler(new DaliAutomaticUploader(
                    daliAutoUploader, compatChecker, allScannedDBItems, console, scanner));

                return autoUploaderListener.AutoUploadHandleBusUpdates();

            }
            catch (Exception err)
            {
                _logger.Error(err);
                return ProgramReturnCodes.ERROR_UNKNOWN;
            }
            finally
            {
                port?.Close();
            }
        }

        /// <summary>
        /// A new mode manager is created on each call, with the port's Open and Close as delegates.
        /// Because it passes manage_port false, the port stays in whatever state the caller left
        /// it. The result reports whether the mode write succeeded.
        /// </summary>
        bool WriteNewDaliDriverMode(DisplayableDaliBusItem dbItem, DriverMode mode, ICompatibleDaliPort port)
        {
            console.WriteLine($"Writing new DALI driver mode {mode}");
            var modeManager = new DaliDriverModeManager(parser, parameterMapLoader, txInfoStore, driverModeFinder, port.Open, port.Close);
            return modeManager.WriteNewDaliDriverMode(dbItem, mode, manage_port: false);
        }

        /// <summary>
        /// Reads the driver's current mode through a fresh mode manager without managing the port.
        /// A null result means the read failed; it is reported as a warning and passed on, so
        /// callers see it as differing from any configured mode.
        /// </summary>
        DriverMode? GetDaliDriverMode(DisplayableDaliBusItem dbItem, ICompatibleDaliPort port)
        {
            var modeManager = new DaliDriverModeManager(parser, parameterMapLoader, txInfoStore, driverModeFinder, port.Open, port.Close);
            DriverMode? mode = modeManager.GetDaliDriverMode(dbItem, manage_port: false, mode_read_started: OnModeReadStarted);
            if (mode is null)
            {
                console.WriteLine("Driver mode read failed", ConsoleSeverity.warning);
            }
            else
            {
                console.WriteLine("Driver mode succesfully read");
            }

            return mode;
        }

        //Returns null, unless there was an early return
        ProgramReturnCodes? UploadToDeviceAddress(ICompatibleDaliPort port, long gtin, DriverSoftwareVersion sw_version,
            Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config, byte[] deviceAddresses, bool assignShortAddressesInScan)
        {
            //Create addresses from args
            DaliPortHelper helper = new DaliPortHelper(port);
            // One endpoint per given address, all sharing a single port helper.
            List<IDaliEndpoint> adrs = new List<IDaliEndpoint>();
            foreach (byte adr in deviceAddresses)
            {
                adrs.Add(new DaliEndpoint(helper, adr));
            }

            //Read driver content
            List<(long gtin, long sn, IDaliEndpoint adr)> scannedDriverIDs = new List<(long gtin, long sn, IDaliEndpoint adr)>();

            // Each address must answer the presence query before its GTIN and serial are read. The
            // first failing address ends the method; the presence check has already closed the
            // port in that case.
            foreach (var adr in adrs)
            {
                try
                {
                    var presence = CheckCGSuitablyPresent(adr, port);
                    if (!presence.Item1)
                    {
                        return presence.Item2;
                    }

                    long gtin_read, serial_read;
                    gtin_read = adr.ReadGTIN();
                    serial_read = adr.ReadSerial();
                    scannedDriverIDs.Add((gtin_read, serial_read, adr));
                }
                catch (Exception err)
                {
                    _logger.Error(err);
                    port?.Close();
                    return ProgramReturnCodes.ERROR_UNKNOWN;
                }
            }

            //Check that all gtins & serials are the same
            foreach (var driverID in scannedDriverIDs)
            {
                if (scannedDriverIDs[0].gtin != driverID.gtin || scannedDriverIDs[0].sn != driverID.sn)
                {
                    port?.Close();
                    return ProgramReturnCodes.ERROR_DEVICE_NOT_COMPATIBLE;
                }
            }

            bool compatible = false;
            // Only the first address is asked for the software version, and that version stands
            // for the whole driver. The callback lets the read take the product's extended-version
            // flag into account.
            long first_gtin = scannedDriverIDs[0].gtin;
            DriverSoftwareVersion firstDeviceSwVersion;

            try
            {
                var firstDaliAdr = adrs[0];
                firstDeviceSwVersion = firstDaliAdr.ReadSwVersion(GetExtendedCallback(first_gtin));
                // Compares the device's GTIN and version against the configuration's GTIN and
                // version through the product descriptions.
                compatible = DevicesCompatible(gtin, sw_version, scannedDriverIDs[0].gtin, firstDeviceSwVersion);
            }
            catch (Exception err)
            {
                _logger.Error(err);
                port?.Close();
                return ProgramReturnCodes.ERROR_UNKNOWN;
            }

            if (!compatible)
            {
                port?.Close();
                return ProgramReturnCodes.ERROR_DEVICE_NOT_COMPATIBLE;
            }

            console.WriteLine($"Device serial is {scannedDriverIDs[0].sn}");

            // Memory map versions are read from the first address only and shared by every bus
            // item below.
            MemMapVersions memory_map_version = adrs[0].ReadMemoryMapVersions();

            var dbItem = new List<(DaliBusItem dbItem, IDaliEndpoint line)>();
            foreach (var adr in adrs)
            {
                // Each bus item copies the first driver's identity and differs only in its short
                // address.
                var temp_dbItem = new DaliBusItem
                {
                    gtin = scannedDriverIDs[0].gtin,
                    serial = scannedDriverIDs[0].sn,
                    swVersion = firstDeviceSwVersion,
                    shortAddress = DaliNetwork.DeviceAddressToShortAddress(adr.DeviceAddress),
                    memMapVersions = memory_map_version,
                    type = DaliBusItemType.BUS_ITEM_TYPE_LIGHT
                };
                try
                {
                    // The driver's logical control gear count has to equal the number of given
                    // addresses. For example, a driver that reports 2 logical units while only one
                    // address was passed returns ERROR_ADDRESS_COUNT_DOES_NOT_MATCH. The unit
                    // index is read only when there is more than one unit; otherwise it stays 0.
                    uint logical_index = 0;
                    uint logical_count = adr.ReadNumberOfLogical_CGUnit();

                    if(logical_count != adrs.Count)
                    {
                        _logger.Error($"Driver reports {logical_count} logical CG, but addresses given for {adrs.Count} control gear");
                        port?.Close();
                        return ProgramReturnCodes.ERROR_ADDRESS_COUNT_DOES_NOT_MATCH;
                    }

                    if (logical_count > 1)
                    {
                        logical_index = adr.ReadLogical_CGUnitIndex();
                    }
                    temp_dbItem.multiLogicalControlGearInfo = new MultiLogicalControlGearInfo(logical_count, logical_index);
                }
                catch (Exception err)
                {
                    _logger.Error(err);
                    port?.Close();
                    return ProgramReturnCodes.ERROR_UNKNOWN;
                }
                dbItem.Add((temp_dbItem, adr));
            }
            // All logical units are combined into one displayable item, so mode handling, upload
            // and verify act on the driver as a whole.
            var dispDbItem = new DisplayableDaliBusItem(dbItem, productDescription);
            //attempt driver mode switch
            DriverMode? deviceMode = GetDaliDriverMode(dispDbItem, port);

            // A failed mode read gives null, which differs from any configured mode, so a mode
            // write is still attempted in that case.
            DriverMode configMode = driverModeFinder.GetDriverMode(productDescription.MultiModeBootstrapInfo, config);

            if (deviceMode != configMode)
            {
                _logger.Debug("Attempting to switch driver mode from {} to {}", deviceMode, configMode);
                if(!WriteNewDaliDriverMode(dispDbItem, configMode, port))
                {
                    _logger.Error("Writing DALI driver mode failed");
                    port?.Close();
                    return ProgramReturnCodes.ERROR_UNKNOWN;
                }
                //Wait for driver mode switch otherwise the following reads may fail
                Thread.Sleep(1000);
                //rescan
                var daliNetwork = new DaliNetwork(new DaliPortHelper(port), null, null);
                // After the mode switch the bus is scanned again, and the item is replaced by the
                // one whose GTIN equals the configuration's GTIN and whose serial equals the old
                // item's serial. The lambda still sees the old item, because FirstOrDefault
                // finishes before the assignment.
                DaliDriverScanner scanner = new DaliDriverScanner(assignShortAddressesInScan, new DaliDriverFinder(productDescriptionProvider), 
                    daliNetwork, this.IsExtended);
                var daliBusDbItems = scanner.ScanDrivers();
                dispDbItem = daliBusDbItems.Where(a => a.gtin == gtin && a.serial == dispDbItem.serial).FirstOrDefault();
                if (dispDbItem is null)
                {
                    _logger.Error("Did not find driver in scan after mode switch");
                    port?.Close();
                    return ProgramReturnCodes.ERROR_UNKNOWN;
                }
            }

            // The parameter map follows the memory map versions of the current item, which may be
            // the rescanned one.
            ParameterMap map = parameterMapLoader.GetParameterMap(dispDbItem.MemMapVersions);

            console.WriteLine("Uploading...");
            (bool ok, IEnumerable<DriverMode> modes_to_verify) = UploadTo(config, dispDbItem, map);

            //post upload delay (param from file)
            if (ok)
            {
                // The delay is optional; a missing level anywhere in the settings chain gives null
                // and skips the wait. Otherwise the value is passed to Thread.Sleep as
                // milliseconds.
                var delay = productDescription.TransferSettings?.Upload?.Timing?.DelayBeforeVerify;
                if (delay != null)
                    Thread.Sleep((int)delay);

                console.WriteLine("Verifying...");

                // Only the modes that the upload reports as written are verified. Parameters
                // listed as read-value-always-correct are passed to the verifier.
                if (!VerifyConfiguration(dispDbItem, config, modes_to_verify, configMode, map, productDescription.TransferSettings?.Verification
                       ?.ReadValueIsAlwaysCorrect))
                {
                    port?.Close();
                    return ProgramReturnCodes.ERROR_VERIFY_FAILED;
                }

            }
            else
            {
                port?.Close();
                return ProgramReturnCodes.ERROR_UNKNOWN;
            }

            port?.Close();
            // Success: the port has been closed and null tells the caller that there is no early
            // return code.
            return null;
        }

        /// <summary>
        /// Captures the device GTIN, so that a caller holding only a base software version can ask
        /// whether this product uses extended versions.
        /// </summary>
        private Func<DriverSoftwareVersion, bool> GetExtendedCallback(long deviceGTIN)
        {
            return (base_version) => IsExtended(deviceGTIN, base_version);
        }

        /// <summary>
        /// Returns (true, SUCCESS) only when the presence query answers 255; any other answer gives
        /// ERROR_UNKNOWN. No response maps to ERROR_NO_RESPONSE, several responses map to
        /// ERROR_MULTIPLE_RESPONSE, and any other exception maps to ERROR_UNKNOWN. The port is
        /// closed on every failure, so callers only need to return the code.
        /// </summary>
        private (bool, ProgramReturnCodes) CheckCGSuitablyPresent(IDaliEndpoint endpoint, ICompatibleDaliPort port)
        {
            try
            {
                if (endpoint.SendQuery(DaliCommandConstants.QUERY_CONTROL_GEAR_PRESENT, 16) != 255)
                {
                    port?.Close();
                    return (false, ProgramReturnCodes.ERROR_UNKNOWN);
                }
            }
            catch (driver_config_common.src.DriverInterfaces.DALI.DaliPortHelper.NoResponseException)
            {
                port?.Close();
                return (false, ProgramReturnCodes.ERROR_NO_RESPONSE);
            }
            catch (driver_config_common.src.DriverInterfaces.DALI.DaliPortHelper.MultipleResponseException)
            {
                port?.Close();
                return (false, ProgramReturnCodes.ERROR_MULTIPLE_RESPONSE);
            }
            catch
            {
                port?.Close();
                return (false, ProgramReturnCodes.ERROR_UNKNOWN);
            }

            return (true, ProgramReturnCodes.SUCCESS);
        }

        /// <summary>
        /// A GTIN and version with no product description counts as not extended.
        /// </summary>
        private bool IsExtended(long gtin, DriverSoftwareVersion swVersion)
        {
            var productDescription = productDescriptionProvider.GetDeviceInfo(gtin, swVersion);
            if (productDescription == null)
            {
                return false;
            }
            return productDescription.HasExtendedSwVersion;
        }

        /// <summary>
        /// Chooses a port from its name. NFC gives null. USB takes the first USB DALI adapter
        /// found, with a note if there are several, and null if there are none. Any name containing
        /// COM, such as COM3, opens a serial port. Any other name, including null, gives null. The
        /// port is returned already opened, or null if opening fails.
        /// </summary>
        public ICompatibleDaliPort ConnectBasedOnPortName(string portName = null)
        {
            ICompatibleDaliPort port = null;

            if (portName == "NFC")
            {
                return null;
            }
            else if (portName == "USB")
            {
                var usbports = portWatcher.getPorts().OfType<PortUSBDali>();
                int usbPortCount = usbports.Count();
                if (usbPortCount > 0)
                {
                    if (usbPortCount > 1)
                        console.WriteLine("Multiple USB dali adapters found, selecting first one.");
                    port = usbports.First();
                }
                else
                {
                    return null;
                }
            }
            else if (portName != null && portName.Contains("COM"))
            {
                port = new PortSerial(portName);
            }

            if (port == null)
                return null;

            if (!port.Open())
            {
                return null;
            }

            return port;
        }

        /// <summary>
        /// Uploads the configuration to the item's endpoints and returns the success flag together
        /// with the modes to verify. Products with multi-mode bootstrap info get their
        /// accessibility from the solver, and the upload is refused when the solver flags the item.
        /// Any exception from the uploader is logged and gives (false, null).
        /// </summary>
        public (bool, IEnumerable<DriverMode>) UploadTo(Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> config, DisplayableDaliBusItem dbItem, ParameterMap map)
        {
            _logger.Trace("Uploading to device");

            var uploader = new UniversalParameterUploader(
                        new AvailableModeCalculator(),
                        new GroupUploader(parser),
                        requirements => MainWindowViewModel.GetUploadScriptsFor(txInfoStore, requirements, false),
                        new DriverModeFinder()
            );

            var hw = new HardwareInterfaces(dbItem.EndpointsDictionary, null);

            ParameterAccessibility access = ParameterAccessibility.Normal;
            if (dbItem.productDescription.MultiModeBootstrapInfo != null)
            {
                (bool isAllAddressed, ParameterAccessibility paramAccess) = DaliParameterAccessibilitySolver.GetDaliDriverAccessibility(dbItem);
                access = paramAccess;
                if (isAllAddressed)
                {
                    _logger.Error("Dualchannel driver with one unaddressed entry is not supported");
                    return (false, null);
                }
            }

            try
            {
                // The uploader receives the product description field loaded with the
                // configuration.
                return uploader.UploadTo(productDescription, config, hw, access, map ,null, false);
            }
            catch (Exception err)
            {
                _logger.Error(err);
                return (false, null);
            }
        }

        /// <summary>
        /// Reads the parameters back with the same accessibility rule used for the upload and
        /// compares them with the reference configuration for the given modes. Only the match flag
        /// is returned; a modified reference is logged at info level.
        /// </summary>
        bool VerifyConfiguration(DisplayableDaliBusItem dbItem, Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> reference,
            IEnumerable<DriverMode> modes_to_verify, DriverMode config_mode, ParameterMap map, string[] readValueIsAlwaysCorrect)
        {

            ParameterAccessibility access = ParameterAccessibility.Normal;
            if (productDescription.MultiModeBootstrapInfo != null)
            {
                access = DaliParameterAccessibilitySolver.GetDaliDriverAccessibility(dbItem).Item2;
            }

            var verifier = new ConfigurationVerifier(productDescription.ModeDescriptions);
            var readDriverConfig = ReadParameters(new HardwareInterfaces(dbItem.EndpointsDictionary, null), map, access);

            (bool areMatching, bool reference_modified) = verifier.DoVerifyOf(reference, modes_to_verify, readDriverConfig,
                config_mode, readValueIsAlwaysCorrect);

            if (reference_modified)
            {
                _logger.Info("Reference configuration modified");
            }

            return areMatching;
        }

        /// <summary>
        /// A new checker is built for each call from the configuration's GTIN and version, and is
        /// then asked about the device's GTIN and version.
        /// </summary>
        bool DevicesCompatible(long configGtin, DriverSoftwareVersion configSwVersion, long devicegtin, DriverSoftwareVersion deviceswversion)
        {
            return new DriverCompatibilityChecker(productDescriptionProvider, configGtin, configSwVersion).IsCompatible(devicegtin, deviceswversion);
        }

        /// <summary>
        /// Reads the driver's main configuration through a downloader built from txInfoStore and
        /// the loaded feature groups, so it needs LoadConfiguration to have run. An incompatible
        /// connector mode is reported on the console from inside the read.
        /// </summary>
        private Dictionary<DriverMode, Dictionary<GroupInstance, IInstanceConfig>> ReadParameters(HardwareInterfaces hw, ParameterMap map, ParameterAccessibility access)
        {
            var downloader = new UniversalParameterDownloader(txInfoStore, new InfineonParameterLoader(), parser,
                files.deviceDescriptions.featureGroups, new AvailableModeCalculator());

            Action incompatibleConnectorModeCallback = () =>
            {
                console.WriteLine("Device has incompatible connector mode!", ConsoleSeverity.error);
            };

            return downloader.ReadMainConfig(productDescription, hw, access, _ => null, false, false,
                map, incompatibleConnectorModeCallback, false);
        }

        /// <summary>
        /// Loads the device files, creates the product description provider, parses the
        /// configuration file and looks up its product description. It then creates the transaction
        /// info store and loads the per-mode configuration. Provider, product description and store
        /// are stored in fields as a side effect. Every failure returns the code with null or 0 in
        /// the other items.
        /// </summary>
        private ( ProgramReturnCodes code, String deviceName, long gtin, DriverSoftwareVersion sw_version, Dictionary<DriverMode, 
            Dictionary<GroupInstance, IInstanceConfig>> deviceConfig) LoadConfiguration(string fileName)
        {
            //Loading drivers takes some time
            files.LoadFiles();
            productDescriptionProvider = dependentFactory.CreateProductDescriptionProvider(files);

            //Parse configuraton xml
            Configuration savedConfig;
            long gtin;
            try
            {
                savedConfig = new Configuration(fileName);
            }
            catch (ConfigurationLoadFailedException err)
            {
                // Load errors map as follows: file_not_found gives ERROR_FILE_NOT_FOUND,
                // load_failed gives ERROR_ILLEGAL_CONFIGURATION_FILE, and any other error gives
                // ERROR_UNKNOWN.
                ProgramReturnCodes code = ProgramReturnCodes.ERROR_UNKNOWN;
                if (err.Error == ConfigurationLoadError.file_not_found)
                {
                    code = ProgramReturnCodes.ERROR_FILE_NOT_FOUND;
                }
                else if (err.Error == ConfigurationLoadError.load_failed)
                {
                    code = ProgramReturnCodes.ERROR_ILLEGAL_CONFIGURATION_FILE;
                }
                return (code, null, 0, null, null);
            }

            gtin = Convert.ToInt64(savedConfig.Gtin);

            // An unknown GTIN and version pair stops the load with ERROR_DEVICE_NOT_COMPATIBLE
            // before the store is created.
            productDescription = productDescriptionProvider.GetDeviceInfo(gtin, savedConfig.SwVersion);
            if (productDescription == null)
            {
                return (ProgramReturnCodes.ERROR_DEVICE_NOT_COMPATIBLE, null, 0, null, null);
            }

            txInfoStore = dependentFactory.CreateStore(files);

            var configMainConfig = new MainConfigLoader(txInfoStore, parser, files.deviceDescriptions.featureGroups).LoadConfigFromFile(
                    savedConfig, productDescription.ModeDescriptions, false);

            // The file name without its extension is only printed; the name returned to the caller
            // is the product description's name.
            string deviceName = Path.GetFileNameWithoutExtension(fileName);
            console.WriteLine($"Saved configuration \"{deviceName}\" loaded succesfully.");


            // Stays null when the product description carries no software version, and is passed
            // on as null to the compatibility checks.
            DriverSoftwareVersion sw_version = null;
            if (productDescription.SoftwareVersion != null)
            {
                sw_version = new DriverSoftwareVersion(productDescription.SoftwareVersion);
            }

            return (ProgramReturnCodes.SUCCESS, productDescription.Name, gtin, sw_version, configMainConfig);
        }

        /// <summary>
        /// Given to the mode manager as the mode_read_started callback, so the console shows when a
        /// mode read begins.
        /// </summary>
        private void OnModeReadStarted()
        {
            console.WriteLine("Reading driver mode...", ConsoleSeverity.info);
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
