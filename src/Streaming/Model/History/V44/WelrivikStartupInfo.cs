/*
 * Extends the V44 startup contract with path info, a user directory, key and mouse bindings,
 * registration and build strings, EPE info and a motion controller rotation point. Both
 * ConvertFrom overloads upgrade a V29 instance along one path: first the two base flags, then
 * every extended field. ToString gives a one-line summary of build, registration, path info and
 * rotation point.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History.V44
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V29.WelrivikStartupInfo))]
    public class WelrivikStartupInfo : UbvsStartupInfo, IConvertibleFrom<History.V29.WelrivikStartupInfo>
    {
        [DataMember]
        public WelrivikPathInfo PathInfo;
        /// <summary>
        /// Defaults to the current directory, written as a relative path.
        /// </summary>
        [DataMember]
        public string WelrivikUserDirectory = ".";
        [DataMember]
        public WelrivikKeyBindings KeyBindings;
        [DataMember]
        public WelrivikMouseBindings MouseMoveBindings;
        /// <summary>
        /// These strings start empty rather than null, and ToString reads the Length of five of
        /// them.
        /// </summary>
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

        /// <summary>
        /// The V29 source must really be a WelrivikStartupInfo. Otherwise the cast below throws
        /// InvalidCastException once the base fields have already been copied.
        /// </summary>
        public void ConvertFrom(MeldeRix.Streaming.Model.History.V29.UbvsStartupInfo source)
        {
            this.clearCachedOperations = source.clearCachedOperations;
            this.IOFFlavour = source.IOFFlavour;

            var welrivikStartupInfo = (MeldeRix.Streaming.Model.History.V29.WelrivikStartupInfo)source;

            this.PathInfo = welrivikStartupInfo.PathInfo;
            this.WelrivikUserDirectory = welrivikStartupInfo.WelrivikUserDirectory;
            this.KeyBindings = welrivikStartupInfo.KeyBindings;
            this.MouseMoveBindings = welrivikStartupInfo.MouseMoveBindings;
            this.RegisteredUser = welrivikStartupInfo.RegisteredUser;
            this.RegisteredCompany = welrivikStartupInfo.RegisteredCompany;
            this.SerialNumber = welrivikStartupInfo.SerialNumber;
            this.SimTypeName = welrivikStartupInfo.SimTypeName;
            this.MaintenanceExpires = welrivikStartupInfo.MaintenanceExpires;
            this.BuildVersion = welrivikStartupInfo.BuildVersion;
            this.BuildDate = welrivikStartupInfo.BuildDate;
            this.LegalCopyright = welrivikStartupInfo.LegalCopyright;
            this.epeInfo = welrivikStartupInfo.epeInfo;
            this.MotionControllerRotPoint = welrivikStartupInfo.MotionControllerRotPoint;
        }

        /// <summary>
        /// Upcasts and reuses the base-typed overload, so both entry points share one copy path,
        /// and the downcast there always succeeds for this argument.
        /// </summary>
        public void ConvertFrom(MeldeRix.Streaming.Model.History.V29.WelrivikStartupInfo source)
        {
            this.ConvertFrom((MeldeRix.Streaming.Model.History.V29.UbvsStartupInfo)source);
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            // Each of the five quoted values shows as N/A when its Length is zero and in double
            // quotes otherwise; for example, SerialNumber X9 prints SN:"X9". PathInfo.ToString()
            // is called directly, so PathInfo must not be null here. SimTypeName,
            // MaintenanceExpires, LegalCopyright and epeInfo are left out of the text.
            sb.AppendFormat("Version:[{0} - {1}], User:[{2} Company:{3} SN:{4}] Pathinfo:[{5}] RotationPoint:{6}",
                            BuildVersion.Length > 0 ? "\"" + BuildVersion + "\"" : "N/A",
                            BuildDate.Length > 0 ? "\"" + BuildDate + "\"" : "N/A",
                            RegisteredUser.Length > 0 ? "\"" + RegisteredUser + "\"" : "N/A",
                            RegisteredCompany.Length > 0 ? "\"" + RegisteredCompany + "\"" : "N/A",
                            SerialNumber.Length > 0 ? "\"" + SerialNumber + "\"" : "N/A",
                            PathInfo.ToString(),
                            MotionControllerRotPoint
                 );

            return sb.ToString();
        }
    }
}
