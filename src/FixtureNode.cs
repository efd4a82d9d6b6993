/*
 * Geometry node for a fixture; it adds nothing to GeometryNode except dispatching visitors to the
 * Visit overload for FixtureNode.
 */
using System;
using System.Drawing;

namespace MeldeRix
{
    [Serializable]
    public class FixtureNode : GeometryNode
    {
        public FixtureNode(Node parent, string id, Meshf mesh, Color color, bool enableSpinningSenseIndication) : base(parent, id, mesh, color, enableSpinningSenseIndication) { }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
