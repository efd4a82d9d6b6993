/*
 * Machine-tree node for an axis, carrying its limits, initial and current values and a direction
 * vector; the constructor attaches it under its parent through Node.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class AxisNode : Node
    {
        public double MinValue;
        public double MaxValue;
        public double InitialValue;
        public double Value;
        public Vectorf Direction;
        public bool IsBarFeedTranslationNode;

        /// <summary>
        /// The values are stored as given, without checking that MinValue is at most MaxValue or
        /// that the values lie between them.
        /// </summary>
        public AxisNode(Node parent, string id, double minValue, double maxValue, double initialValue,
            double value, Vectorf direction) : base(parent, id)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            InitialValue = initialValue;
            Value = value;
            Direction = direction;
            // Not a constructor argument, so it always starts false and can only be set afterwards
            // through the public field.
            IsBarFeedTranslationNode = false;
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
