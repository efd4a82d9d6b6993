/*
 * Adds no data to TransformationNode. Its AcceptVisitor override makes visitors receive the Visit
 * overload for this type rather than the base one.
 */
using System;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [System.Runtime.Serialization.DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V34.WorkpieceTransformNode))]
    public class WorkpieceTransformNode : TransformationNode
    {
        public WorkpieceTransformNode(Node parent, String id, TransformationMatrixManaged matrix)
            : base(parent, id, matrix)
        {
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
