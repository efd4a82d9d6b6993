/*
 * Holds the V44 adapter, built directly on SimulationStreamProxy, and the V44 startup contract.
 * The adapter's StartSession takes V44 startup data, converts it to the current model type and
 * calls the StartSession overload that accepts that type.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History.V44
{
    [TargetsVersion("Added FlushAllPosedMoves from chook")]
    internal class SimulationStreamAdapter : SimulationStreamProxy, ISimulationStream
    {
        public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy)
            : base(proxy)
        {
        }
        
        /// <summary>
        /// The converted argument has the current model type, so the inner call binds to the other
        /// overload instead of this one.
        /// </summary>
        public void StartSession(Unit units, MeldeRix.Streaming.Model.History.V44.UbvsStartupInfo startupInfo)
        {
            StartSession(units, ForwardConverter.Convert<Model.UbvsStartupInfo, UbvsStartupInfo>(startupInfo));
        }
    }
    
    /// <summary>
    /// Base startup contract. WelrivikStartupInfo is registered as a known type so the serializer
    /// accepts it in place of this one.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V29.UbvsStartupInfo))]
    [KnownType(typeof(WelrivikStartupInfo))]
    public class UbvsStartupInfo : IConvertibleFrom<History.V29.UbvsStartupInfo>
    {
        [DataMember]
        public bool clearCachedOperations = false;

        [DataMember]
        public bool IOFFlavour = false;

        /// <summary>
        /// Copies the two flags from V29; both default to false on a newly constructed instance.
        /// </summary>
        public void ConvertFrom(MeldeRix.Streaming.Model.History.V29.UbvsStartupInfo source)
        {
            this.clearCachedOperations = source.clearCachedOperations;
            this.IOFFlavour = source.IOFFlavour;
        }
    }
}
