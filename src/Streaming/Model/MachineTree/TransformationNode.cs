/*
 * Describes a transform in the machine tree and holds its matrix in a serializable wrapper.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V34.TransformationNode))]
    public class TransformationNode : Node
    {
        [DataMember]
        public Serializable<TransformationMatrixManaged> Matrix;

        public TransformationNode(Node parent, String id, TransformationMatrixManaged matrix)
            : base(parent, id)
        {
            // The raw matrix is converted implicitly to the Serializable wrapper on assignment.
            this.Matrix = matrix;
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
