/*
 * Serializable data contract holding a single flag that says whether a command adds material.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;

    [System.Serializable]
    [DataContract(Namespace = Streaming.XmlSerializeStrategy.Namespace)]
    public class AdditiveCommand
    {
        [DataMember]
        public bool AddMaterial { get; set; }
    }
}
