/*
 * Reports the installed Estimating version to the PEP service only when it differs from the
 * version last recorded in a hidden settings file. SupplementData clears the per-run fields, reads
 * the settings file to get the application ID, target URL and last recorded version, then checks
 * opt-out and compares versions before adding client, version and environment fields to the
 * packet. The instance fields carry state from SupplementData to PostUploadCallback. After an
 * "UPLOAD_OK" status, the version found during SupplementData is saved to the file, so that
 * version is not reported again. PostUploadCallback therefore depends on SupplementData having run
 * first on the same instance.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PEPWSCommon;
using Sage.Services;

namespace STOPEPPlugin
{
    // Plugin Class Def
    //
    public class CheckEstimatingPlugin : IPEPWSPluginInterface
    {
        #region instance variables
        private readonly STOApplicationInfo stoAppInfo = new STOApplicationInfo();
        string stoAppId;
        string targetURL;
        string stoEstVersion;
        /// <summary>
        /// Set as a side effect of GetEstVersion while Enabled runs. It is later used both for the
        /// "Version" field and as the version saved after a successful upload.
        /// </summary>
        string _stoEstFullCDVersion;
        #endregion
        #region IPEPWSPluginInterface implementation
        /// <summary>
        /// Resets every per-run value so nothing from an earlier call leaks into this one. The
        /// empty stoAppId and targetURL are what make GetPEPSettings fall back to the defaults.
        /// </summary>
        private void InitializeDataFields()
        {            
            stoAppId = string.Empty;
            targetURL = string.Empty;
            stoEstVersion = string.Empty;
            stoAppInfo.InitializeDataFields();
            _stoEstFullCDVersion = string.Empty;
        }
		 
		private void GetPEPSettings(PEPData pepData)
        {
			RegistryKey stoKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);
            if (stoKey != null)
            {
                // A missing registry value yields "", so filePath then equals the bare file name
                // and the next directory is tried. If all three values are empty, filePath stays
                // as the bare file name, which is resolved against the current directory.
                string filePath = stoKey.GetValue(Resources.LocalAppDataDirectory, "").ToString() 
                    + Resources.EstimatingSettingsFile;
                if (filePath == Resources.EstimatingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.WorkstationAppDataDirectory, "").ToString()
                        + Resources.EstimatingSettingsFile;
                }
                if (filePath == Resources.EstimatingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.AppDataDirectory, "").ToString()
                        + Resources.EstimatingSettingsFile;
                }					
                if (File.Exists(filePath))
                {
                    StreamReader stoSettings = new StreamReader(filePath);
                    string stoSettingLine;
                    // Each line is read as "key=value": StartsWith picks the key and Replace
                    // strips "key=". A repeated key overwrites the earlier value, and lines
                    // matching no key are ignored.
                    while ((stoSettingLine = stoSettings.ReadLine()) != null)
                    {
                        if (stoSettingLine.StartsWith(Resources.STOAppId))
                        {
                            stoAppId = stoSettingLine.Replace(Resources.STOAppId + "=", "");
                        }
                        else if (stoSettingLine.StartsWith(Resources.TargetURL))
                        {
                            targetURL = stoSettingLine.Replace(Resources.TargetURL + "=", "");
                        }
                        else if (stoSettingLine.StartsWith(Resources.CurrentSTOEstimatingVersion))
                        {
                            stoEstVersion = stoSettingLine.Replace(Resources.CurrentSTOEstimatingVersion + "=", "");
                        }                        
                    }
                    stoSettings.Close();
                }
                stoKey.Close();
            }
            // Defaults apply when the registry key or file is missing, or when the file gives an
            // empty value.
            if (stoAppId == "")
            {
                stoAppId = CommonMethods.ApplicationID();
            }
            if (targetURL == "")
            {
                targetURL = CommonMethods.PEPServerURL();
            }            
            pepData.applicationIDOverride = stoAppId;
            pepData.PEPURLOverride = targetURL;
		}
		
        private bool CompareEstVersions()
        {
            // Exact string equality. On a first run the recorded version is "", so any version
            // that is found differs and the check is enabled. If no version is found and none is
            // recorded, both sides are "" and the plugin stays disabled.
            return (GetEstVersion() == GetEstRegistryVersion());
        }

        private string GetEstVersion()
        {
            // Called before SuiteVersion is read, because that value is used as the lookup key
            // below.
            stoAppInfo.GetSTOSuiteVersion();
            ProductManifestLite lite = new ProductManifestLite();
            // The extended edition is tried first and the standard edition second. The ?? turns a
            // null result into "", so the comparison and the "Version" field never get null.
            _stoEstFullCDVersion = lite.GetProductVersion("Timberline Office", stoAppInfo.SuiteVersion, "EST_APP_EXTENDED");
            if (string.IsNullOrEmpty(_stoEstFullCDVersion))
            {
                _stoEstFullCDVersion = lite.GetProductVersion("Timberline Office", stoAppInfo.SuiteVersion, "EST_APP_STANDARD") ?? string.Empty;
            }
            return _stoEstFullCDVersion;
        }

        private string GetEstRegistryVersion()
        {
            return stoEstVersion;
        }
        private bool Enabled()
        {
            // The opt-out check comes first and short-circuits, so an opted-out customer never
            // triggers the version lookup.
            return (!CommonMethods.GetCustomerOptOut() && !CompareEstVersions());
        }
        #endregion
        #region IPEPWSPluginInterface Members

        public string CommandID()
        {
            return "CheckEstimating";
        }

        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        public bool SupplementData(PEPData pd)
        {
            // GetPEPSettings must run before Enabled because the comparison needs stoEstVersion
            // from the file. The overrides are written to pd even when this method then returns
            // false.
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
            pd.CustomEnvironmentFields.Add("Version", _stoEstFullCDVersion);
            // Install type
            pd.CustomEnvironmentFields.Add("InstallType", mode);
            CommonMethods.GetWebSiteAndBrowserInfo(pd);
            pd.Tag1 = "STO " + Resources.EstimatingCheck;
            return true;
        }

        /// <summary>
        /// Rewrites the file with all three keys, in the same "key=value" form that GetPEPSettings
        /// parses.
        /// </summary>
        private void PutPEPSettings()
        {
            RegistryKey stoKey = Registry.LocalMachine.OpenSubKey(Resources.TimberlineSubKey);
            if (stoKey != null)
            {
                // Uses the same directory fallback as GetPEPSettings, so the file that was read is
                // the file that gets written.
                string filePath = stoKey.GetValue(Resources.LocalAppDataDirectory, "").ToString() 
                    + Resources.EstimatingSettingsFile;
                if (filePath == Resources.EstimatingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.WorkstationAppDataDirectory, "").ToString() 
                        + Resources.EstimatingSettingsFile;
                }
                if (filePath == Resources.EstimatingSettingsFile)
                {
                    filePath = stoKey.GetValue(Resources.AppDataDirectory, "").ToString() 
                        + Resources.EstimatingSettingsFile;
                }					
                if (File.Exists(filePath))
                {
                    FileAttributes attributes = File.GetAttributes(filePath);
                    if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        // Creating a stream over a hidden file fails, so the Hidden attribute is
                        // cleared first and set again after writing.
                        File.SetAttributes(filePath, FileAttributes.Normal);
                    }					
                }
                StreamWriter stoSettings = new StreamWriter(filePath, false);
                stoSettings.WriteLine(Resources.CurrentSTOEstimatingVersion + "=" + stoEstVersion);
                stoSettings.WriteLine(Resources.STOAppId + "=" + stoAppId);
                stoSettings.WriteLine(Resources.TargetURL + "=" + targetURL);
                stoSettings.Flush();
                stoSettings.Close();
                File.SetAttributes(filePath, FileAttributes.Hidden);
                stoKey.Close();
            }
        }

        public void PostUploadCallback(string status)
        {
            // Any other status leaves the recorded version unchanged, so the same version is
            // offered again on the next run.
            if (status.Equals("UPLOAD_OK"))
            {
                stoEstVersion = _stoEstFullCDVersion;                
                PutPEPSettings();
            }
        }

        #endregion
    }
}
