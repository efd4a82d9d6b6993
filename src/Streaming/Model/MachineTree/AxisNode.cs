/*
 * A machine-tree node for a movable axis: it stores limits, initial and current value and a
 * direction as serialized fields, and the Node base constructor links it under its parent.
 */
using MeldeRix.Streaming.Model.History.V34;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.AxisNode))]
    public class AxisNode : Node
    {
        [DataMember]
        public double MinValue;

        [DataMember]
        public double MaxValue;

        [DataMember]
        public double InitialValue;

        [DataMember]
        public double Value;

        [DataMember]
        public Vectorf Direction;

        [DataMember]
        public bool IsBarFeedTranslationNode;

        public AxisNode(Node parent, string id, double minValue, double maxValue, double initialValue, double value, Vectorf direction)
            : base(parent, id)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            InitialValue = initialValue;
            Value = value;
            Direction = direction;
            // Every axis starts with this flag false; no constructor argument sets it, so it
            // changes only when the public field is written later.
            IsBarFeedTranslationNode = false;
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            // Passing this with static type AxisNode selects the visitor's AxisNode overload,
            // which is why RotationAxisNode overrides this method again.
            nodeVisitor.Visit(this);
        }
    }
}
