/*
 * Describes the tailstock in the machine tree as plain geometry with spinning indication off. It
 * adds no data and, unlike its sibling nodes, declares no ConvertFrom.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V34.TailStockNode))]
    public class TailStockNode : GeometryNode
    {
        public TailStockNode(Node parent, String id, Meshf mesh, Color color) : base(parent, id, mesh, color, false)
        {
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
