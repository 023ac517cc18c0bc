/*
 * Reads the update address from a JSON settings file, then asks that address over HTTP for the
 * newest version of this application. It parses the answer into a Version and blocks the caller
 * for up to ten seconds. Every expected failure along the way is logged and gives null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;

namespace driver_config_common.src.Updating
{
    /// <summary>
    /// Asks the update server for the newest version of the program, at the address that the
    /// settings file UpdateSettings.json of the installation config files names.
    /// </summary>
    public class UpdateInquirer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        const string SETTINGS_FILE = "UpdateSettings.json";
        const int TIMEOUT_S = 10;

        private readonly IFileNames fileNames;
        private readonly IAppNames appNames;

        public UpdateInquirer(IFileNames fileNames, IAppNames appNames)
        {
            this.fileNames = fileNames;
            this.appNames = appNames;
        }

        /// <summary>
        /// GET &lt;UpdateAddress&gt;version?app=&lt;AppName&gt;, answered with {"Version": "..."}.
        /// Null when the query fails.
        /// </summary>
        public Version GetNewestVersion()
        {
            try
            {
                var settings = JsonConvert.DeserializeObject<UpdateSettings>(File.ReadAllText(Path.Combine(fileNames.InstallationConfigFilesPath, SETTINGS_FILE)));
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(TIMEOUT_S) };
                // UpdateAddress is joined straight to the query, so it needs its own trailing
                // slash. With no settings only the relative part remains, which HttpClient rejects
                // with an exception caught below.
                string answer = client.GetStringAsync(settings?.UpdateAddress + "version?app=" + Uri.EscapeDataString(appNames.AppName)).GetAwaiter().GetResult();
                // A missing Version becomes the empty string, which new Version rejects with
                // ArgumentException, so that case also gives null; "1.4" gives a Version with
                // major 1 and minor 4.
                return new Version(JsonConvert.DeserializeObject<VersionAnswer>(answer)?.Version ?? "");
            }
            catch (Exception e) when (e is IOException || e is HttpRequestException || e is TaskCanceledException || e is JsonException ||
                e is ArgumentException || e is FormatException || e is InvalidOperationException || e is OverflowException)
            {
                logger.Warn(e, "Asking for the newest version failed");
                return null;
            }
        }

        private class UpdateSettings
        {
            public string UpdateAddress { get; set; }
        }

        private class VersionAnswer
        {
            public string Version { get; set; }
        }
    }
}
