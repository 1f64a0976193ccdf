// Stand-in for Sage.Services' product manifest: a component's version is the value {component} of
// HKEY_LOCAL_MACHINE\SOFTWARE\Sage\ProductManifest\{product}\{suiteVersion}, null when missing.
using Microsoft.Win32;

namespace Sage.Services
{
    public class ProductManifestLite
    {
        public string GetProductVersion(string product, string suiteVersion, string component)
        {
            using (RegistryKey suite = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sage\ProductManifest\" + product + @"\" + suiteVersion))
            {
                return suite == null ? null : suite.GetValue(component) as string;
            }
        }
    }
}
