using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using FenviNor;

namespace PELTATIA
{
    /// <summary>
    /// The interface for automatic upload
    /// </summary>
    public interface IDaliAutomaticUploader
    {
        /// <summary>
        /// Returns a success flag, an optional count, and a return code.
        /// </summary>
        public (bool success, uint? uploaded_count, ProgramReturnCodes error_code) AutoUpload();
    }
}
