using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PEPWSCommon;
using Sage.GoldInterop;

namespace STOPEPPlugin
{
    class CommonMethods
    {        
        #region dllimports
#if CODE_ANALYSIS
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
#endif
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

#if CODE_ANALYSIS
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2020:PreventBehaviorChangeDueToSizeChanges")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1416:DllImportValidator")]
#endif
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern IntPtr FreeLibrary(IntPtr libraryPointer);
        #endregion
        public static bool GetCustomerOptOut()
        {
            string optOut = XPref.XPREF_PEP_EVALUATE;
            string preference = tsxCore.GetPreference(tsxCore.PrefLocation.TSPREF_USER, XPref.XPREF_TSPREF, XPref.XPREF_PEP_OPT_OUT);
            if (!String.IsNullOrEmpty(preference))
            {
                optOut = preference.Trim();
            }
            return (optOut == XPref.XPREF_PEP_DECLINE);
        }

        public static string ApplicationID()
        {
            return "YOUR_PEP_APPLICATION_ID";
        }

        public static string PEPServerURL()
        {
            return "https://pep.services.example/pepwebservice.asmx";
        }

        public enum BrowserCheckType
        {
            Default,
            Installed
        }
        public static void GetWebSiteAndBrowserInfo(PEPData pd)
        {
            //IIS Info
            //  1. "Basic" Version Info (e.g., 8.0.9200.16384, 7.5.7600.16385, or >None< if not installed)       
            //  2. Other IIS info (for the Web Site Determination) is under the WebServer field.
            pd.CustomEnvironmentFields.Add("WebServer", GetWebServer());

            //  3. Detailed Web Site & STO Info - only when the IIS administration library is present.
            IntPtr ptrLib = LoadLibrary(Environment.GetEnvironmentVariable("SystemRoot") +
                        @"\system32\inetsrv\Microsoft.Web.Administration.dll");

            if (ptrLib != IntPtr.Zero)
            {
                FreeLibrary(ptrLib);
                pd.CustomEnvironmentFields.Add("DefaultWebSite", WebSiteMethods.GetWebSites(WebSiteMethods.WebsiteType.Default));
  
                // determine the Remaining non- default ("Other") Web Sites
                pd.CustomEnvironmentFields.Add("OtherWebSites", WebSiteMethods.GetWebSites(WebSiteMethods.WebsiteType.Other));
            }
            else
            {
                pd.CustomEnvironmentFields.Add("DefaultWebSite", "Not found");
                pd.CustomEnvironmentFields.Add("OtherWebSites", "Not found");
            }
            // 4. Browser Info
            // Get the Default Browser
            pd.CustomEnvironmentFields.Add("DefaultWebBrowser", GetWebBrowserInfo(BrowserCheckType.Default));
            // Get Available Browsers List
            pd.CustomEnvironmentFields.Add("InstalledWebBrowsers", GetWebBrowserInfo(BrowserCheckType.Installed));
        }

        private static string GetWebServer()
        {
            string url = Environment.ExpandEnvironmentVariables("http://%COMPUTERNAME%/");
            if (IsWebServerRunning(url))
            {
                return GetWebServerType(url);
            }
            return "Not installed";
        }

        private static string GetWebBrowserInfo(BrowserCheckType checkType)
        {
            // *********************
            // *********************
            //      BROWSERS 
            // *********************
            // *********************
            string webBrowserValue = string.Empty;
            const string BROWSER_KEY = @"Software\Clients\StartMenuInternet";

            //  Rule 1: If HKCU has values use them
            RegistryKey webBrowserKey = Registry.CurrentUser.OpenSubKey(BROWSER_KEY);

            //  Rule 2: Else if HKCU doesn't have values and it HKLM has values use it
            if (webBrowserKey == null || webBrowserKey.SubKeyCount == 0)
            {
                webBrowserKey?.Close();
                webBrowserKey = Registry.LocalMachine.OpenSubKey(BROWSER_KEY);
            }

            //  Rule 3: Else there is nothing to report, thus leave the field blank
            if (webBrowserKey != null && webBrowserKey.SubKeyCount > 0)
            {
                switch (checkType)
                {
                    // Determine Default Browser from Application Value
                    case BrowserCheckType.Default:
                        webBrowserValue = webBrowserKey.GetValue("", "").ToString();
                        break;
                    // Determine List of Installed Browsers 
                    case BrowserCheckType.Installed:
                        foreach (string keyName in webBrowserKey.GetSubKeyNames())
                        {
                            string openCommandKey = keyName + @"\shell\open\command";
                            RegistryKey openKey = webBrowserKey.OpenSubKey(openCommandKey);
                            if (openKey == null)
                            {
                                continue;
                            }
                            string browserPath = openKey.GetValue("").ToString();
                            openKey.Close();
                            browserPath = browserPath.Replace("\"", "");
                            FileVersionInfo fi = FileVersionInfo.GetVersionInfo(browserPath);
                            webBrowserValue = webBrowserValue + keyName + @": " + fi.FileVersion + @"; ";
                        }
                        break;
                    default:
                        break;
                }
            }
            webBrowserKey?.Close();
            return webBrowserValue;
        }

        private static bool IsWebServerRunning(string url)
        {
            using (HttpWebResponse response = GetFromUrl(url))
            {
                return (response != null);
            }
        }

        private static string GetWebServerType(string url)
        {
            string server = string.Empty;
            HttpWebResponse response = GetFromUrl(url);

            if (response != null)
            {
                server = response.Server;
                response.Close();
            }
            return server;
        }

        private static HttpWebResponse GetFromUrl(string url)
        {
            HttpWebResponse response = null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                response = (HttpWebResponse)request.GetResponse();
                request.Abort();
            }
            catch (WebException ex)
            {
                response = (HttpWebResponse)ex.Response;
            }
            return response;
        }

    }
}
