/*
 * Turns the command line into a ParseArgResult. The first argument is taken as the configuration
 * file path, or as the request to only check for updates. The remaining arguments are walked left
 * to right as flags, and some flags consume the argument that follows them. Any failure goes
 * through EmitError, which logs, prints the message and then the usage text. The method then
 * returns a result carrying only ERROR_ILLEGAL_ARGUMENT, so callers should look at errorCode
 * before reading other fields.
 */
using driver_config_common.src.DriverInterfaces.DALI;
using driver_config_common.src.CommandLine;
using FenviNor;
using System;

namespace Elvotra
{
    class ParseProgramArgs
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IColoredConsole console;

        public ParseProgramArgs(IColoredConsole console)
        {
            this.console = console;
        }

        /// <summary>
        /// Fields not set by a parse keep their struct defaults, so portName and deviceAddresses
        /// are only filled in on the paths through ParseArg that assign them.
        /// </summary>
        public struct ParseArgResult {
            public ProgramReturnCodes errorCode;
            public string fileName;
            public string portName;
            public byte[] deviceAddresses;
            public bool scan; // DALI network scan is on
            public bool assignShortAddressesInScan;
            public string modifyConfigWithFileName;
            public string modifyConfigOutputFileName;
            public bool checkForUpdates;
        };

        /// <summary>
        /// Built new on each read, with every other field at its default: null strings, a null
        /// address array and false flags.
        /// </summary>
        private ParseArgResult IllegalArgumentResponse
        {
            get
            {
                return new ParseArgResult {
                    errorCode = ProgramReturnCodes.ERROR_ILLEGAL_ARGUMENT
                };
            }
        }

        /// <summary>
        /// The message is printed before the usage text that follows it, so the reason comes first
        /// on the console.
        /// </summary>
        private void EmitError(string message)
        {
            logger.Error(message);
            console.WriteLine(message, ConsoleSeverity.Normal);
            PrintUsage(console);
        }

        /// <summary>
        /// A later repeat of an option overwrites the earlier value, so two -p flags leave the
        /// second port name. Example: cfg.json -p COM3 -s gives fileName cfg.json, portName COM3,
        /// scan true and SUCCESS.
        /// </summary>
        public ParseArgResult ParseArg(string[] args)
        {
            var result = new ParseArgResult();


            result.portName = "USB"; // Default port name
            result.deviceAddresses = new[] { (byte)255 }; // Default is "no target short address

            result.scan = false;
            result.assignShortAddressesInScan = false;

            result.modifyConfigWithFileName = null;
            result.modifyConfigOutputFileName = null;
            result.checkForUpdates = false;

            if (args != null && args.Length != 0) {
                // Only an exact match as the first argument returns early here; the result then
                // has no fileName, and errorCode is left at its default value rather than set to
                // SUCCESS.
                if (args[0] == "--onlyCheckForUpdates") {
                    result.checkForUpdates = true;
                    return result;
                }

                // Taken as a path without checking, so an option such as -s in first place becomes
                // the file name.
                result.fileName = args[0]; // First argument - path to config to upload
            }
            else {
                // Reached for a null or empty array.
                EmitError("Configuration file name is missing");
                return IllegalArgumentResponse;
            }

            // Parse rest of arguments
            var i = 1;

            while (i < args.Length) {
                var arg = args[i];
                if (arg == "-p" || arg == "--port") {
                    // Port name
                    if (i + 1 >= args.Length) {
                        // The bounds check guards args[i + 1]; without it, a trailing -p with
                        // nothing after it would index past the array.
                        EmitError("Port not given after -p argument");
                        return IllegalArgumentResponse;
                    }
                    result.portName = args[i + 1];
                    i += 2;
                    continue;
                }
                else if (arg == "-a" || arg == "--address") {
                    // Target short address
                    if (i + 1 >= args.Length) {
                        EmitError("Addresses not given after -a argument");
                        return IllegalArgumentResponse;
                    }
                    try {
                        var a = args[i + 1];
                        // Without a comma one value is read, and 255 is accepted here as well as 0
                        // to 63. The comma form below accepts only 0 to 63.
                        if (!a.Contains(",")) {
                            var shortAddress = Convert.ToByte(a);
                            if ((shortAddress != 255) && (shortAddress >= 64)) {
                                EmitError(string.Format("Short address {0} not in valid range", shortAddress));
                                return IllegalArgumentResponse;
                            }
                            // The short address is mapped to a device address by DaliNetwork
                            // before storing, so deviceAddresses does not hold the raw numbers.
                            result.deviceAddresses = new[] { DaliNetwork.ShortAddressToDeviceAddress(shortAddress) };
                        } else {
                            // Example: 3,17 gives two device addresses in that order. An empty
                            // element, as in 3, with a trailing comma, makes Convert.ToByte throw
                            // and lands in the catch below.
                            var shortAddresses = a.Split(',');
                            var listResult = new System.Collections.Generic.List<byte>();
                            foreach (var str in shortAddresses) {
                                var shortAddress = Convert.ToByte(str);
                                if (shortAddress >= 64) {
                                    EmitError(string.Format("Short address {0} not in valid range", shortAddress));
                                    return IllegalArgumentResponse;
                                }
                                listResult.Add(DaliNetwork.ShortAddressToDeviceAddress(shortAddress));
                            }
                            result.deviceAddresses = listResult.ToArray();
                        }
                    }
                    catch (Exception ex) {
                        // Non-numeric text or a number above 255 ends up here; unlike the other
                        // errors, no usage text is printed.
                        console.WriteLine("Unknown error occured", ConsoleSeverity.Normal);
                        logger.Error(ex);
                        return IllegalArgumentResponse;
                    }

                    i += 2;
                    continue;
                }
                else if (arg == "-b" || arg == "--broadcast") {
                    // Broadcast (deprecated)
                    // Do nothing, logger client will broadcast if needed
                    i += 1;
                    // Consumes only the flag itself and sets no field.
                    continue;
                }
                else if (arg == "-x" || arg == "--assignShortAddresses") {
                    // Assign missing short addresses during scan
                    result.assignShortAddressesInScan = true;
                    i += 1;
                    continue;
                }
                else if (arg == "-s" || arg == "--scan") {
                    // DALI network scan
                    result.scan = true;
                    i += 1;
                    continue;
                }
                else if (arg == "--modifyWith" || arg == "-m") {
                    if (i + 1 >= args.Length) {
                        EmitError("Filepath not given after -m argument");
                        return IllegalArgumentResponse;
                    }
                    result.modifyConfigWithFileName = args[i + 1];
                    i += 2;
                    continue;
                }
                else if (arg == "--modifyOutputFile" || arg == "-o") {
                    if (i + 1 >= args.Length) {
                        EmitError("Filepath not given after -o argument");
                        return IllegalArgumentResponse;
                    }
                    result.modifyConfigOutputFileName = args[i + 1];
                    i += 2;
                    continue;
                }
                else if (arg == "--onlyCheckForUpdates") {
                    result.checkForUpdates = true;
                    // Stops parsing, so anything after this flag is ignored. Values parsed before
                    // it stay in the result, and errorCode becomes SUCCESS.
                    break;
                }

                // Reached by any argument that no branch above claimed, including stray values
                // such as a second file name.
                EmitError("string " + arg + " is not a valid argument");
                return IllegalArgumentResponse;
            }

            // Only a full pass through the loop, or the break on --onlyCheckForUpdates, sets
            // SUCCESS explicitly.
            result.errorCode = ProgramReturnCodes.SUCCESS;
            return result;
        }

