using System.IO;
using NLog;
using NLog.Config;

namespace driver_config_common
{
    /// <summary>
    /// Configures NLog from the log settings file NLog.config of the installation config folder.
    /// </summary>
    public class LogLevelConfigurator
    {
        private readonly IFileNames fileNames;

        public LogLevelConfigurator(IFileNames fileNames)
        {
            this.fileNames = fileNames;
        }

        /// <summary>
        /// Loads the settings and gives them the variables logDirectory and appVersion. Without
        /// the settings file NLog keeps its own configuration.
        /// </summary>
        public void InitializeLoggingSettings()
        {
            string path = Path.Combine(fileNames.InstallationConfigFilesPath, "NLog.config");
            if (!File.Exists(path))
            {
                return;
            }
            var configuration = new XmlLoggingConfiguration(path);
            configuration.Variables["logDirectory"] = fileNames.LogFilesPath;
            configuration.Variables["appVersion"] = fileNames.AppVersion?.ToString() ?? "";
            LogManager.Configuration = configuration;
        }

        /// <summary>
        /// Lets every logging rule write from the Trace level on.
        /// </summary>
        public void EnableDetailedLogging()
        {
            if (LogManager.Configuration == null)
            {
                return;
            }
            foreach (LoggingRule rule in LogManager.Configuration.LoggingRules)
            {
                rule.SetLoggingLevels(LogLevel.Trace, LogLevel.Fatal);
            }
            LogManager.ReconfigExistingLoggers();
        }
    }
}
