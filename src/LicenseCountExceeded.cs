using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Microsoft.Win32;
using PEPWSCommon;

namespace STOPEPPlugin
{
    /// <summary>
    /// Serialized field names come from the constants below. Renaming them makes existing files
    /// unreadable, and the constructor then starts from an empty state.
    /// </summary>
    [Serializable()]
    class ApplicationLicenseUseInformation : ISerializable
    {
        private const string numUsesID = "NumUses";
        private const string timesExceededID = "TimesExceeded";

        private int _numUses;
        private int _timesExceeded;
        public int NumUses
        {
            get { return _numUses; }
            set { _numUses = value; }
        }
        public int TimesExceeded
        {
            get { return _timesExceeded; }
            set { _timesExceeded = value; }
        }

        public ApplicationLicenseUseInformation(SerializationInfo info, StreamingContext ctxt)
        {
            _numUses = (int)info.GetValue(numUsesID, typeof(int));
            _timesExceeded = (int)info.GetValue(timesExceededID, typeof(int));
        }

        /// <summary>
        /// This is created at the first incident for a key, so the count starts at 1. NumUses stays
        /// as first seen for that key.
        /// </summary>
        public ApplicationLicenseUseInformation(int numUses)
        {
            _numUses = numUses;
            _timesExceeded = 1;
        }

        #region ISerializable Members

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(numUsesID, _numUses);
            info.AddValue(timesExceededID, _timesExceeded);
        }

