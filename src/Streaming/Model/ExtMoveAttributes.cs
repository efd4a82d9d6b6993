/*
 * Data contract with stop and start flags and a list of part positions to keep. It can be built
 * from the V28 shape.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using History;
    using static XmlSerializeStrategy;

    [DataContract(Namespace = Namespace)]
    [NewVersionOf(typeof(History.V28.ExtMoveAttributes))]
    public class ExtMoveAttributes : IConvertibleFrom<History.V28.ExtMoveAttributes>
    {
        [DataMember] public bool Stop { get; set; }
        /// <summary>
        /// A new instance starts with an empty list, not null. Deserialization does not run this
        /// initializer.
        /// </summary>
        [DataMember] public List<KeepPartPosition> KeepPartPositions { get; set; } = new List<KeepPartPosition>();
        [DataMember] public bool Start { get; set; }

        public void ConvertFrom(History.V28.ExtMoveAttributes source)
        {
            KeepPartPositions = source.KeepPartPositions;
            Stop = source.Stop;
            // Start is not taken from the source, so every instance converted from V28 gets false.
            Start = false;
        }
    }
}
