/*
 * Startup data for a Welrivik session, extending UbvsStartupInfo with a user directory, path info,
 * registration and build details, key and mouse bindings and a motion controller rotation point,
 * all serialized as data members in the UBVS namespace.
 */
using System;
using Runtime = System.Runtime.Serialization;
using System.Text;

namespace MeldeRix.Streaming.Model.History.V29
{
    [Serializable]
    [Runtime.DataContract(Namespace = "UBVS")]
    public class WelrivikStartupInfo : UbvsStartupInfo
    {
        /// <summary>
        /// Defaults to ".", the current directory, when no value is supplied.
        /// </summary>
        [Runtime.DataMember]
        public string WelrivikUserDirectory = ".";

        /// <summary>
        /// Has no default, so it stays null unless set.
        /// </summary>
        [Runtime.DataMember]
        public WelrivikPathInfo PathInfo;

        [Runtime.DataMember]
        public string RegisteredUser = string.Empty;

        [Runtime.DataMember]
        public string RegisteredCompany = string.Empty;

        [Runtime.DataMember]
        public string SerialNumber = string.Empty;

        [Runtime.DataMember]
        public string SimTypeName = string.Empty;

        [Runtime.DataMember]
        public string MaintenanceExpires = string.Empty;

        [Runtime.DataMember]
        public string BuildVersion = string.Empty;

        [Runtime.DataMember]
        public string BuildDate = string.Empty;

        [Runtime.DataMember]
        public string LegalCopyright = string.Empty;

        [Runtime.DataMember]
        public bool IsSolidWorks;

        [Runtime.DataMember]
        public EpeInfo epeInfo = new EpeInfo();

        [Runtime.DataMember]     
        public WelrivikKeyBindings KeyBindings;

        [Runtime.DataMember]
        public WelrivikMouseBindings MouseMoveBindings;

        [Runtime.DataMember]
        public Vectord MotionControllerRotPoint = new Vectord();

        /// <summary>
        /// Empty strings print as N/A and other values are quoted, so a BuildVersion of "x" with an
        /// empty BuildDate gives Version:["x" - N/A]. PathInfo.ToString() is called directly, so a
        /// null PathInfo throws NullReferenceException, as does a null string field when its Length
        /// is read.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Version:[{0} - {1}], User:[{2} Company:{3} SN:{4}] Pathinfo:[{5}] RotationPoint:{6}",
                BuildVersion.Length != 0 ? $"\"{BuildVersion}\"" : "N/A",
                BuildDate.Length != 0 ? $"\"{BuildDate}\"" : "N/A",
                RegisteredUser.Length != 0 ? $"\"{RegisteredUser}\"" : "N/A",
                RegisteredCompany.Length != 0 ? $"\"{RegisteredCompany}\"" : "N/A",
                SerialNumber.Length != 0 ? $"\"{SerialNumber}\"" : "N/A",
                PathInfo.ToString(),
                MotionControllerRotPoint
            );
            return sb.ToString();
        }
    }
}
