/*
 * Builds a fresh fake install for each test. The constructor deletes the Timberline, Sage and
 * Clients keys in both hives, points SystemRoot at a new random temporary folder holding Local,
 * Workstation and Server, and then writes the Office key, the manifest versions and the PEP
 * message directory. Tests call SetValue and SetManifestVersion afterwards to vary that state.
 * Because the registry and SystemRoot are process-wide, each new instance undoes whatever the
 * previous test set.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share one registry: Mono's, in the folders that the README's test command gives it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace STOPEPPlugin.Tests
{
    //
    //  A Timberline Office install made in the registry, with its folders in a
    //  temporary place of its own
    //
    class TimberlineInstall
    {
        /// <summary>
        /// The trailing separator lets callers append file names directly, as STOApplicationInfo
        /// does with AppDataDirectory + "Registration.ini".
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        public string Local { get { return Root + "Local" + Path.DirectorySeparatorChar; } }
        public string Workstation { get { return Root + "Workstation" + Path.DirectorySeparatorChar; } }
        public string Server { get { return Root + "Server" + Path.DirectorySeparatorChar; } }

        public TimberlineInstall(string installType = "Server", string accountingVersion = "Acc 09.07.06.260")
        {
            // False means a key that is already missing raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Timberline", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Clients", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Timberline", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Sage", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Clients", false);
            // The ServerManager stub builds its config path from SystemRoot.
            Environment.SetEnvironmentVariable("SystemRoot", Root);
            Directory.CreateDirectory(Local);
            Directory.CreateDirectory(Workstation);
            Directory.CreateDirectory(Server);
            SetValue(@"SOFTWARE\Timberline\Office", "LocalAppDataDirectory", Local);
            SetValue(@"SOFTWARE\Timberline\Office", "WorkstationAppDataDirectory", Workstation);
            SetValue(@"SOFTWARE\Timberline\Office", "AppDataDirectory", Server);
            SetValue(@"SOFTWARE\Timberline\Office", "InstallType", installType);
            // "9.7" must match the suite folder that SetManifestVersion writes under.
            SetValue(@"SOFTWARE\Timberline\Office", "SuiteVersion", "9.7");
            SetValue(@"SOFTWARE\Timberline\Office", "ClientId", "100200");
            SetValue(@"SOFTWARE\Timberline\Office", "ClientName", "Example Construction Co.");
            SetManifestVersion("ACCT_APP", accountingVersion);
            SetManifestVersion("EST_APP_EXTENDED", "Est 09.07.06.120");
            SetValue(@"SOFTWARE\Sage\PEP", "PEPWSMessageDirectory", Root + "PEP");
        }

        /// <summary>
        /// Without a hive the value goes to LocalMachine; CreateSubKey opens the key or creates it.
        /// </summary>
        public static void SetValue(string subKey, string name, string value, RegistryKey hive = null)
        {
            using (RegistryKey key = (hive ?? Registry.LocalMachine).CreateSubKey(subKey))
            {
                key.SetValue(name, value);
            }
        }

        public void SetManifestVersion(string component, string version)
        {
            // An empty version is stored as an empty value, not deleted; the Estimating tests use
            // this to mark a component as absent.
            SetValue(@"SOFTWARE\Sage\ProductManifest\Timberline Office\9.7", component, version);
        }
    }
}
