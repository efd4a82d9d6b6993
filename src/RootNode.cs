/*
 * Parentless tree root with the fixed id "root", built through Node's internal constructor.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class RootNode : Node
    {
        public RootNode() : base("root") { }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
