/*
 * Geometry node for a tail stock with spinning-sense indication always disabled; it adds no fields
 * beyond GeometryNode.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class TailStockNode : GeometryNode
    {
        public TailStockNode(Node parent, string id, Meshf mesh, System.Drawing.Color color) : base(parent, id, mesh, color, false) { }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
