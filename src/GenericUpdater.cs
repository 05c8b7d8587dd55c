/*
 * Reads the application list from the license status and updates each installed application whose
 * version differs from the latest one, retrying failures that may be transient. UpdateOne takes
 * one application through fixed stages: fetch the status and installer bytes, preprocess (download
 * templates into every template folder found in the registry), write and run the installer in each
 * candidate directory until one exits with 0, then postprocess (record the version and register
 * CAD plugins). Each stage's outcome is stored in an UpdateProcess, whose UpdateResult stays
 * UNKNOWN until a stage fails or the install succeeds. Update starts one UpdateOne task per
 * out-of-date application and reruns the retryable ones once after a delay.
 */
using Brimeto.AuthAPI;
using Brimeto.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace TorleBex
{
    public class GenericUpdater
    {
        /// <summary>
        /// Result of one UpdateOne run. The setters are internal, and UpdateOne fills in each field
        /// as its stage completes.
        /// </summary>
        public class UpdateProcess
        {
            public string UUID { get; internal set; }
            public bool Silent { get; internal set; }
            /// <summary>
            /// Starts at UNKNOWN, which UpdateOne treats as "nothing has failed yet". Any other
            /// value before installation makes it return early.
            /// </summary>
            public UpdateResult UpdateResult {get; internal set;} = UpdateResult.UNKNOWN;
            public Exception UpdateException { get; internal set; }
            public string InstallerPath { get; internal set; }
            /// <summary>
            /// The installer is held in memory and written to disk only at install time, once for
            /// each candidate directory tried.
            /// </summary>
            public byte[] InstallerBytes { get; internal set; }
            public string ExecName { get; internal set; }
            /// <summary>
            /// Statuses that Update treats as transient and reruns. A new array is built on each
            /// access.
            /// </summary>
            public static UpdateResult[] StatusToRetry => new UpdateResult[] { UpdateResult.NO_STATUS, UpdateResult.COULD_NOT_DOWNLOAD };
            /// <summary>
            /// False for both null and a zero-length array, so an empty download counts as
            /// COULD_NOT_DOWNLOAD.
            /// </summary>
            public bool GotInstallerBytes => InstallerBytes != null && InstallerBytes.Length > 0;
        }

        /// <summary>
        /// Zero means success and every failure is negative, one per stage of UpdateOne. UNKNOWN is
        /// the initial, undecided state.
        /// </summary>
        public enum UpdateResult
        {
            OK = 0,
            NO_STATUS = -1,
            COULD_NOT_DOWNLOAD = -2,
            PREPROCESS_FAILED = -3,
            POSTPROCESS_FAILED = -4,
            INSTALLATION_FAILED = -5,
            INSTALLATION_EXCEPTION = -6,
            UNKNOWN = -1000,
        }

        /// <summary>
        /// Collects the personal template folder of each numbered version subkey. With configure
        /// set, it also writes the default folder into the registry and creates that folder. With
        /// trustedLocations set, it sets AllowNetworkLocations to 1 under each version's Trusted
        /// Locations key. The HashSet merges duplicates, so two versions that point at the same
        /// folder give one entry, and a missing base key gives an empty result.
        /// </summary>
        public static IEnumerable<string> GetOfficeTemplateLocations(bool configure = false, bool trustedLocations = false)
        {
            HashSet<string> dirs = new HashSet<string>();
            var officePath = "Software/Microsoft/Office";
            var trustKey = "{0}/{1}/Excel/Security/Trusted Locations";
            var optionKey = "{0}/{1}/Excel/Options";
            using (RegistryKey officeKey = RegistryHelper.GetRegistryKey(officePath))
            {
                foreach(var officeVersion in officeKey?.GetSubKeyNames() ?? new String[0])
                {
                    // Only subkeys that parse as a number count as versions: "16.0" passes, while
                    // a name such as "Common" throws and is skipped.
                    try
                    {
                        Double.Parse(officeVersion);
                    }
                    catch
                    {
                        continue;
                    }

                    if(trustedLocations)
                    {
                        using(RegistryKey trust = RegistryHelper.GetRegistryKey(String.Format(trustKey, officePath, officeVersion), true))
                        {
                            trust.SetValue("AllowNetworkLocations", 1, RegistryValueKind.DWord);
                        }
                    }

                    // The flag passed here follows configure, the same flag that allows the
                    // SetValue below.
                    using (RegistryKey subKey = RegistryHelper.GetRegistryKey(String.Format(optionKey, officePath, officeVersion), configure))
                    {
                        // Fallback folder, used when the version has no PersonalTemplates value.
                        var defaultUserTemplates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Custom Templates");
                        if (subKey != null && subKey.GetValueNames().Contains("PersonalTemplates"))
                        {
                            defaultUserTemplates = (String)subKey.GetValue("PersonalTemplates");
                        }
                        else if(configure)
                        {
                            subKey.SetValue("PersonalTemplates", defaultUserTemplates);
                        }

                        // The folder is created only when configuring, so a plain query can return
                        // folders that do not exist yet.
                        if (configure && !Directory.Exists(defaultUserTemplates)) Directory.CreateDirectory(defaultUserTemplates);
                        dirs.Add(defaultUserTemplates);
                    }
                }
            }

            return dirs;
        }

        private static async Task PreprocessOfficeTemplate(string uuid, LicenseManager lm, string latest, string templateUri)
        {
            using (WebClient wc = new WebClient())
            {
                Uri uri = new Uri(templateUri);
                String filename = uri.Segments.Last();
                foreach(var templateDir in GetOfficeTemplateLocations(true, true))
                {
                    await wc.DownloadFileTaskAsync(templateUri, Path.Combine(templateDir, filename));
                }
            }
        }

        /// <summary>
        /// Runs before the installer, and any exception makes UpdateOne return PREPROCESS_FAILED
        /// without installing. Nothing happens when the JSON is null or has no office_templates
        /// entry.
        /// </summary>
        private static async Task Preprocess(string uuid, JObject jsonApp, LicenseManager lm, String latest)
        {
            if(jsonApp != null && jsonApp.ContainsKey("office_templates"))
            {
                List<string> templates = ((JArray)jsonApp["office_templates"]).ToObject<List<string>>();
                foreach(string templatePartial in templates)
                {
                    // Plain concatenation, so each partial path must supply its own separator
                    // relative to BaseURL.
                    String uri = $"{LicenseManager.BaseURL}{templatePartial}";
                    await PreprocessOfficeTemplate(uuid, lm, latest, uri);
                }
            }
        }

        /// <summary>
        /// Runs only after a successful install. For the three listed UUIDs the new version is
        /// stored as lm.InstalledVersion, and other UUIDs leave it unchanged here. An exception
        /// from this method becomes POSTPROCESS_FAILED.
        /// </summary>
        private static void Postprocess(string uuid, JObject jsonApp, LicenseManager lm, string latest)
        {
            switch (uuid)
            {
                case "bdf8b32e-82fa-41d2-abc5-5f343ed6e0d0":
                case "a3daeb1a-e2c7-4c94-9d63-c85699d35188":
                case "e0478301-e55d-4520-995d-9f0f62e041e7":
                    lm.InstalledVersion = latest;
                    break;
                default: break;
            }

            if(jsonApp.ContainsKey("zwcad_plugins"))
            {
                RegisterZwCADCommands(uuid, jsonApp, lm);
            }
        }

        /// <summary>
        /// Lists every two-level subkey under the product key as (first-level name, second-level
        /// name, full path). For example, subkeys A/B give ("A", "B", "Software/ZWSOFT/ZWCAD/A/B").
        /// Subkeys that cannot be opened are skipped, and a missing base key gives an empty list.
        /// </summary>
        public static List<Tuple<string,string,string>> GetZwCADVersions()
        {
            List<Tuple<string, string, string>> zwcadVersions = new List<Tuple<string, string, string>>();
            String path = "Software/ZWSOFT/ZWCAD";
            RegistryKey baseRegistryKey = RegistryHelper.GetRegistryKey(path);
            if (baseRegistryKey != null)
            {
                var subKeys = baseRegistryKey.GetSubKeyNames();
                foreach (var subRegistryName in subKeys)
                {
                    RegistryKey subRegistryKey = baseRegistryKey.OpenSubKey(subRegistryName);
                    if(subRegistryKey == null)
                    {
                        continue;
                    }

                    var subsubKeys = subRegistryKey.GetSubKeyNames();
                    foreach (var subsubRegistryName in subsubKeys)
                    {
                        RegistryKey subsubRegistryKey = subRegistryKey.OpenSubKey(subsubRegistryName);
                        if(subsubRegistryKey == null)
                        {
                            continue;
                        }
                        // Opened only to confirm that it can be opened, then closed at once, since
                        // only its name and path are kept.
                        subsubRegistryKey.Close();
                        Tuple<string, string,string> zwVersion = new Tuple<string, string, string>(subRegistryName, subsubRegistryName, $"{path}/{subRegistryName}/{subsubRegistryName}");
                        zwcadVersions.Add(zwVersion);
                    }
                    subRegistryKey.Close();
                }
                baseRegistryKey.Close();
            }

            return zwcadVersions;
        }

        /// <summary>
        /// For each plugin and each version found, writes an entry under that version's
        /// Applications key pointing at the plugin DLL in the bundle directory.
        /// </summary>
        public static void RegisterZwCADCommands(string uuid, JObject jsonApp, LicenseManager lm)
        {
            var dir = lm.bundleDirectory();
            var zwVersions = GetZwCADVersions();
            String description = "";
            if(jsonApp.ContainsKey("full_name")) description = (String)jsonApp["full_name"];
            foreach(JToken tok in (JArray)jsonApp["zwcad_plugins"])
            {
                var plugin = tok as JObject;
                // Entries that are not objects, or that lack name or dll, are skipped silently.
                if(plugin == null || new String[] { "name", "dll" }.Any(x => !plugin.ContainsKey(x))) continue;
                var name = (String)plugin["name"];
                var dll = (String)plugin["dll"];

                foreach (var zwv in zwVersions)
                {
                    var key = $"{zwv.Item3}/Applications/{name}";
                    using (var reg = RegistryHelper.GetRegistryKey(key, true))
                    {
                        // The DLL path depends on the first-level version name: Item1 "2024" with
                        // dll "P.dll" gives <bundle>\Contents\Windows\zwcad2024\P.dll.
                        var loader = Path.Combine(dir, @"Contents", @"Windows", $"zwcad{zwv.Item1}", dll);
                        // Versions with no matching DLL in the bundle get no values written.
                        if(!File.Exists(loader)) continue;
                        reg.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                        reg.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                        reg.SetValue("DESCRIPTION", description, RegistryValueKind.String);
                        reg.SetValue("LOADER", loader, RegistryValueKind.String);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one application's update stage by stage and stops at the first failure. Every stage
        /// sits in a try block, so a failure comes back as a status in the result rather than as an
        /// exception.
        /// </summary>
        public static async Task<UpdateProcess> UpdateOne(String uuid, bool silent = true)
        {
            UpdateProcess result = new UpdateProcess { UUID = uuid, Silent = silent };
            LicenseStatus st = null;
            LicenseManager lm = null;
            String latest = null;
            JObject jsonApp = null;
            // Any exception here is swallowed, and the fields that did get set decide the status
            // below. For example, if the status was fetched but FromUUID threw, the bytes stay
            // null and the result is COULD_NOT_DOWNLOAD.
            try
            {
                st = await LicenseManager.GetStatus("en");
                lm = st.FromUUID(uuid);
                jsonApp = st.applications[uuid] as JObject;
                result.ExecName = lm.ExecName;

                latest = await lm.LatestVersion();
                result.InstallerBytes = await lm.GetInstallerBytes();
            }catch
            {
            }

            if (st == null) result.UpdateResult = UpdateResult.NO_STATUS;
            else if (!result.GotInstallerBytes) result.UpdateResult = UpdateResult.COULD_NOT_DOWNLOAD;

            // UNKNOWN here means both checks passed; any other status returns before
            // preprocessing.
            if(result.UpdateResult != UpdateResult.UNKNOWN)
            {
                // Remove anything that we might have downloaded
                if(!String.IsNullOrWhiteSpace(result.InstallerPath))
                {
                    try
                    {
                        File.Delete(result.InstallerPath);
                    }catch
                    {
                    }
                }

                return result;
            }

            // Switches for an unattended run. The string is empty when not silent, so the
            // installer runs with no arguments.
            var runargs = silent ? "/VERYSILENT /SUPPRESSMSGBOXES /NOCLOSEAPPLICATIONS" : "";

            try
            {
                await Preprocess(uuid, jsonApp, lm, latest);
            }catch(Exception ex)
            {
                result.UpdateResult = UpdateResult.PREPROCESS_FAILED;
                result.UpdateException = ex;

                if (!String.IsNullOrWhiteSpace(result.InstallerPath))
                {
                    try
                    {
                        File.Delete(result.InstallerPath);
                    }
                    catch
                    {
                    }
                }

                return result;
            }

            try
            {
                // Tries each candidate directory in turn: it writes the bytes as ExecName, runs
                // the file and deletes it whatever the outcome. The first exit code of 0 sets OK
                // and ends the loop.
                foreach (String execDir in LicenseManager.CandidateExecDirectories)
                {
                    result.InstallerPath = Path.Combine(execDir, result.ExecName);
                    // Stays null if writing or starting fails. In C#, null != 0 is true, so that
                    // case counts as a failed attempt, the same as a nonzero exit code.
                    int? runResult = null;
                    try
                    {
                        if (!Directory.Exists(execDir)) Directory.CreateDirectory(execDir);
                        File.WriteAllBytes(result.InstallerPath, result.InstallerBytes);
                        runResult = await LicenseManager.RunProcessAsync(result.InstallerPath, runargs, false);
                    }catch
                    {
                    }
                        
                    if(runResult != 0)
                    {
                        if(!String.IsNullOrWhiteSpace(result.InstallerPath))
                        {
                            try
                            {
                                File.Delete(result.InstallerPath);
                            }
                            catch
                            {
                            }
                        }

                        // Cleared so that, after a failed attempt, InstallerPath does not name the
                        // deleted file.
                        result.InstallerPath = null;
                    }
                    else
                    {
                        if(runResult == 0)
                        {
                            result.UpdateResult = UpdateResult.OK;

                            // Remove anything that we might have downloaded
                            if(!String.IsNullOrWhiteSpace(result.InstallerPath)) 
                            {
                                try
                                {
                                    File.Delete(result.InstallerPath);
                                }
                                catch
                                {
                                }
                            }
                            break;
                        }
                    }
                }

                // Reached when no directory produced exit code 0, including when there are no
                // candidate directories at all.
                if (result.UpdateResult != UpdateResult.OK) result.UpdateResult = UpdateResult.INSTALLATION_FAILED;
            }
            catch(Exception ex)
            {
                // Catches failures outside the per-directory try, such as an exception while
                // enumerating CandidateExecDirectories.
                result.UpdateResult = UpdateResult.INSTALLATION_EXCEPTION;
                result.UpdateException = ex;
            }

            // A postprocess failure replaces OK even though the installer already succeeded.
            if(result.UpdateResult == UpdateResult.OK)
            {
                try
                {
                    Postprocess(uuid, jsonApp, lm, latest);
                }
                catch(Exception ex)
                {
                    result.UpdateResult = UpdateResult.POSTPROCESS_FAILED;
                    result.UpdateException = ex;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one UpdateProcess per application that needed updating, or an empty list when
        /// the status cannot be fetched.
        /// </summary>
        public static async Task<List<UpdateProcess>> Update(bool silent = true)
        {
            List<UpdateProcess> results = new List<UpdateProcess>();
            LicenseStatus st = null;
            try
            {
                st = await LicenseManager.GetStatus("en");
            }
            catch
            {
            }

            if (st == null) return results;

            var toUpdate = new Dictionary<string, Task<UpdateProcess>>();
            foreach(var pair in st.name_to_uuid)
            {
                var uuid = pair.Value;
                var lm = st.FromUUID(uuid);
                var installed = lm.InstalledVersion;
                var latest = await lm.LatestVersion();
                // Only applications whose installed and latest versions are both non-null and
                // differ as strings are updated.
                if(installed != null && latest != null && installed != latest)
                {
                    // UpdateOne starts running here, so updates overlap while the loop still
                    // fetches later applications' versions.
                    toUpdate.Add(uuid, UpdateOne(uuid, silent));
                }
            }

            // Trace with max_retries 2. The first pass awaits all tasks and keeps the
            // non-retryable results, then retry_count becomes 1; if any task ended in NO_STATUS or
            // COULD_NOT_DOWNLOAD, it waits 60,000 ms and restarts only those. In the second pass
            // retry_count becomes 2, so the remaining results are added whatever their status and
            // the loop ends. Each application therefore runs at most twice and appears once in the
            // list.
            int max_retries = 2;
            int retry_count = 0;
            while(toUpdate.Count > 0 && retry_count < max_retries)
            {
                await Task.WhenAll(toUpdate.Select(i => i.Value));
                results.AddRange(toUpdate.Select(i => i.Value.Result).Where(i => !UpdateProcess.StatusToRetry.Contains(i.UpdateResult)));
                
                if(++retry_count < max_retries)
                {
                    if(toUpdate.Any(i => UpdateProcess.StatusToRetry.Contains(i.Value.Result.UpdateResult)))
                    {
                        // The delay grows with the pass number: after the first pass it is 1 × 60
                        // × 1000 ms, one minute.
                        await Task.Delay(retry_count * 60 * 1000);
                    }

                    // Replaces the dictionary with fresh UpdateOne tasks for the retryable entries
                    // only. An empty dictionary ends the loop.
                    toUpdate = toUpdate.Where(i => UpdateProcess.StatusToRetry.Contains(i.Value.Result.UpdateResult)).ToDictionary(kvp => kvp.Key, kvp => UpdateOne(kvp.Key, silent));
                }
                else
                {
                    // On the final pass, retryable failures are reported as they stand instead of
                    // being dropped.
                    results.AddRange(toUpdate.Select(i => i.Value.Result).Where(i => UpdateProcess.StatusToRetry.Contains(i.UpdateResult)));
                    toUpdate.Clear();
                }
            }

            return results;
        }
    }
}
