/*
 * A machine-tree node created under a MagazineNode parent with an id, adding nothing to Node
 * except routing visitors to its own overload.
 */
using System;
using MeldeRix.Streaming.Model.History.V34;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [System.Runtime.Serialization.DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V34.HeadNode))]
    public class HeadNode : Node
    {
        public HeadNode(MagazineNode parent, String id) : base(parent, id)
        {
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            // Passing this typed as HeadNode picks the visitor's HeadNode overload at compile
            // time.
            nodeVisitor.Visit(this);
        }
    }
}
