namespace FenviNor
{
    /// <summary>
    /// Process exit codes of the command line, as the usage text in Elvotra/ParseProgramArgs.cs lists them.
    /// </summary>
    public enum ProgramReturnCodes
    {
        SUCCESS = 0,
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
        // returned by ModConfig when a modified configuration fails the controls' validation
        ERROR_RESULTING_MODIFIED_CONFIGURATION_NOT_VALID = 19,
        ERROR_QUERY_UPDATE_INFO = 200,
        INFO_UPDATE_AVAILABLE = 201,
    }
}
