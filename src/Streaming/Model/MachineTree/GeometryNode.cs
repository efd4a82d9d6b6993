/*
 * A machine-tree node that carries a mesh, a color and a spinning-sense flag; the mesh is wrapped
 * in Serializable<Meshf> so it can be written with the other data members.
 */
using System.Drawing;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V34;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.GeometryNode))]
    public class GeometryNode : Node
    {
        [DataMember]
        public Serializable<Meshf> Mesh;

        [DataMember]
        public Color Color;

        [DataMember]
        public bool EnableSpinningSenseIndication;

        public GeometryNode(Node parent, string id, Meshf mesh, Color color, bool enableSpinningSenseIndication)
            : base(parent, id)
        {
            // The implicit operator on Serializable<T> wraps the Meshf here, and assigning Mesh to
            // a Meshf unwraps it the same way.
            Mesh = mesh;
            Color = color;
            EnableSpinningSenseIndication = enableSpinningSenseIndication;
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
