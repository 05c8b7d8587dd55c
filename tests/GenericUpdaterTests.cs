/*
 * xUnit tests for GenericUpdater that run it against a temporary folder, served through a file URI
 * as BaseURL, and against real keys under HKEY_CURRENT_USER. The constructor gives each test its
 * own server folder. Catalog and Serve publish a catalog and an installer into that folder, and
 * Dispose removes the registry keys, plugin entries and folders the tests may have made. The
 * installer stub's own assembly is served as the installer, so an update really runs a program
 * that exits 0.
 */
using Brimeto.AuthAPI;
using Brimeto.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TorleBex;
using Xunit;
using static TorleBex.GenericUpdater;

// The tests share the user's registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class GenericUpdaterTests : IDisposable
    {
        const string App = "bdf8b32e-82fa-41d2-abc5-5f343ed6e0d0"; // one of the uuids whose installed version Postprocess records
        /// <summary>
        /// No test records an installed version for this uuid, and one catalog leaves it out
        /// entirely.
        /// </summary>
        const string Other = "0f3e9a2c-5d41-4b8e-a6c7-2e9d1b7f4a10";
        /// <summary>
        /// GetZwCADVersions is expected to report this key as version "2098".
        /// </summary>
        const string ZwCAD = "Software/ZWSOFT/ZWCAD/2098";
        /// <summary>
        /// These are the registry trees the tests create outside ZWCAD's Applications subkeys, and
        /// Dispose deletes each one.
        /// </summary>
        static readonly string[] TestKeys = { "Software/Microsoft/Office/98.0", "Software/Microsoft/Office/99.0", "Software/Microsoft/Office/Test", ZwCAD, "Software/Brimeto/TestApp" };
        /// <summary>
        /// Dispose deletes each of these plugin names under every ZWCAD version and language it
        /// finds.
        /// </summary>
        static readonly string[] TestPlugins = { "TestPresent", "TestMissing", "TestNoDll", "TestPlugin" };
        static readonly JObject Installable = new JObject { ["version"] = "2.0", ["installer"] = "installers/Installer.exe" };

        readonly List<string> dirs = new List<string>();
        readonly string server;

        public GenericUpdaterTests()
        {
            server = NewDir();
            LicenseManager.BaseURL = new Uri(server + "/").AbsoluteUri;
        }

        public void Dispose()
        {
            foreach (var zwv in GetZwCADVersions())
            {
                // Item3 is a language key's path, e.g. "Software/ZWSOFT/ZWCAD/2098/en-US". Passing
                // false makes deleting a missing key a no-op.
                foreach (var plugin in TestPlugins) Registry.CurrentUser.DeleteSubKeyTree($"{zwv.Item3}/Applications/{plugin}".Replace('/', '\\'), false);
            }
            foreach (var key in TestKeys) Registry.CurrentUser.DeleteSubKeyTree(key.Replace('/', '\\'), false);
            // Folders that were registered for cleanup but never created are skipped.
            foreach (var dir in dirs.Where(Directory.Exists)) Directory.Delete(dir, true);
        }

        string NewDir()
        {
            // Each call gets a random name under the temp folder and is recorded for Dispose
            // before it is created.
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            dirs.Add(dir);
            return Directory.CreateDirectory(dir).FullName;
        }

        void Serve(string path, byte[] bytes)
        {
            // path is relative to the server folder, e.g. "templates/Test.xltx", and its parent
            // folders are created first.
            var file = Path.Combine(server, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }

        void Catalog(params (string name, string uuid, JObject app)[] apps)
        {
            // This has the shape LicenseStatus deserializes. A repeated uuid or name keeps the
            // last entry.
            var catalog = new JObject { ["applications"] = new JObject(), ["name_to_uuid"] = new JObject() };
            foreach (var (name, uuid, app) in apps)
            {
                catalog["applications"][uuid] = app;
                catalog["name_to_uuid"][name] = uuid;
            }
            Serve("status/en.json", Encoding.UTF8.GetBytes(catalog.ToString()));
            // The installer stub is always served too, and a test can overwrite it afterwards.
            Serve("installers/Installer.exe", File.ReadAllBytes(typeof(Installer.Program).Assembly.Location));
        }

        [Fact]
        public void OfficeTemplateLocationsAreReadConfiguredAndTrusted()
        {
            // Clearing the Office keys first makes the initial call find no locations.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office", false);
            Assert.Empty(GetOfficeTemplateLocations(true, true));
            var personal = NewDir();
            // 98.0 gets an explicit PersonalTemplates value, 99.0 gets none, and Test is not a
            // numeric version.
            RegistryHelper.GetRegistryKey("Software/Microsoft/Office/98.0/Excel/Options", true).SetValue("PersonalTemplates", personal);
            RegistryHelper.GetRegistryKey("Software/Microsoft/Office/99.0", true).Close();
            RegistryHelper.GetRegistryKey("Software/Microsoft/Office/Test", true).Close();
            var defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Custom Templates");
            // The default folder is queued for deletion only when it did not exist before the
            // test.
            if (!Directory.Exists(defaultDir)) dirs.Add(defaultDir);
            Assert.Contains(defaultDir, GetOfficeTemplateLocations());

            var locations = GetOfficeTemplateLocations(true, true);

            // With both flags set, the test expects the missing PersonalTemplates value to be
            // filled in, the default folder to be created and AllowNetworkLocations to be set,
            // while the non-numeric Test key is left alone.
            Assert.Contains(personal, locations);
            Assert.Contains(defaultDir, locations);
            Assert.True(Directory.Exists(defaultDir));
            Assert.Equal(defaultDir, RegistryHelper.GetRegistryKey("Software/Microsoft/Office/99.0/Excel/Options").GetValue("PersonalTemplates"));
            Assert.Equal(1, RegistryHelper.GetRegistryKey("Software/Microsoft/Office/98.0/Excel/Security/Trusted Locations").GetValue("AllowNetworkLocations"));
            Assert.Null(RegistryHelper.GetRegistryKey("Software/Microsoft/Office/Test/Excel"));
        }

        [Fact]
        public void ZwCADVersionsListEachLanguageWithItsKey()
        {
            RegistryHelper.GetRegistryKey($"{ZwCAD}/en-US", true).Close();

            // Single with a predicate fails unless exactly one reported version is 2098.
            var version = Assert.Single(GetZwCADVersions(), v => v.Item1 == "2098");

            // Registry names are case-insensitive, so the comparison ignores case.
            Assert.Equal("en-US", version.Item2, ignoreCase: true);
            Assert.Equal($"{ZwCAD}/en-US", version.Item3, ignoreCase: true);
        }

        [Fact]
        public async Task ZwCADCommandsAreRegisteredForPluginsInTheBundle()
        {
            RegistryHelper.GetRegistryKey($"{ZwCAD}/en-US", true).Close();
            // There are three plugins: one whose dll exists in the bundle, one whose dll is
            // missing, and one with no dll entry.
            var app = new JObject { ["full_name"] = "Test App", ["zwcad_plugins"] = JArray.Parse("[{name:'TestPresent',dll:'Present.dll'},{name:'TestMissing',dll:'Missing.dll'},{name:'TestNoDll'}]") };
            Catalog(("TestApp", App, app));
            var lm = (await LicenseManager.GetStatus("en")).FromUUID(App);
            dirs.Add(lm.bundleDirectory());
            // This is the loader path for ZWCAD 2098 inside the bundle, and the file is written
            // empty.
            var loader = Path.Combine(lm.bundleDirectory(), "Contents", "Windows", "zwcad2098", "Present.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(loader));
            File.WriteAllText(loader, "");

            RegisterZwCADCommands(App, app, lm);

            var applications = $"{ZwCAD}/en-US/Applications/";
            var present = RegistryHelper.GetRegistryKey(applications + "TestPresent");
            // The expected values are LOADCTRLS 2 and MANAGED 1 as DWORDs, the app's full_name as
            // the description, and the loader path.
            Assert.Equal(2, present.GetValue("LOADCTRLS"));
            Assert.Equal(1, present.GetValue("MANAGED"));
            Assert.Equal("Test App", present.GetValue("DESCRIPTION"));
            Assert.Equal(loader, present.GetValue("LOADER"));
            // A missing dll should leave no LOADER value, and a plugin with no dll should get no
            // key at all.
            Assert.Null(RegistryHelper.GetRegistryKey(applications + "TestMissing")?.GetValue("LOADER"));
            Assert.Null(RegistryHelper.GetRegistryKey(applications + "TestNoDll"));
        }

        [Fact]
        public async Task UpdateOneInstallsTemplatesAndRecordsTheVersion()
        {
            var templates = NewDir();
            RegistryHelper.GetRegistryKey("Software/Microsoft/Office/99.0/Excel/Options", true).SetValue("PersonalTemplates", templates);
            Serve("templates/Test.xltx", Encoding.UTF8.GetBytes("template"));
            // Cloning leaves the shared Installable unchanged when the fields below are added.
            var app = (JObject)Installable.DeepClone();
            app["office_templates"] = new JArray("templates/Test.xltx");
            app["zwcad_plugins"] = JArray.Parse("[{name:'TestPlugin',dll:'TestPlugin.dll'}]");
            Catalog(("TestApp", App, app));

            var result = await UpdateOne(App);

            // The asserts expect the template in the configured folder, the catalog version
            // recorded as installed, and the downloaded installer removed.
            Assert.Equal(UpdateResult.OK, result.UpdateResult);
            Assert.True(File.Exists(Path.Combine(templates, "Test.xltx")));
            Assert.Equal("2.0", (await LicenseManager.GetStatus("en")).FromUUID(App).InstalledVersion);
            Assert.False(File.Exists(result.InstallerPath));
            // The template is removed from every location, since it may be copied to more than
            // one.
            foreach (var dir in GetOfficeTemplateLocations()) File.Delete(Path.Combine(dir, "Test.xltx"));
        }

        [Fact]
        public async Task UpdateOneReportsWhatWentWrong()
        {
            Catalog(("TestApp", App, Installable));
            // The served installer is replaced with text, so it cannot be started.
            Serve("installers/Installer.exe", Encoding.UTF8.GetBytes("not a program"));

            Assert.Equal(UpdateResult.INSTALLATION_FAILED, (await UpdateOne(App)).UpdateResult);
            // Other is absent from this catalog.
            Assert.Equal(UpdateResult.COULD_NOT_DOWNLOAD, (await UpdateOne(Other)).UpdateResult);
            // This folder does not exist, so the catalog download fails.
            LicenseManager.BaseURL = new Uri(Path.Combine(server, "missing") + "/").AbsoluteUri;
            Assert.Equal(UpdateResult.NO_STATUS, (await UpdateOne(App)).UpdateResult);
        }

        [Fact]
        public async Task UpdateUpdatesOnlyInstalledApplicationsThatAreOutOfDate()
        {
            Catalog(("TestApp", App, Installable), ("OtherTestApp", Other, Installable));
            // Only TestApp gets an installed version, and 1.0 differs from the catalog's 2.0.
            RegistryHelper.GetRegistryKey("Software/Brimeto/TestApp", true).SetValue("Version", "1.0");

            var result = Assert.Single(await Update());

            Assert.Equal(App, result.UUID);
            Assert.Equal(UpdateResult.OK, result.UpdateResult);
            // A second run finds nothing to update, because the first run recorded 2.0.
            Assert.Empty(await Update());
        }
    }
}
