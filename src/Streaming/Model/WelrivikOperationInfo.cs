/*
 * Adds an operation name and a per-stream info dictionary to OperationInfo. The V17 upgrade goes
 * through the overridden ConvertFrom, which fills the base fields and then the two added ones. The
 * typed overload reaches it through an upcast, as in WelrivikMoveInfo, and the source must be a
 * V17 WelrivikOperationInfo for the cast to succeed.
 */
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V17.WelrivikOperationInfo))]
    public class WelrivikOperationInfo : OperationInfo, IConvertibleFrom<Streaming.Model.History.V17.WelrivikOperationInfo>
	{
        [DataMember]
        public string OperationName;
        [DataMember]
        public Dictionary<int, StreamWelrivikOperationInfo> StreamsInfos;

        #region constructors
        public WelrivikOperationInfo()
            : base()
        {
        }
        #endregion

        #region IConvertibleFrom<V17.WelrivikOperationInfo> Members

        public override void ConvertFrom(History.V17.OperationInfo source)
        {
            base.ConvertFrom(source);
            var mop = (History.V17.WelrivikOperationInfo)source;
            OperationName = mop.OperationName;
            // A new dictionary with the same entries is built, so adding or removing keys later
            // does not touch the history object's dictionary. A null source dictionary makes the
            // constructor throw ArgumentNullException.
            StreamsInfos = new Dictionary<int, StreamWelrivikOperationInfo>(mop.StreamsInfos);
        }
        /// <summary>
        /// This overload converts the base fields, the name and the stream infos, the same as the
        /// base-type overload.
        /// </summary>
        public void ConvertFrom(History.V17.WelrivikOperationInfo source)
        {
            ConvertFrom((History.V17.OperationInfo)source);
        }

        #endregion

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // An empty name shows as N/A, and any other name appears in quotes; OperationNo 5 with
            // name "Rough" gives ID:5 Name:"Rough".
            sb.AppendFormat("ID:{0} Name:{1}", OperationNo, OperationName.Length != 0 ? "\"" + OperationName + "\"" : "N/A");
            return sb.ToString();
        }
    }
}
