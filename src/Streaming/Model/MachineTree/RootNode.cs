/*
 * The parentless top node of a machine tree, built through Node's internal constructor with the
 * fixed id "root"; MachineTree creates one in its constructor and again in ConvertFrom.
 */
using MeldeRix.Streaming.Model.History.V34;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.RootNode))]
    public class RootNode : Node
    {
        public RootNode()
            : base("root")
        {
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
