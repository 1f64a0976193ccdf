// Stand-in for what Timberline Office and the PEP client's install leave on a machine: Timberline
// Office's registry key, its product manifest and the PEP message folder, with the folders made
// under the one folder given. Run with Mono's csharp: csharp -s stubs/TimberlineOffice.csx FOLDER
using System.IO;
using Microsoft.Win32;

string root = Path.GetFullPath(Args[0]) + Path.DirectorySeparatorChar;
string suiteVersion = "9.7";
foreach (string folder in new[] { "Local", "Workstation", "Server", "PEP" })
{
    Directory.CreateDirectory(root + folder);
}

RegistryKey stoKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Timberline\Office");
stoKey.SetValue("LocalAppDataDirectory", root + "Local" + Path.DirectorySeparatorChar);
stoKey.SetValue("WorkstationAppDataDirectory", root + "Workstation" + Path.DirectorySeparatorChar);
stoKey.SetValue("AppDataDirectory", root + "Server" + Path.DirectorySeparatorChar);
stoKey.SetValue("InstallType", "Server");
stoKey.SetValue("SuiteVersion", suiteVersion);
stoKey.SetValue("ClientId", "100200");
stoKey.SetValue("ClientName", "Example Construction Co.");
stoKey.Close();

RegistryKey manifestKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Sage\ProductManifest\Timberline Office\" + suiteVersion);
manifestKey.SetValue("ACCT_APP", "Acc 09.07.06.260");
manifestKey.SetValue("EST_APP_EXTENDED", "Est 09.07.06.120");
manifestKey.Close();

RegistryKey pepKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Sage\PEP");
pepKey.SetValue("PEPWSMessageDirectory", root + "PEP");
pepKey.Close();
