/*
 * Summarizes the IIS sites read through ServerManager into one string, keeping either the site
 * named Default Web Site or every other site.
 */
using System.Linq;
using Microsoft.Web.Administration;

namespace STOPEPPlugin
{
    class WebSiteMethods
    {
        public enum WebsiteType
        {
            Default,
            Other
        }

        /// <summary>
        /// Lists the IIS web sites of a type with their bindings
        /// </summary>
        /// <returns>ie. "Default Web Site: http *:80:, https *:443:; "</returns>
        public static string GetWebSites(WebsiteType type)
        {
            string webSites = string.Empty;
            using (ServerManager serverManager = new ServerManager())
            {
                foreach (Site site in serverManager.Sites)
                {
                    bool isDefault = (site.Name == "Default Web Site");
                    // Skips a site when whether it is the default disagrees with the type asked
                    // for.
                    if (isDefault != (type == WebsiteType.Default))
                    {
                        continue;
                    }
                    // Every entry ends with "; ", so a site with two bindings gives "Default Web
                    // Site: http *:80:, https *:443:; ", and no matching site leaves the empty
                    // string.
                    webSites = webSites + site.Name + @": "
                        + string.Join(@", ", site.Bindings.Select(binding => binding.Protocol + " " + binding.BindingInformation)) + @"; ";
                }
            }
            return webSites;
        }
    }
}
