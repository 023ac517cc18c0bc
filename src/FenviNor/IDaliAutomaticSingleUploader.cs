/*
 * Uploads to a single displayable DALI bus item, reporting the outcome as two flags and a program
 * return code.
 */
using driver_config_common.src.Driver;
using driver_config_common.src.Driver.Config;
using driver_config_common.src.Driver.Features;
using driver_config_common.src.Driver.IO;
using PELTATIA;

namespace FenviNor
{
    /// <summary>
    /// The interface for automatic upload
    /// </summary>
    public interface IDaliAutomaticSingleUploader
    {
        public (bool, bool, ProgramReturnCodes) AttemptUpload(Elvotra.DisplayableDaliBusItem driver);
    }
}
