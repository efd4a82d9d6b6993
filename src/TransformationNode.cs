/*
 * Tree node holding a transformation matrix in a Serializable wrapper; WorkpieceTransformNode
 * derives from it and reuses its constructor.
 */
using MeldeRix.Util;
using System;

namespace MeldeRix
{
    [Serializable]
    public class TransformationNode : Node
    {
        public Serializable<TransformationMatrixManaged> Matrix;

        public TransformationNode(Node parent, string id, TransformationMatrixManaged matrix) : base(parent, id) { Matrix = matrix; }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
