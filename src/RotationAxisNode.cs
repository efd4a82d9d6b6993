/*
 * Axis node for a rotation that adds a rotation point vector to the limits, values and direction
 * stored by AxisNode.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class RotationAxisNode : AxisNode
    {
        public Vectorf RotationPoint;

        public RotationAxisNode(Node parent, string id, double minValue, double maxValue, double initialValue,
            double value, Vectorf direction, Vectorf rotationPoint) : 
            base(parent, id, minValue, maxValue, initialValue, value, direction) { RotationPoint = rotationPoint; }

        /// <summary>
        /// Overridden again so visitors get the RotationAxisNode overload rather than the AxisNode
        /// one.
        /// </summary>
        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
