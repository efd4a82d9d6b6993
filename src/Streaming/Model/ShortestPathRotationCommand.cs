/*
 * Serializable command carrying the names of rotation axes as a list of strings, under the UBVS
 * data-contract namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ShortestPathRotationCommand
    {
        [DataMember]
        public List<string> RotationAxis { get; set; }
    }
}
