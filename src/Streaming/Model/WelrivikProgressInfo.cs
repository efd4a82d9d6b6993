/*
 * Extends the empty ProgressInfo with two long scope times, one for the listener and one for the
 * native C hook, and prints both as name=value pairs.
 */
using System;
using System.Text;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class WelrivikProgressInfo : ProgressInfo
    {
        [DataMember]
        public long WelrivikListenerScopeTime;
        [DataMember]
        public long NativeCHookScopeTime;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("WelrivikListenerScopeTime={0} NativeCHookScopeTime={1}", WelrivikListenerScopeTime, NativeCHookScopeTime);
            return sb.ToString();
        }
    }
}
