namespace STOPEPPlugin
{
    using System.Diagnostics;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {

        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("STOPEPPlugin.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string AccountingCheck
        {
            get
            {
                return ResourceManager.GetString("AccountingCheck", resourceCulture);
            }
        }

        internal static string AccountingSettingsFile
        {
            get
            {
                return ResourceManager.GetString("AccountingSettingsFile", resourceCulture);
            }
        }

        internal static string AppDataDirectory
        {
            get
            {
                return ResourceManager.GetString("AppDataDirectory", resourceCulture);
            }
        }

        internal static string CurrentSTOAccountingVersion
        {
            get
            {
                return ResourceManager.GetString("CurrentSTOAccountingVersion", resourceCulture);
            }
        }

        internal static string CurrentSTOEstimatingVersion
        {
            get
            {
                return ResourceManager.GetString("CurrentSTOEstimatingVersion", resourceCulture);
            }
        }

        internal static string EstimatingCheck
        {
            get
            {
                return ResourceManager.GetString("EstimatingCheck", resourceCulture);
            }
        }

        internal static string EstimatingSettingsFile
        {
            get
            {
                return ResourceManager.GetString("EstimatingSettingsFile", resourceCulture);
            }
        }

        internal static string LocalAppDataDirectory
        {
            get
            {
                return ResourceManager.GetString("LocalAppDataDirectory", resourceCulture);
            }
        }

        internal static string STOAppId
        {
            get
            {
                return ResourceManager.GetString("STOAppId", resourceCulture);
            }
        }

        internal static string TargetURL
        {
            get
            {
                return ResourceManager.GetString("TargetURL", resourceCulture);
            }
        }

        internal static string TimberlineSubKey
        {
            get
            {
                return ResourceManager.GetString("TimberlineSubKey", resourceCulture);
            }
        }

        internal static string UpdateString
        {
            get
            {
                return ResourceManager.GetString("UpdateString", resourceCulture);
            }
        }

        internal static string WorkstationAppDataDirectory
        {
            get
            {
                return ResourceManager.GetString("WorkstationAppDataDirectory", resourceCulture);
            }
        }
    }
}
