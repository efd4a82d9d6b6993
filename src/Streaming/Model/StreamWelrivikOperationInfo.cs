/*
 * Serializable record of an operation's number, type, comment and MW type, which ToString renders
 * together on a single line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class StreamWelrivikOperationInfo
    {
        [DataMember]
        public long WelrivikOpNr;
        [DataMember]
        public string WelrivikOpType;
        [DataMember]
        public string WelrivikOpComment;
        [DataMember]
        public string MwOpType;

        public override string ToString()
        {
            var sb = new StringBuilder();
            // Each text field is quoted when non-empty and shown as N/A when empty, so type ""
            // with comment "x" gives Type:N/A and Comment:"x". All three strings must be non-null
            // because Length is read on each.
            sb.AppendFormat(" Welrivik Operation Nr:{0} Welrivik Operation Type:{1} Welrivik Operation Comment:{2} MW Operation Type:{3}",
                WelrivikOpNr,
                WelrivikOpType.Length > 0 ? "\"" + WelrivikOpType + "\"" : "N/A",
                WelrivikOpComment.Length > 0 ? "\"" + WelrivikOpComment + "\"" : "N/A",
                MwOpType.Length > 0 ? "\"" + MwOpType + "\"" : "N/A"
                );
            return sb.ToString();
        }
    }
}
