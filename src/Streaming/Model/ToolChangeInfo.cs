/*
 * Serializable tool-change record made of a boolean state and a delay stored as a TimeSpan.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ToolChangeInfo
    {
        [DataMember]
        public Boolean ToolChangeState;

        [DataMember]
        public TimeSpan ToolChangeDelay;
    }
}
