using System;
using System.IO;

namespace driver_config_common
{
    public interface IAppNames
    {
        string AppName { get; }
    }

    /// <summary>
    /// Where the application finds its files.
    /// </summary>
    public interface IFileNames
    {
        // the installation config files (device descriptions, parameter maps, log settings)
        string InstallationConfigFilesPath { get; }
        // the folder the log files go to
        string LogFilesPath { get; }
        Version AppVersion { get; }
    }

    public class FileNames : IFileNames
    {
        public FileNames(string appFolderName, Version version, IAppNames appNames)
        {
            AppVersion = version;
            InstallationConfigFilesPath = Path.Combine(AppContext.BaseDirectory, "InstallationConfigFiles");
            LogFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName, "Logs");
        }

        public string InstallationConfigFilesPath { get; }
        public string LogFilesPath { get; }
        public Version AppVersion { get; }

        // the tag files of the file-backed NFC reader that --enable-file-nfc selects
        public static string NFCFileDoubleFolder { get; } = Path.Combine(AppContext.BaseDirectory, "NFCFileDouble");
    }
}
