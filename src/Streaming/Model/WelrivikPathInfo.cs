/*
 * Holds the settings path and the install directory, both defaulting to ".", a flag for creating
 * an XML file, and sample file names. XmlSettingsFileName is static, so it is not part of the
 * serialized data.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class WelrivikPathInfo
    {
        #region Members
        [DataMember]
        public string PathToXmlSettings = ".";
        [DataMember]
        public string DorririaInstallDirectory = ".";
        [DataMember]
        public bool CreateXmlFile;
        #endregion

        #region Logging info properties
        [DataMember]
        public string SampleFileName = string.Empty;
        [DataMember]
        public string SampleFileNamePath = string.Empty;
        #endregion

        public static readonly string XmlSettingsFileName = "DorririaSimulatorDefaults.xml";
        #region constructors
        public WelrivikPathInfo() { }
        #endregion

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Only the sample file name is shown; with the default empty name the result is
            // "Sample:".
            sb.AppendFormat("Sample:{0}", this.SampleFileName);
            return sb.ToString();
        }
    }
}
