using driver_config_common.src.AutomaticUpload;
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Protocols.DALI;
using PELTATIA.DALI;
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
        public (bool, uint?, ProgramReturnCodes) AutoUpload();
    }
}
