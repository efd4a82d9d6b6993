/*
 * A geometry node for a fixture that adds no data to GeometryNode; its own type and AcceptVisitor
 * override let a visitor handle fixtures apart from other geometry.
 */
using System.Drawing;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V34;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.FixtureNode))]
    public class FixtureNode : GeometryNode
    {
        public FixtureNode(Node parent, string id, Meshf mesh, Color color, bool enableSpinningSenseIndication)
            : base(parent, id, mesh, color, enableSpinningSenseIndication)
        {
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
