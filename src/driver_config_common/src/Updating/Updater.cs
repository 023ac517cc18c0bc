using System;
using System.Threading.Tasks;
using driver_config_common.src.MVVM;

namespace driver_config_common.src.Updating
{
    /// <summary>
    /// Outcome of an update check; the values are the program's exit codes for it.
    /// </summary>
    public enum UpdateCheckResult
    {
        UpToDate = 0,
        QueryFailed = 200,
        UpdateAvailable = 201,
    }

    /// <summary>
    /// Compares the newest version the update server names with the running version.
    /// </summary>
    public class Updater
    {
        private readonly IFileNames fileNames;
        private readonly IDispatcher dispatcher;
        private readonly IAppNames appNames;
        private readonly UpdateInquirer inquirer;

        public Updater(IFileNames fileNames, IDispatcher dispatcher, IAppNames appNames, UpdateInquirer inquirer)
        {
            this.fileNames = fileNames;
            this.dispatcher = dispatcher;
            this.appNames = appNames;
            this.inquirer = inquirer;
        }

        public UpdateCheckResult CheckForUpdates()
        {
            Version newest = inquirer.GetNewestVersion();
            if (newest == null)
            {
                return UpdateCheckResult.QueryFailed;
            }
            return IsNewer(newest) ? UpdateCheckResult.UpdateAvailable : UpdateCheckResult.UpToDate;
        }

        /// <summary>
        /// Checks on a worker thread; a newer version is reported through the dispatcher as a line
        /// of text.
        /// </summary>
        public void CheckForUpdatesInBackground(Action<string> reportNewerVersion)
        {
            Task.Run(() =>
            {
                Version newest = inquirer.GetNewestVersion();
                if (newest != null && IsNewer(newest))
                {
                    dispatcher.Dispatch(() => reportNewerVersion($"{appNames.AppName} {newest} is available (running {fileNames.AppVersion})"));
                }
            });
        }

        // Missing parts count as 0, so 1.2 equals 1.2.0.0
        private bool IsNewer(Version newest)
        {
            return Full(newest) > Full(fileNames.AppVersion);
        }

        private static Version Full(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
    }
}
