using System.Collections.Generic;
using System.Linq;
using Elvotra;
using driver_config_common.src.CommandLine;
using NLog;
using driver_config_common.src.Driver;
using FenviNor;

namespace PELTATIA
{
    /**
     * class for handling the automatic upload/configuration/recommissioning/assignment of serial number of drivers
     * scanned on the bus. 
     */
    public class DaliAutomaticUploader : IDaliAutomaticUploader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();


        /**
         * To perform the a conversion on a single device, in the event that it is compatible with 
         * the compatibilityChecker and not included in the serials_to_skip list, use the singleAutoUploader
         * to perform the upload. 
         */
        private readonly IDaliAutomaticSingleUploader singleAutoUploader;
        private readonly IColoredConsole console;

        /**
         * Checks each product over which we iterate to ensure that it's a compatible one
         * for upload (i.e product that we are expecting to upload) 
         */
        private readonly IDriverCompatibilityChecker compatibilityChecker;

        /**
         * serial_numbers to skip when searching for compatible drivers to autoconfigure (e.g drivers that have already
         * been configured to ensure that the driver isn't configured twice)
         */
        private readonly List<long> serials_to_skip;

        private readonly IDaliDriverScanner scanner;

        /** 
         * Constructor of the automatic uploader that is used on the DALI bus.
         * @param
         * singleUploader - the uploader singleton for TCI/ASD/CD devices, used to perform uploads on individual devices:
         * @param
         * compatChecker - the mechanism used to check device compatibility
         * @param
         * skip_serial - list of serial_numbers, device with the serial_numbers that are found in this uploader will be ignored
         * @param
         * coloredConsole - console for the FenviNor to print messages to
         * @param
         * scanner - scanner used to find the drivers on the DALI bus
         */
        public DaliAutomaticUploader(IDaliAutomaticSingleUploader singleUploader, IDriverCompatibilityChecker compatChecker, List<long> skip_serial, IColoredConsole coloredConsole, IDaliDriverScanner scanner)
        {
            singleAutoUploader = singleUploader;
            compatibilityChecker = compatChecker;
            serials_to_skip = skip_serial;
            console = coloredConsole;
            this.scanner = scanner;
        }
        /// <summary>
        /// Uploads to each compatible driver not yet configured. It stops at a failure, and at the
        /// first driver whose mode it wrote, since that driver restarts and the bus must be scanned
        /// again.
        /// </summary>
        public (bool success, uint? uploaded_count, ProgramReturnCodes error_code) AutoUpload()
        {
            console.WriteLine("Scanning Dali Bus..");
            List<DisplayableDaliBusItem> drivers = scanner.ScanDrivers();
            // A null result and an empty bus are treated the same.
            if (drivers == null || drivers.Count == 0)
            {
                return (false, null, ProgramReturnCodes.ERROR_DALI_BUS_EMPTY);
            }
            int uploaded = 0;
            //we need to perform the upload recursively, and after each upload has been performed
            //we need to re-evaluate whether the next driver can be compatible
            //as it's been assigned an address - rather than just scanning all drivers and then attempting an upload with each of them
            foreach (var driver in drivers)
            {
                // Compatibility is checked before the skip list, so an incompatible driver is
                // reported as not compatible even when its serial is listed.
                if (!compatibilityChecker.IsCompatible(driver.gtin, driver.swVersion))
                {
                    console.WriteLine("Driver at " + driver.GetSentenceAddressString() + " not compatible!");
                }
                else if (serials_to_skip.Contains(driver.serial))
                {
                    console.WriteLine("Device at " + driver.GetSentenceAddressString() + " already configured!");
                }
                else
                {
                    (bool success, bool continue_bus_scan, ProgramReturnCodes error_code) upload_results = singleAutoUploader.AttemptUpload(driver); 
                    bool success = upload_results.success;
                    bool continue_bus_scan = upload_results.continue_bus_scan;
                    ProgramReturnCodes error_code = upload_results.error_code;
                    if (success)
                    {
                        // success means the driver mode was written. The count is the number of
                        // scanned entries, the most rescans the caller makes; this code stands only
                        // when the bus still changes after them.
                        return (true, (uint)drivers.Count, ProgramReturnCodes.ERROR_UNKNOWN);
                    }
                    else if (!continue_bus_scan)
                    {
                        // A failed upload that does not allow the scan to continue ends the whole
                        // pass with the uploader's own error code.
                        return (false, null, error_code);
                    }
                    else
                    {
                        // The serial is added to the shared skip list, so later calls and any
                        // later entry with the same serial skip this driver.
                        serials_to_skip.Add(driver.serial);
                        uploaded++;
                    }
                }
            }
            // Reaching here means no mode was written. The single uploader lets the scan continue
            // only after a verified upload, so SUCCESS means at least one driver was written.
            if (uploaded > 0)
            {
                return (false, null, ProgramReturnCodes.SUCCESS);
            }
            // Also returned when every entry was incompatible or skipped.
            return (false, null, ProgramReturnCodes.ERROR_DEVICE_NOT_COMPATIBLE);
        }
    }
}
