/*
 * Serializable startup flags. KnownType lets a WelrivikStartupInfo be serialized where this type
 * is declared, and ConvertFrom upgrades the V44 history form.
 */
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V44;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    [KnownType(typeof(WelrivikStartupInfo))]
    [NewVersionOf(typeof(History.V44.UbvsStartupInfo))]
    public class UbvsStartupInfo : IConvertibleFrom<History.V44.UbvsStartupInfo>
    {
        [DataMember]
        public bool clearCachedOperations;

        [DataMember]
        public bool IOFFlavour;

        [DataMember]
        public bool GPUSimulation;
        
        /// <summary>
        /// Virtual so subclasses such as WelrivikStartupInfo can convert their own fields too.
        /// </summary>
        public virtual void ConvertFrom(History.V44.UbvsStartupInfo source)
        {
            clearCachedOperations = source.clearCachedOperations;
            IOFFlavour = source.IOFFlavour;
            // This flag is set to false rather than read from the source, so every instance
            // converted from V44 has it off.
            GPUSimulation = false;
        }
    }
}
