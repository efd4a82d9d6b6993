/*
 * Extends UbvsStartupInfo with paths, key and mouse bindings, registration and build strings, EPE
 * info and a motion controller rotation point. The string members start empty, and the user
 * directory starts as ".", so ToString can test lengths. The ConvertFrom for the V44 base type
 * first lets UbvsStartupInfo copy its own members, then reads the Welrivik-specific ones from the
 * cast source.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V44.WelrivikStartupInfo))]
    public class WelrivikStartupInfo : UbvsStartupInfo, IConvertibleFrom<Streaming.Model.History.V44.WelrivikStartupInfo>
    {

        #region DataContractMembers
        [DataMember]
        public WelrivikPathInfo PathInfo;
        [DataMember]
        public string WelrivikUserDirectory = ".";
        [DataMember]
        public WelrivikKeyBindings KeyBindings;
        [DataMember]
        public WelrivikMouseBindings MouseMoveBindings;
        [DataMember]
        public string RegisteredUser = string.Empty;
        [DataMember]
        public string RegisteredCompany = string.Empty;
        [DataMember]
        public string SerialNumber = string.Empty;
        [DataMember]
        public string SimTypeName = string.Empty;
        [DataMember]
        public string MaintenanceExpires = string.Empty;
        [DataMember]
        public string BuildVersion = string.Empty;
        [DataMember]
        public string BuildDate = string.Empty;
        [DataMember]
        public string LegalCopyright = string.Empty;
        [DataMember]
        public EpeInfo epeInfo = new EpeInfo();
        [DataMember]
        public Vectord MotionControllerRotPoint = new Vectord();
        #endregion

        #region IConvertibleFrom<History.V44.WelrivikStartupInfo> Members

        public override void ConvertFrom(History.V44.UbvsStartupInfo source)
        {
            base.ConvertFrom(source);

            // The source must be a V44 WelrivikStartupInfo; any other V44 UbvsStartupInfo makes
            // this cast throw InvalidCastException.
            History.V44.WelrivikStartupInfo welrivikInfo = (History.V44.WelrivikStartupInfo)source;
            this.PathInfo = welrivikInfo.PathInfo;
            this.WelrivikUserDirectory = welrivikInfo.WelrivikUserDirectory;
            this.KeyBindings = welrivikInfo.KeyBindings;
            this.MouseMoveBindings = welrivikInfo.MouseMoveBindings;
            this.RegisteredUser = welrivikInfo.RegisteredUser;
            this.RegisteredCompany = welrivikInfo.RegisteredCompany;
            this.SerialNumber = welrivikInfo.SerialNumber;
            this.SimTypeName = welrivikInfo.SimTypeName;
            this.MaintenanceExpires = welrivikInfo.MaintenanceExpires;
            this.BuildVersion = welrivikInfo.BuildVersion;
            this.BuildDate = welrivikInfo.BuildDate;
            this.LegalCopyright = welrivikInfo.LegalCopyright;
            this.epeInfo = welrivikInfo.epeInfo;
            this.MotionControllerRotPoint = welrivikInfo.MotionControllerRotPoint;
        }
        public void ConvertFrom(History.V44.WelrivikStartupInfo source)
        {
            base.ConvertFrom(source);
        }
        #endregion

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Shows the version, date, user, company and serial number, each quoted when non-empty
            // and N/A when empty; an empty BuildVersion with BuildDate "x" gives Version:[N/A -
            // "x"]. The path part is WelrivikPathInfo's text, which holds only the sample file
            // name, and the rotation point uses its own formatting.
            sb.AppendFormat("Version:[{0} - {1}], User:[{2} Company:{3} SN:{4}] Pathinfo:[{5}] RotationPoint:{6}", 
                this.BuildVersion.Length != 0 ? "\"" + this.BuildVersion + "\"" : "N/A",
                this.BuildDate.Length != 0 ? "\"" + this.BuildDate + "\"" : "N/A",
                this.RegisteredUser.Length != 0 ? "\"" + this.RegisteredUser + "\"" : "N/A",
                this.RegisteredCompany.Length != 0 ? "\"" + this.RegisteredCompany + "\"" : "N/A",
                this.SerialNumber.Length != 0 ? "\"" + this.SerialNumber + "\"" : "N/A",
                this.PathInfo.ToString(),
                this.MotionControllerRotPoint);
            return sb.ToString();
        }
    }
}
