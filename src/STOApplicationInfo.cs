using System.IO;
using Microsoft.Win32;
using Sage.Services;

namespace STOPEPPlugin
{
    //
    //  Timberline Office install information, read from its registry key
    //  and its product manifest
    //
    class STOApplicationInfo
    {
        #region instance variables
        public string RegistrationNumber { get; private set; }
        public string RegistrationName { get; private set; }
        public string AccountingFullCDVersion { get; private set; }
        public string SuiteVersion { get; private set; }
        #endregion

        /// <summary>
        /// Until this runs, the properties are null, not empty.
        /// </summary>
        public void InitializeDataFields()
        {
            RegistrationNumber = string.Empty;
            RegistrationName = string.Empty;
            AccountingFullCDVersion = string.Empty;
            SuiteVersion = string.Empty;
        }

        /// <summary>
        /// Reads a value of the Timberline Office key; a missing value reads as empty
        /// </summary>
        private static string GetSTOValue(string name)
        {
            // Opened read-only. A missing key reads as empty, like a missing value.
            RegistryKey stoKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);
            if (stoKey == null)
            {
                return string.Empty;
            }
            // A value that is not a string comes back as its ToString text.
            string value = stoKey.GetValue(name, "").ToString();
            stoKey.Close();
            return value;
        }

        /// <summary>
        /// Gets the suite version and the Accounting version of that suite (ie. Acc 09.07.06.260 Update 2)
        /// </summary>
        public void GetSTOSuiteVersion()
        {
            SuiteVersion = GetSTOValue("SuiteVersion");
            ProductManifestLite lite = new ProductManifestLite();
            // The manifest is looked up by the suite version just read, and a missing entry
            // becomes empty.
            AccountingFullCDVersion = lite.GetProductVersion("Timberline Office", SuiteVersion, "ACCT_APP") ?? string.Empty;
        }

        public string GetSTOVersion()
        {
            // Reads the registry and the manifest again on every call, which also refreshes
            // SuiteVersion.
            GetSTOSuiteVersion();
            return AccountingFullCDVersion;
        }

        /// <summary>
        /// Determine if this is running on the server or workstation
        /// </summary>
        /// <returns>Server or Workstation</returns>
        public static string GetServerOrWorkStation()
        {
            return GetSTOValue("InstallType");
        }

        public string GetSTOClientId()
        {
            return GetSTOValue("ClientId");
        }

        public string GetSTOClientName()
        {
            return GetSTOValue("ClientName");
        }

        /// <summary>
        /// Get the client registration info from Registration.ini in the server's shared folder
        /// </summary>
        public void GetClientDataFromServer()
        {
            // The directory value is joined with no separator, so it must end in one. An empty
            // value leaves a path relative to the current directory.
            string filePath = GetSTOValue(Resources.AppDataDirectory) + "Registration.ini";
            if (File.Exists(filePath))
            {
                // A missing file leaves both fields as they were. Other lines, such as a section
                // header, are ignored, and a repeated key keeps its last value.
                foreach (string registrationLine in File.ReadAllLines(filePath))
                {
                    // Prefixes are case-sensitive. Replace strips every occurrence of the prefix,
                    // not only the leading one.
                    if (registrationLine.StartsWith("ClientId="))
                    {
                        RegistrationNumber = registrationLine.Replace("ClientId=", "");
                    }
                    else if (registrationLine.StartsWith("ClientName="))
                    {
                        RegistrationName = registrationLine.Replace("ClientName=", "");
                    }
                }
            }
        }
    }
}
