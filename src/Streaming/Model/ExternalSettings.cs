/*
 * Serializable pair of boolean settings, true thread mode and advanced tool path display, kept as
 * public fields. ToString prints both as name=value pairs.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;

    [System.Serializable, DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    public class ExternalSettings
    {
        [DataMember] public bool TrueThreadMode;
        [DataMember] public bool AdvancedToolPathDisplay;
        public override string ToString()
        {
            return string.Format("TrueThreadMode={0} AdvancedToolPathDisplay={1}", TrueThreadMode,
                                 AdvancedToolPathDisplay);
        }
    }
}
