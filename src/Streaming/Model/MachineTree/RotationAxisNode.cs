/*
 * An axis node that also stores a rotation point; its own AcceptVisitor override makes a visitor
 * receive it through the RotationAxisNode overload instead of the AxisNode one.
 */
using MeldeRix.Streaming.Model.History.V34;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.RotationAxisNode))]
    public class RotationAxisNode : AxisNode
    {
        [DataMember]
        public Vectorf RotationPoint;

        public RotationAxisNode(Node parent, string id, double minValue, double maxValue, double initialValue, double value, Vectorf direction, Vectorf rotationPoint)
            : base(parent, id, minValue, maxValue, initialValue, value, direction)
        {
            RotationPoint = rotationPoint;
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
