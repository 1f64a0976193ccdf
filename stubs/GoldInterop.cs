// Stand-in for Timberline Office's Sage.GoldInterop: a user's preference is the value {key} of
// HKEY_CURRENT_USER\Software\Timberline\Preferences\{section}, null when missing.
using Microsoft.Win32;

namespace Sage.GoldInterop
{
    public static class XPref
    {
        public const string XPREF_TSPREF = "PEP";
        public const string XPREF_PEP_OPT_OUT = "OptOut";
        public const string XPREF_PEP_EVALUATE = "Evaluate";
        public const string XPREF_PEP_DECLINE = "Decline";
    }

    public static class tsxCore
    {
        public enum PrefLocation
        {
            TSPREF_USER
        }

        public static string GetPreference(PrefLocation location, string section, string key)
        {
            using (RegistryKey preferences = Registry.CurrentUser.OpenSubKey(@"Software\Timberline\Preferences\" + section))
            {
                return preferences == null ? null : preferences.GetValue(key) as string;
            }
        }
    }
}
