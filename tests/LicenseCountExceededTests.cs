/*
 * Feeds LicenseCountExceeded incidents, each an access method in Tag1 and a number of uses in
 * Tag2, and checks when they are reported. Counts gather in ApplicationDataFields as "uses:count"
 * per access method until an upload succeeds. After that, nothing more is reported until LastSent
 * in the .alc file is more than a day old.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using PEPWSCommon;
using Xunit;

namespace STOPEPPlugin.Tests
{
    public class LicenseCountExceededTests
    {
        private static PEPData Incident(LicenseCountExceeded plugin, string accessMethod, string numUses, bool expected)
        {
            PEPData pd = new PEPData { Tag1 = accessMethod, Tag2 = numUses };
            Assert.Equal(expected, plugin.SupplementData(pd));
            return pd;
        }

        [Fact]
        public void ReportsAnIncidentThenNoMoreThatDay()
        {
            new TimberlineInstall();
            LicenseCountExceeded plugin = new LicenseCountExceeded();
            PEPData pd = Incident(plugin, "Remote", "5", true);

            // The plug-in replaces both tags: Tag1 names the plug-in and Tag2 is cleared.
            Assert.Equal("STO LicenseCountExceeded", pd.Tag1);
            Assert.Null(pd.Tag2);
            Assert.Equal("5:1", pd.ApplicationDataFields["Remote"]);
            Assert.Single(pd.ApplicationDataFields);

            plugin.PostUploadCallback("UPLOAD_OK");
            // The same incident right after an upload is withheld.
            Incident(new LicenseCountExceeded(), "Remote", "5", false);
        }

        [Fact]
        public void CountsIncidentsUntilUploadedAndReportsTheTimeSinceADayLater()
        {
            TimberlineInstall install = new TimberlineInstall();
            Incident(new LicenseCountExceeded(), "Remote", "5", true);
            LicenseCountExceeded plugin = new LicenseCountExceeded();
            PEPData pd = Incident(plugin, "Local", "3", true);

            Assert.Equal("5:1", pd.ApplicationDataFields["Remote"]);
            Assert.Equal("3:1", pd.ApplicationDataFields["Local"]);
            Assert.Equal(2, pd.ApplicationDataFields.Count);

            plugin.PostUploadCallback("UPLOAD_OK");
            Incident(new LicenseCountExceeded(), "Local", "3", false);
            Incident(new LicenseCountExceeded(), "Local", "3", false);
            // Backdates LastSent in the first .alc file directly under Root by two days.
            string file = Directory.GetFiles(install.Root, "*.alc")[0];
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "(<LastSent[^>]*>)[^<]*", "${1}" + DateTime.UtcNow.AddDays(-2).ToString("o")));
            pd = Incident(new LicenseCountExceeded(), "Remote", "5", true);

            // Counting restarted after the upload, and withheld incidents still count: the two
            // Local ones make "3:2". TimeSpan starts with the elapsed days, "2.".
            Assert.Equal("3:2", pd.ApplicationDataFields["Local"]);
            Assert.Equal("5:1", pd.ApplicationDataFields["Remote"]);
            Assert.StartsWith("2.", pd.ApplicationDataFields["TimeSpan"]);
        }
    }
}
