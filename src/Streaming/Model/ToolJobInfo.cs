/*
 * Serializable link between a tool, given by number and node name, and the name of the stock it
 * targets.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ToolJobInfo
    {
        [DataMember]
        public int ToolNumber { get; set; }

        [DataMember]
        public string ToolNodeName { get; set; }

        [DataMember]
        public string TargetStockName { get; set; }
    }
}
