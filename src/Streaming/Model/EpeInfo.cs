/*
 * Serializable build version and build date strings. Both start as empty strings rather than null.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;

    [System.Serializable]
    [DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    public class EpeInfo
    {
        [DataMember]
        public string BuildVersion = string.Empty;
        [DataMember]
        public string BuildDate = string.Empty;
    }
}
