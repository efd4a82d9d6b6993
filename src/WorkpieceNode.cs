/*
 * Geometry node for a workpiece that also records the id of a stock node as a plain string;
 * nothing here checks that a node with that id exists.
 */
using MeldeRix.Util;
using System;
using System.Drawing;

namespace MeldeRix
{
    [Serializable]
    public class WorkpieceNode : GeometryNode
    {
        public string AssociatedStockId { get; set; }

        public WorkpieceNode(Node parent, string id, string associatedStockId, Meshf mesh, Color color, bool enableSpinningSenseIndication) : 
            base(parent, id, mesh, color, enableSpinningSenseIndication)
        {
            AssociatedStockId = associatedStockId;
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