        #endregion
    }

    [Serializable()]
    class AccumulatedLicenseCountInformation : ISerializable
    {
        private const string lastSentID = "LastSent";
        private const string incidentsID = "Incidents";

        private DateTime _lastSent;
        private Dictionary<string, ApplicationLicenseUseInformation> _incidents;

        public DateTime LastSent
        {
            get { return _lastSent; }
            set { _lastSent = value; }
        }

        public Dictionary<string, ApplicationLicenseUseInformation> Incidents
        {
            get { return _incidents; }
        }

        public AccumulatedLicenseCountInformation()
        {
            // MinValue marks "never sent". The first check then sees a span of thousands of days
            // and uploads at once.
            _lastSent = DateTime.MinValue;
            _incidents = new Dictionary<string, ApplicationLicenseUseInformation>();
        }

        public AccumulatedLicenseCountInformation(SerializationInfo info, StreamingContext ctxt)
        {
            _lastSent = (DateTime)info.GetValue(lastSentID, typeof(DateTime));
            _incidents = (Dictionary<string, ApplicationLicenseUseInformation>) info.GetValue(incidentsID, typeof(Dictionary<string, ApplicationLicenseUseInformation>));
        }

        #region ISerializable Members

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(lastSentID, _lastSent);
            info.AddValue(incidentsID, _incidents);
        }

        #endregion
    }

    //
    //  Class reports only the app name and user count
    //  that are being tracked
    //      Primarily used to probe customer concern regarding
    //      user counts, usage, and utilization.
    //
    public class LicenseCountExceeded : IPEPWSPluginInterface
    {
        private const string fileID = "F3E5C60B2DC040a5B2632A56A8BDB57D.alc";

        private static readonly Type[] knownTypes =
        {
            typeof(Dictionary<string, ApplicationLicenseUseInformation>),
            typeof(ApplicationLicenseUseInformation)
        };
        
        private AccumulatedLicenseCountInformation _alci;
        readonly string _alciFilePath;
        
        public LicenseCountExceeded()
        {
            // Any failure to open or deserialize the file discards it and starts fresh. Without
            // the registry key the path stays null, and File.Exists returns false.
            try
            {
                RegistryKey stoKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sage\PEP");
                if (stoKey != null)
                {
                    _alciFilePath = stoKey.GetValue("PEPWSMessageDirectory", "").ToString() + @"\" + fileID;
                }
                if (File.Exists(_alciFilePath))
                {
                    Stream ioStream = File.Open(_alciFilePath, FileMode.Open);
                    var serializer = new DataContractSerializer(typeof(AccumulatedLicenseCountInformation), knownTypes);
                    _alci = (AccumulatedLicenseCountInformation)serializer.ReadObject(ioStream);
                    ioStream.Close();
                }
                else
                {
                    _alci = new AccumulatedLicenseCountInformation();
                }
            }
            catch (Exception)
            {
                // File isn't there or unserializable
                _alci = new AccumulatedLicenseCountInformation();
            }
        }
        
        public bool Enabled()
        {
            return (!CommonMethods.GetCustomerOptOut());
        }

        #region IPEPWSPluginInterface Members

        public string CommandID()
        {
            return "LicenseCountExceeded";
        }

        public string ApplicationID()
        {
            return CommonMethods.ApplicationID();
        }

        public bool SupplementData(PEPData pd)
        {
            if (!Enabled())
            {
                return false;
            }
            // If the tags are not there, don't bother trying to upload them.
            string currentAccessMethod = pd.Tag1;
            // Tag2 must hold an integer. int.Parse throws otherwise, before anything is recorded.
            int currentNumUses = int.Parse(pd.Tag2);

            // Key is by the access method
            // Value is an ApplicationLicenseUseInformation object
            //   (number of uses which will not change, times license exceeded (increments upon multiple hits between uploads)
            if (_alci.Incidents.ContainsKey(currentAccessMethod))
            {
                // Increment the number of times the limit has been exceeded.
                _alci.Incidents[currentAccessMethod].TimesExceeded += 1;
            }
            else
            {
                // Create a new Incident
                _alci.Incidents.Add(currentAccessMethod, new ApplicationLicenseUseInformation(currentNumUses));
            }

            // Write it out to disk.
            SerializeAccumulatedLicenseCountInformation();

            // Dump security/environment information
            pd.Tag1 = null;
            pd.Tag2 = null;

            // Check to see if a day has passed since
            // the last upload
            TimeSpan span = DateTime.UtcNow - _alci.LastSent;
            // Incidents are already saved to disk, so those arriving within a day are kept and
            // sent with the next upload. Days counts whole days: 23 hours gives 0 and no upload,
            // while 25 hours gives 1.
            if (span.Days < 1)
            {
                // No upload.
                return false;
            }
            if (span.Days >= 1)
            {
                // Perform the upload
                if (pd.ApplicationDataFields == null)
                {
                    pd.ApplicationDataFields = new Dictionary<string, string>();
                }

                // One field for each incident
                foreach (var item in _alci.Incidents)
                {
                    // Each value is "NumUses:TimesExceeded", for example "5:3" for NumUses 5
                    // exceeded three times. Add throws if the packet already has that key.
                    pd.ApplicationDataFields.Add(item.Key, item.Value.NumUses + ":" + item.Value.TimesExceeded);
                }

                // If this is the first upload, this means that we won't know how long
                // it has been since the last credible upload
                if (!DateTime.MinValue.Equals(_alci.LastSent))
                {
                    // Only send this if this is not the first send.
                    pd.ApplicationDataFields.Add("TimeSpan", span.ToString());
                }
                // Tag1 was cleared above and is set again only for packets that will be uploaded.
                pd.Tag1 = "STO " + CommandID();
                return true;
            }
            // no upload
            return false;
        }

        /// <summary>
        /// FileMode.Create truncates the file, so the whole state replaces it on every write.
        /// </summary>
        private void SerializeAccumulatedLicenseCountInformation()
        {
            // Serialize the object
            var ioStream = File.Open(_alciFilePath, FileMode.Create);
            var serializer = new DataContractSerializer(typeof(AccumulatedLicenseCountInformation), knownTypes);
            serializer.WriteObject(ioStream, _alci);
            ioStream.Close();
        }

        public void PostUploadCallback(string status)
        {
            // Incidents are cleared and the time recorded only after a confirmed upload; otherwise
            // they keep accumulating and are resent. LastSent is in UTC to match the span computed
            // in SupplementData.
            if (status.Equals("UPLOAD_OK"))
            {
                // Clear the cache                
                _alci.LastSent = DateTime.UtcNow;
                _alci.Incidents.Clear();
                SerializeAccumulatedLicenseCountInformation();
            }
        }

        #endregion
    }
}
