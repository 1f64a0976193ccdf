// Stand-in for the PEP client's SDK (PEPWSCommon.dll): the plug-in interface and the data packet
// that the client uploads. Only what the plug-ins use.
using System.Collections.Generic;

namespace PEPWSCommon
{
    public interface IPEPWSPluginInterface
    {
        string CommandID();
        string ApplicationID();
        bool SupplementData(PEPData pd);
        void PostUploadCallback(string status);
    }

    public class PEPData
    {
        public string applicationIDOverride;
        public string PEPURLOverride;
        public string Tag1;
        public string Tag2;
        public Dictionary<string, string> CustomEnvironmentFields;
        public Dictionary<string, string> ApplicationDataFields;
    }
}
