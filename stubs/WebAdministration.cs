// Stand-in for IIS's Microsoft.Web.Administration: the sites and their bindings, read from
// %SystemRoot%\system32\inetsrv\config\applicationHost.config. Only what WebSiteMethods uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public List<Site> Sites { get; private set; }

        public ServerManager()
        {
            string config = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "system32", "inetsrv", "config", "applicationHost.config");
            Sites = XDocument.Load(config).Root.Element("system.applicationHost").Element("sites").Elements("site")
                .Select(site => new Site(site)).ToList();
        }

        /// <summary>
        /// Does nothing in this stub, whereas the library's ServerManager releases its resources
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Site
    {
        public string Name { get; private set; }
        public List<Binding> Bindings { get; private set; }

        internal Site(XElement site)
        {
            Name = (string)site.Attribute("name");
            Bindings = site.Elements("bindings").Elements("binding").Select(binding => new Binding(binding)).ToList();
        }
    }

    public class Binding
    {
        public string Protocol { get; private set; }
        public string BindingInformation { get; private set; }

        internal Binding(XElement binding)
        {
            Protocol = (string)binding.Attribute("protocol");
            BindingInformation = (string)binding.Attribute("bindingInformation");
        }
    }
}
