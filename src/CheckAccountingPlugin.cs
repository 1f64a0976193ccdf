using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PEPWSCommon;

namespace STOPEPPlugin
{
    // Plugin Class Def
    //
    public class CheckAccountingPlugin : IPEPWSPluginInterface
    {
        #region instance variables
        private readonly STOApplicationInfo stoAppInfo = new STOApplicationInfo();
        string stoAppId;
        string targetURL;
        string stoActgVersion;
        #endregion
        #region IPEPWSPluginInterface implementation
        /// <summary>
        /// Clears every value read from the settings file so nothing from an earlier call carries
        /// into the next one. SupplementData calls it before reading the settings.
        /// </summary>
        private void InitializeDataFields()
        {
            stoAppInfo.InitializeDataFields();
            stoAppId = string.Empty;
            targetURL = string.Empty;
            stoActgVersion = string.Empty;
        }

        /// <summary>
        /// Reporting runs only when the customer has not opted out and the reported version differs
        /// from the one stored after the last successful upload.
        /// </summary>
        private bool Enabled()
        {                        
            return (!CommonMethods.GetCustomerOptOut() && !CompareSTOVersions());
        }

        private void GetPEPSettings(PEPData pepData)
        {            
            RegistryKey stoKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);
            if (stoKey != null)
            {
                // Each candidate directory comes from a registry value that defaults to empty. An
                // empty value leaves only the file name, and the next check treats that as "not
                // set" and tries the next value.
                string filePath = stoKey.GetValue(Resources.LocalAppDataDirectory, "").ToString() 
                    + Resources.AccountingSettingsFile;
                if (filePath == Resources.AccountingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.WorkstationAppDataDirectory, "").ToString()
                        + Resources.AccountingSettingsFile;
                }
                if (filePath == Resources.AccountingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.AppDataDirectory, "").ToString()
                        + Resources.AccountingSettingsFile;
                }								
                // If all three values are empty, the path stays the bare file name and resolves
                // against the current directory.
                if (File.Exists(filePath))
                {
                    StreamReader stoSettings = new StreamReader(filePath);
                    string stoSettingLine;
                    while ((stoSettingLine = stoSettings.ReadLine()) != null)
                    {
                        // Keys are matched by prefix, so lines may come in any order. A repeated
                        // key keeps its last value, and unknown lines are ignored.
                        if (stoSettingLine.StartsWith(Resources.STOAppId))
                        {
                           stoAppId = stoSettingLine.Replace(Resources.STOAppId + "=", "");
                        }
                        else if (stoSettingLine.StartsWith(Resources.TargetURL))
                        {
                            targetURL = stoSettingLine.Replace(Resources.TargetURL + "=", "");
                        }
                        else if (stoSettingLine.StartsWith(Resources.CurrentSTOAccountingVersion))
                        {
                            stoActgVersion = stoSettingLine.Replace(Resources.CurrentSTOAccountingVersion + "=", "");
                        }                        
                    }
                    stoSettings.Close();
                }
                stoKey.Close();
            }
            // A missing file or key falls back to the common application ID and server URL.
            // PutPEPSettings then writes these fallback values into the file.
            if (stoAppId == "")
            {
                stoAppId = CommonMethods.ApplicationID();
            }
            if (targetURL == "")
            {
                targetURL = CommonMethods.PEPServerURL();
            }            
            // The overrides are set on the packet even when SupplementData later returns false.
            pepData.applicationIDOverride = stoAppId;
            pepData.PEPURLOverride = targetURL;
        }

        public void PutPEPSettings()
        {
            RegistryKey stoKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);
            if (stoKey != null)
            {	                
                string filePath = stoKey.GetValue(Resources.LocalAppDataDirectory, "").ToString() 
                    + Resources.AccountingSettingsFile;
                if (filePath == Resources.AccountingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.WorkstationAppDataDirectory, "").ToString()
                        + Resources.AccountingSettingsFile;
                }
                if (filePath == Resources.AccountingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.AppDataDirectory, "").ToString()
                        + Resources.AccountingSettingsFile;
                }					
                // Overwriting a hidden file fails in .NET, so the Hidden attribute is cleared
                // first and set again after the file is closed.
                if (File.Exists(filePath))
                {
                    FileAttributes attributes = File.GetAttributes(filePath);
                    if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);                        
                    }					
                }
                // The file is rewritten in full. Nothing is written when the registry key is
                // missing.
                StreamWriter stoSettings = new StreamWriter(filePath, false);
                stoSettings.WriteLine(Resources.CurrentSTOAccountingVersion + "=" + stoActgVersion);
                stoSettings.WriteLine(Resources.STOAppId + "=" + stoAppId);
                stoSettings.WriteLine(Resources.TargetURL + "=" + targetURL);
                stoSettings.Flush();
                stoSettings.Close();
                File.SetAttributes(filePath, FileAttributes.Hidden);
                stoKey.Close();
            }
        }

        /// <summary>
        /// Compare the current Timberline Office registry version to the version reported by Timberline Office
        /// </summary>
        /// <returns>true if the versions are the same, false if they are different</returns>
        public bool CompareSTOVersions()
        {
            string stoAppInfoVersion = stoAppInfo.GetSTOVersion();
            string stoVersion = GetSTORegistryVersion();
            if (FormatVersion(stoAppInfoVersion).CompareTo(FormatVersion(stoVersion)) > 0)
            {
                // Timberline Office Version later than registry version (new install)
                return false;
            }
            // Different suites, or a suite on one side only, always count as different.
            if (GetSuite(stoAppInfoVersion).CompareTo(GetSuite(stoVersion)) != 0)
            {
                return false;
            }
            bool hasUpdate = stoAppInfoVersion.Contains(Resources.UpdateString);
            bool registryHasUpdate = stoVersion.Contains(Resources.UpdateString);
            // An update marker on only one side counts as different. When both sides have one, the
            // text after the marker is compared the same way as the main version.
            if (hasUpdate && registryHasUpdate)
            {
                string stoUpdateVersion = stoAppInfoVersion.Substring(stoAppInfoVersion.IndexOf(Resources.UpdateString) + 7);
                string regUpdateVersion = stoVersion.Substring(stoVersion.IndexOf(Resources.UpdateString) + 7);
                if (FormatVersion(stoUpdateVersion).CompareTo(FormatVersion(regUpdateVersion)) > 0)
                {
                    // Timberline Office Version later than registry version (new install)
                    return false;
                }
            }
            else if (hasUpdate || registryHasUpdate)
            {
                return false;
            }
            // An equal or older reported version counts as the same, so a downgrade does not
            // trigger a report.
            return stoAppInfoVersion.CompareTo(stoVersion) <= 0;
        }

        /// <summary>
        /// Format the Timberline Office version so it can be compared by numbers; a suite (Acc, DM or Est) before it is skipped
        /// </summary>
        /// <param name="stoVersion">ie. "09.07.06.260 (x86)" or "Acc 09.07.06.260"</param>
        /// <returns>ie. "009007006"</returns>
        private static string FormatVersion(string stoVersion)
        {
            char[] splitchar = { '.' };
            string suite = GetSuite(stoVersion);
            // With no suite, GetSuite returns empty, IndexOf("") is 0, and the whole string is
            // kept. Anything from the first space on, such as " (x86)", is dropped next.
            stoVersion = stoVersion.Substring(stoVersion.IndexOf(suite) + suite.Length).TrimStart();
            if (stoVersion.IndexOf(" ") > 0)
            {
                stoVersion = stoVersion.Substring(0, stoVersion.IndexOf(" "));
            }
            string[] version = stoVersion.Split(splitchar);
            for (int i = 0; i < version.Length; i++)
            {
                version[i] = version[i].PadLeft(3, '0');
            }
            return string.Join(string.Empty, version);
        }

        /// <summary>
        /// Gets the Timberline Office Suite from the version.  Suite is either Acc, DM or Est
        ///    stoVersion example (Acc 09.07.06.260)
        /// </summary>
        /// <param name="stoVersion"></param>
        /// <returns>Acc, DM, or Est</returns>
        private static string GetSuite(string stoVersion)
        {
            int suitePos = stoVersion.IndexOf("Acc ");
            if (suitePos < 0)
            {
                suitePos = stoVersion.IndexOf("DM ");
            }
            if (suitePos < 0)
            {
                suitePos = stoVersion.IndexOf("Est ");
            }
            if (suitePos < 0)
            {
                // Could not determine the suite
                return string.Empty;
            }
            return stoVersion.Substring(suitePos, stoVersion.IndexOf(" ", suitePos) - suitePos);
        }

        /// <summary>
        /// Get the STO version from the registry (this is the version that was last reported from Timberline Office)
        /// </summary>
        /// <returns>STO version ie. Acc 09.07.06.260</returns>
        private string GetSTORegistryVersion()
        {
            return stoActgVersion;
        }
        #endregion
        #region IPEPWSPluginInterface Members

        /// <summary>
        /// Gets the Command ID.  Needs to be unique for your plug-in.  
        /// </summary>		
        public string CommandID()
        {
            return "CheckAccounting";
        }

        /// <summary>
        /// Application ID, needs to be unique for your application.
        /// Will be overridden in method below.  This is a best practice
        /// as it enables the setting to be set once (by the InstallPlugin
        /// app or via the plugin overrides above (GetPEPSettings).
        /// </summary>		
        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        /// <summary>
        /// "Supplement" method for the plugin.  We can override any variables in PEP data packet
        /// that are passed to the client middle layer at this point.  ApplicationDataFields can
        /// be the transport for your facts.
        /// </summary>
        /// <param name="pd">PEPData object to work with.</param>
        /// <returns>True if the middle layer is to process the uploads, false otherwise.</returns>
        public bool SupplementData(PEPData pd)
        {
            // Settings must be reset and read before Enabled, because the stored version decides
            // whether to report.
            InitializeDataFields();
            GetPEPSettings(pd);
            if (!Enabled())
            {
                return false;
            }

            // Client Component info

            // Determine if this is running on the server or workstation
            string mode = STOApplicationInfo.GetServerOrWorkStation();

            if (pd.CustomEnvironmentFields == null)
            {
                pd.CustomEnvironmentFields = new Dictionary<string, string>();
            }
            if (mode == "Server")
            {
                // Dictionary.Add throws if the packet already holds one of these keys.
                pd.CustomEnvironmentFields.Add("ClientId", stoAppInfo.GetSTOClientId());
                pd.CustomEnvironmentFields.Add("ClientName", stoAppInfo.GetSTOClientName());
            }
            else
            {
                // Get the client registration info from the server
                stoAppInfo.GetClientDataFromServer();

                pd.CustomEnvironmentFields.Add("ClientId", stoAppInfo.RegistrationNumber);
                pd.CustomEnvironmentFields.Add("ClientName", stoAppInfo.RegistrationName);
            }

            // Client Version
            pd.CustomEnvironmentFields.Add("Version", stoAppInfo.AccountingFullCDVersion);
            // Install type
            pd.CustomEnvironmentFields.Add("InstallType", mode);
            CommonMethods.GetWebSiteAndBrowserInfo(pd);
            pd.Tag1 = "STO " + Resources.AccountingCheck;
            return true;
        }

        public void PostUploadCallback(string status)
        {
            if (status.Equals("UPLOAD_OK"))
            {
                // The version is stored only after a confirmed upload. A failed upload is retried
                // on the next call, and after a success later calls stay disabled until the
                // version changes.
                stoActgVersion = stoAppInfo.AccountingFullCDVersion;                
                PutPEPSettings();
            }
        }

        #endregion
    }
}
