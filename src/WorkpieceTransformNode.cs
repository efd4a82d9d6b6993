/*
 * Transformation node for a workpiece transform; the only thing it changes is visitor dispatch to
 * its own Visit overload.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class WorkpieceTransformNode : TransformationNode
    {
        public WorkpieceTransformNode(Node parent, string id, TransformationMatrixManaged matrix) : base(parent, id, matrix) { }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
