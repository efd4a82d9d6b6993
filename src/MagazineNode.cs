using System;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// Child of the root with the fixed id "magazine".
    /// </summary>
    [Serializable]
    public class MagazineNode : Node
    {
        public MagazineNode(RootNode parent) : base(parent, "magazine")
        {
            // The base constructor has already added this node, so a count of two means a second
            // magazine; the new node stays attached even when the throw happens.
            if (parent.Children.OfType<MagazineNode>().Count() >= 2)
            {
                throw new InvalidOperationException("RootNode may only contain one MagazineNode");
            }
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }
    }
}
