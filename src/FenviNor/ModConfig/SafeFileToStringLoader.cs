using System;
using System.IO;
using driver_config_common.src.Driver.Config;
using NLog;

namespace FenviNor.ModConfig
{
    internal static class SafeFileToStringLoader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The whole file as text, or null with FILE_NOT_FOUND when it does not exist and
        /// ERROR_DESERIALIZING when it cannot be read.
        /// </summary>
        public static (ConfigurationLoadError?, string) LoadFile(string file_path)
        {
            if (!File.Exists(file_path))
            {
                return (ConfigurationLoadError.FILE_NOT_FOUND, null);
            }
            try
            {
                return (null, File.ReadAllText(file_path));
            }
            catch (Exception e)
            {
                logger.Error(e);
                return (ConfigurationLoadError.ERROR_DESERIALIZING, null);
            }
        }
    }
}
