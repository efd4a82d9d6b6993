/*
 * Data contract for a clamp command that holds a clamp state, jaw positions as axis values and a
 * spindle subtree name. It can be built from the V16 shape.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using History;

    [DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    [NewVersionOf(typeof(History.V16.ClampCommand))]
    public class ClampCommand : IConvertibleFrom<History.V16.ClampCommand>
    {
        public void ConvertFrom(History.V16.ClampCommand source)
        {
            State = source.State;
            // The element type of the jaw positions differs between V16 and this version, so the
            // list passes through ForwardConverter instead of being assigned directly.
            JawPositions = ForwardConverter.Convert<AxisValue, History.V16.AxisValue>(source.JawPositions);
            SpindleSubtree = source.SpindleSubtree;
        }
        [DataMember]
        public ClampState State { get; set; }
        [DataMember]
        public List<AxisValue> JawPositions { get; set; }
        [DataMember]
        public string SpindleSubtree { get; set; }
    }
}
