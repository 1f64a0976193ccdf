/*
 * Drives the Check plug-ins against a Timberline install faked by TimberlineInstall, asserting
 * what SupplementData returns and which fields it fills. The first region runs a whole cycle:
 * report, record through PostUploadCallback, then stay silent. The second region checks single
 * rules: opting out, version comparison, Estimating's fallback, workstation paths, and the web
 * server, site and browser fields. Each test builds a new TimberlineInstall first, because its
 * constructor wipes the registry state that an earlier test left behind.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using PEPWSCommon;
using Xunit;

namespace STOPEPPlugin.Tests
{
    public class CheckPluginTests
    {
        /// <summary>
        /// Runs SupplementData on an empty packet, asserts its result, and hands the packet back so
        /// the caller can inspect the fields it filled.
        /// </summary>
        private static PEPData Supplement(IPEPWSPluginInterface plugin, bool expected)
        {
            PEPData pd = new PEPData();
            Assert.Equal(expected, plugin.SupplementData(pd));
            return pd;
        }

        #region the jobs

        [Fact]
        public void CheckAccountingReportsANewInstallOnceThenRecordsItsVersion()
        {
            TimberlineInstall install = new TimberlineInstall();
            CheckAccountingPlugin plugin = new CheckAccountingPlugin();
            PEPData pd = Supplement(plugin, true);

            Assert.Equal("STO CheckAccounting", pd.Tag1);
            // No ini supplies STOAppId or TargetURL here, so these are the values expected by
            // default; the workstation test shows an ini overriding them.
            Assert.Equal("YOUR_PEP_APPLICATION_ID", pd.applicationIDOverride);
            Assert.Equal("https://pep.services.example/pepwebservice.asmx", pd.PEPURLOverride);
            Assert.Equal("100200", pd.CustomEnvironmentFields["ClientId"]);
            Assert.Equal("Example Construction Co.", pd.CustomEnvironmentFields["ClientName"]);
            // This is the ACCT_APP manifest value that TimberlineInstall writes for suite 9.7.
            Assert.Equal("Acc 09.07.06.260", pd.CustomEnvironmentFields["Version"]);
            Assert.Equal("Server", pd.CustomEnvironmentFields["InstallType"]);
            // There is no Microsoft.Web.Administration.dll under SystemRoot's inetsrv folder,
            // which gives "Not found" (see WebSitesAreListedWhereIISIsInstalled).
            Assert.Equal("Not found", pd.CustomEnvironmentFields["DefaultWebSite"]);
            // Nine fields: ClientId, ClientName, Version, InstallType, DefaultWebSite,
            // OtherWebSites, WebServer, DefaultWebBrowser and InstalledWebBrowsers, the keys these
            // tests read.
            Assert.Equal(9, pd.CustomEnvironmentFields.Count);

            // The callback records the version in STOActgPEP.ini in the local app data folder, so
            // a fresh plug-in then finds nothing new and returns false.
            plugin.PostUploadCallback("UPLOAD_OK");
            Assert.Contains("CurrentSTOAccountingVersion=Acc 09.07.06.260", File.ReadAllLines(install.Local + "STOActgPEP.ini"));
            Supplement(new CheckAccountingPlugin(), false);
        }

        [Fact]
        public void CheckEstimatingReportsANewInstallOnceThenRecordsItsVersion()
        {
            TimberlineInstall install = new TimberlineInstall();
            CheckEstimatingPlugin plugin = new CheckEstimatingPlugin();
            PEPData pd = Supplement(plugin, true);

            Assert.Equal("STO CheckEstimating", pd.Tag1);
            Assert.Equal("100200", pd.CustomEnvironmentFields["ClientId"]);
            Assert.Equal("Est 09.07.06.120", pd.CustomEnvironmentFields["Version"]);
            Assert.Equal("Server", pd.CustomEnvironmentFields["InstallType"]);

            plugin.PostUploadCallback("UPLOAD_OK");
            Assert.Contains("CurrentSTOEstimatingVersion=Est 09.07.06.120", File.ReadAllLines(install.Local + "STOEstPEP.ini"));
            Supplement(new CheckEstimatingPlugin(), false);
        }

        #endregion

        #region the rules they rest on

        [Fact]
        public void ADeclinedPreferenceStopsAllThree()
        {
            new TimberlineInstall();
            // Writes the opt-out value into the current user's PEP preferences key, which
            // tsxCore.GetPreference reads under that key and section.
            TimberlineInstall.SetValue(@"Software\Timberline\Preferences\PEP", "OptOut", " Decline", Registry.CurrentUser);

            Supplement(new CheckAccountingPlugin(), false);
            Supplement(new CheckEstimatingPlugin(), false);
            // Valid tags that would otherwise count as an incident are still refused.
            Assert.False(new LicenseCountExceeded().SupplementData(new PEPData { Tag1 = "Remote", Tag2 = "5" }));
        }

        /// <summary>
        /// Every pair differs and every case expects a report, so any difference triggers one, not
        /// only a newer number; "Update 2" against none or against "Update 10" both count.
        /// </summary>
        [Theory]
        [InlineData("Acc 09.07.06.260", "Acc 09.08.01.100", true)]                   // newer
        [InlineData("DM 09.07.06.260", "Acc 09.07.06.260", true)]                    // another suite
        [InlineData("Acc 09.07.06.260 Update 2", "Acc 09.07.06.260", true)]          // an Update on one side
        [InlineData("Acc 09.07.06.260 Update 2", "Acc 09.07.06.260 Update 10", true)]  // a later Update
        public void CheckAccountingReportsAVersionThatDiffersFromTheLastReported(string reported, string installed, bool expected)
        {
            // The installed version goes into the manifest and the last reported one into the ini,
            // so the plug-in compares the two.
            TimberlineInstall install = new TimberlineInstall(accountingVersion: installed);
            File.WriteAllText(install.Local + "STOActgPEP.ini", "CurrentSTOAccountingVersion=" + reported);

            Supplement(new CheckAccountingPlugin(), expected);
        }

        [Fact]
        public void CheckEstimatingReportsTheStandardVersionWhereNoExtendedOne()
        {
            TimberlineInstall install = new TimberlineInstall();
            File.WriteAllText(install.Local + "STOEstPEP.ini", "CurrentSTOEstimatingVersion=Est 09.07.06.120");
            // An empty extended version sends the plug-in to EST_APP_STANDARD. Here 100 differs
            // from the recorded 120, so it reports, and the callback records 100.
            install.SetManifestVersion("EST_APP_EXTENDED", "");
            install.SetManifestVersion("EST_APP_STANDARD", "Est 09.07.06.100");
            CheckEstimatingPlugin plugin = new CheckEstimatingPlugin();

            Supplement(plugin, true);
            plugin.PostUploadCallback("UPLOAD_OK");
            Assert.Contains("CurrentSTOEstimatingVersion=Est 09.07.06.100", File.ReadAllLines(install.Local + "STOEstPEP.ini"));
        }

        [Fact]
        public void CheckEstimatingReportsNothingWhereEstimatingIsNotInstalled()
        {
            // Both the extended and the standard value are empty or missing (the constructor
            // cleared SOFTWARE\Sage), so Estimating counts as not installed.
            new TimberlineInstall().SetManifestVersion("EST_APP_EXTENDED", "");

            Supplement(new CheckEstimatingPlugin(), false);
        }

        [Fact]
        public void AWorkstationReadsItsSettingsAndItsServersRegistration()
        {
            TimberlineInstall install = new TimberlineInstall("Workstation");
            // With the local folder emptied, the settings ini is expected in the workstation
            // folder instead.
            TimberlineInstall.SetValue(@"SOFTWARE\Timberline\Office", "LocalAppDataDirectory", "");
            File.WriteAllLines(install.Workstation + "STOActgPEP.ini", new[] { "STOAppId=WS-APP", "TargetURL=https://pep.test/", "CurrentSTOAccountingVersion=Acc 09.06.01.100" });
            // GetClientDataFromServer reads this file from AppDataDirectory; the section header
            // matches neither prefix and is skipped, and 300400 replaces the registry's ClientId
            // 100200.
            File.WriteAllLines(install.Server + "Registration.ini", new[] { "[Registration]", "ClientId=300400", "ClientName=Workstation Client" });
            CheckAccountingPlugin plugin = new CheckAccountingPlugin();
            PEPData pd = Supplement(plugin, true);

            Assert.Equal("WS-APP", pd.applicationIDOverride);
            Assert.Equal("https://pep.test/", pd.PEPURLOverride);
            Assert.Equal("300400", pd.CustomEnvironmentFields["ClientId"]);
            Assert.Equal("Workstation Client", pd.CustomEnvironmentFields["ClientName"]);
            Assert.Equal("Workstation", pd.CustomEnvironmentFields["InstallType"]);

            plugin.PostUploadCallback("UPLOAD_OK");
            Assert.Contains("CurrentSTOAccountingVersion=Acc 09.07.06.260", File.ReadAllLines(install.Workstation + "STOActgPEP.ini"));
        }

        [Fact]
        public void WebServerIsTheServerHeaderOfWhatListensOnTheComputer()
        {
            new TimberlineInstall();
            // Port 0 lets the system pick a free port. COMPUTERNAME becomes "localhost:port", so a
            // request addressed to the computer name reaches this listener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("COMPUTERNAME", "localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Task.Run(() =>
            {
                // GetWebServer asks twice: is it running, and what is it
                for (int i = 0; i < 2; i++)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        StreamReader request = new StreamReader(client.GetStream());
                        // Consumes the request headers up to the blank line before replying.
                        while (request.ReadLine().Length > 0)
                        {
                        }
                        byte[] response = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nServer: TestServer/1.0\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        client.GetStream().Write(response, 0, response.Length);
                    }
                }
            });

            try
            {
                Assert.Equal("TestServer/1.0", Supplement(new CheckAccountingPlugin(), true).CustomEnvironmentFields["WebServer"]);
                listener.Stop();
                // With the listener stopped the connection is refused, and the field falls back to
                // "Not installed".
                Assert.Equal("Not installed", Supplement(new CheckAccountingPlugin(), true).CustomEnvironmentFields["WebServer"]);
            }
            finally
            {
                // The second Stop covers a failure before the first one. COMPUTERNAME is then set
                // to plain localhost so later tests do not aim at the closed port.
                listener.Stop();
                Environment.SetEnvironmentVariable("COMPUTERNAME", "localhost");
            }
        }

        [Fact]
        public void WebSitesAreListedWhereIISIsInstalled()
        {
            TimberlineInstall install = new TimberlineInstall();
            // TimberlineInstall pointed SystemRoot at Root, so the ServerManager stub reads the
            // config written here.
            string inetsrv = Path.Combine(install.Root, "system32", "inetsrv");
            Directory.CreateDirectory(Path.Combine(inetsrv, "config"));
            File.WriteAllText(Path.Combine(inetsrv, "config", "applicationHost.config"),
                "<configuration><system.applicationHost><sites>" +
                "<site name=\"Default Web Site\"><bindings><binding protocol=\"http\" bindingInformation=\"*:80:\" /><binding protocol=\"https\" bindingInformation=\"*:443:\" /></bindings></site>" +
                "<site name=\"Timberline\"><bindings><binding protocol=\"http\" bindingInformation=\"*:8080:\" /></bindings></site>" +
                "</sites></system.applicationHost></configuration>");
            // A config alone is not enough: the sites stay "Not found" until the DLL file below
            // exists, and an empty file suffices.
            Assert.Equal("Not found", Supplement(new CheckAccountingPlugin(), true).CustomEnvironmentFields["OtherWebSites"]);

            File.WriteAllText(Path.Combine(inetsrv, "Microsoft.Web.Administration.dll"), "");
            PEPData pd = Supplement(new CheckAccountingPlugin(), true);

            Assert.Equal("Default Web Site: http *:80:, https *:443:; ", pd.CustomEnvironmentFields["DefaultWebSite"]);
            Assert.Equal("Timberline: http *:8080:; ", pd.CustomEnvironmentFields["OtherWebSites"]);
        }

        [Fact]
        public void BrowsersAreTheUsersElseTheMachines()
        {
            new TimberlineInstall();
            const string browsers = @"Software\Clients\StartMenuInternet";
            // The test assembly's own quoted path serves as the browser command, so the reported
            // version is that assembly's, 1.0.0.0.
            string browserPath = "\"" + typeof(CheckPluginTests).Assembly.Location + "\"";
            // Mono's registry keeps key names in lower case
            TimberlineInstall.SetValue(browsers, "", "iexplore.exe");
            TimberlineInstall.SetValue(browsers + @"\iexplore.exe\shell\open\command", "", browserPath);
            PEPData pd = Supplement(new CheckAccountingPlugin(), true);

            Assert.Equal("iexplore.exe", pd.CustomEnvironmentFields["DefaultWebBrowser"]);
            Assert.Equal("iexplore.exe: 1.0.0.0; ", pd.CustomEnvironmentFields["InstalledWebBrowsers"]);

            // Once the user's hive names a default, it wins over the machine's, and only the
            // user's browsers are listed.
            TimberlineInstall.SetValue(browsers, "", "firefox.exe", Registry.CurrentUser);
            TimberlineInstall.SetValue(browsers + @"\firefox.exe\shell\open\command", "", browserPath, Registry.CurrentUser);
            pd = Supplement(new CheckAccountingPlugin(), true);

            Assert.Equal("firefox.exe", pd.CustomEnvironmentFields["DefaultWebBrowser"]);
            Assert.Equal("firefox.exe: 1.0.0.0; ", pd.CustomEnvironmentFields["InstalledWebBrowsers"]);

            // a user's browsers with no default one
            Registry.CurrentUser.OpenSubKey(browsers, true).DeleteValue("");
            // With no default value, the field is an empty string rather than "Not found".
            Assert.Equal("", Supplement(new CheckAccountingPlugin(), true).CustomEnvironmentFields["DefaultWebBrowser"]);
        }

        #endregion
    }
}