        /// <summary>
        /// Uses its console parameter, which shadows the field of the same name; EmitError passes
        /// the field.
        /// </summary>
        private void PrintUsage(IColoredConsole console)
        {

            // This is fixed text rather than read from ProgramReturnCodes, so it does not follow
            // changes to that enum.
            string documentationReturnCodes = @"        SUCCESS = 0,
        ERROR_ILLEGAL_ARGUMENT = 1,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_ILLEGAL_CONFIGURATION_FILE = 3,
        ERROR_MULTIPLE_RESPONSE = 4,
        ERROR_NO_RESPONSE = 5,
        ERROR_DEVICE_NOT_COMPATIBLE = 6,
        ERROR_PORT_NOT_AVAILABLE = 7,
        ERROR_VERIFY_FAILED = 8,
        ERROR_UNKNOWN = 9,
        ERROR_DALI_BUS_EMPTY = 10,
        ERROR_ADDRESS_COUNT_DOES_NOT_MATCH = 11,
        ERROR_DRIVER_MISSING_SHORTADDRESS = 12,
        ERROR_PRODUCT_INFO_NOT_FOUND = 13,
        ERROR_ILLEGAL_MODIFY_WITH_FILE = 14,
        ERROR_INFORMATION_MISSING_IN_MODIFY_WITH_FILE = 15,
        ERROR_COULD_NOT_APPLY_CHANGE = 16,
        ERROR_WRITE_TO_FILE = 17,
        ERROR_MISSING_MODE_INFORMATION = 18,
        ERROR_QUERY_UPDATE_INFO = 200,
        INFO_UPDATE_AVAILABLE = 201
        ";

            string exename = "FenviNor.exe";

            console.WriteLine(
                "Usage: " + exename + @" <config file> [options]

Can be run in upload mode (default) or configuration modification mode. Run PELTATIA
with option --modifyWith to run in configuration modification mode. Config file
can be omitted if --onlyCheckForUpdates is used.

OPTIONS:

  <config file>
	The JSON configuration file to use for programming

  --onlyCheckForUpdates
	Check if any program updates are available. 0 exit code if no updates.

  -s / --scan
	Scan the DALI network and upload to all compatible drivers

  -x / --assignShortAddresses
	Assign short addresses for devices with no short address

  -b / --broadcast
	Use DALI broadcast for uploading

  -m / --modifyWith <filename>
	Apply modifications from <filename> onto the given configuration file.

  -o / --modifyOutputFile <new filename>
	For PELTATIA modification mode, override the output filename. Default is
		<config file>+<modifyWithFilename>.json

EXAMPLES:

RETURN CODES:

" + documentationReturnCodes, ConsoleSeverity.Normal);
        }
    }
}
