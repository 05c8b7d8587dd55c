/*
 * Wraps one application's entry from the server catalog, given its name and JSON object, and
 * answers what an updater needs to know about it: the installer to download from BaseURL, the
 * latest version, the version recorded under the current user's registry, and where its plugin
 * bundle folder lies. GetStatus downloads and parses the catalog itself, so BaseURL must be set
 * before any download. RunProcessAsync starts a program on a pool thread and yields its exit code.
 */
using Brimeto.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Brimeto.AuthAPI
{
    public class LicenseManager
    {
        // The update server's address, ending in '/': set by the caller
        public static String BaseURL { get; set; }

        /// <summary>
        /// A new array is built on every read, with the temp folder first and then the local
        /// application data folder.
        /// </summary>
        public static String[] CandidateExecDirectories => new String[]
        {
            Path.Combine(Path.GetTempPath(), "Brimeto"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimeto"),
        };

        private readonly string name;
        private readonly JObject jsonApp;

        internal LicenseManager(string name, JObject jsonApp)
        {
            this.name = name;
            this.jsonApp = jsonApp;
        }

        public string ExecName => $"{name}Setup.exe";

        public string InstalledVersion
        {
            get
            {
                // A read returns null when the key or the value is missing, or when the value is
                // not a string; a write creates the key first.
                using (RegistryKey key = RegistryHelper.GetRegistryKey($"Software/Brimeto/{name}"))
                {
                    return key?.GetValue("Version") as string;
                }
            }
            set
            {
                using (RegistryKey key = RegistryHelper.GetRegistryKey($"Software/Brimeto/{name}", true))
                {
                    key.SetValue("Version", value, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// lang picks the catalog file, e.g. "en" fetches BaseURL + "status/en.json", so BaseURL
        /// must end in '/' or the two parts run together.
        /// </summary>
        public static async Task<LicenseStatus> GetStatus(string lang)
        {
            String json = await new WebClient().DownloadStringTaskAsync($"{BaseURL}status/{lang}.json");
            return JsonConvert.DeserializeObject<LicenseStatus>(json);
        }

        public Task<byte[]> GetInstallerBytes()
        {
            // The installer entry is a path relative to BaseURL, e.g. "installers/Installer.exe".
            return new WebClient().DownloadDataTaskAsync($"{BaseURL}{(String)jsonApp["installer"]}");
        }

        public Task<string> LatestVersion()
        {
            // The version is already in the catalog entry, so no request is made.
            return Task.FromResult((String)jsonApp["version"]);
        }

        public string bundleDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins", $"{name}.bundle");
        }

        public static Task<int> RunProcessAsync(string path, string arguments, bool useShellExecute)
        {
            return Task.Run(() =>
            {
                using (Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = useShellExecute }))
                {
                    // This blocks the pool thread until the program exits, so the task completes
                    // only after the program has ended.
                    process.WaitForExit();
                    return process.ExitCode;
                }
            });
        }
    }
}
