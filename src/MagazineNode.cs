/*
 * Tool-magazine node that can only sit directly under a RootNode, always with the id "magazine",
 * and at most once per root. The rule is checked twice: by EnsureNoMagazine before the base
 * constructor attaches the node, and by a count afterwards.
 */
using System;
using System.Linq;

namespace MeldeRix
{
    [Serializable]
    public class MagazineNode : Node
    {
        public MagazineNode(RootNode parent) : base(EnsureNoMagazine(parent), "magazine")
        {
            // The base constructor has already added this node, so a count of two means a second
            // magazine.
            if (parent.Children.OfType<MagazineNode>().Count() >= 2)
            {
                throw new InvalidOperationException("RootNode may only contain one MagazineNode");
            }
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }

        /// <summary>
        /// Runs as the base-constructor argument, so a duplicate is rejected before Node adds the
        /// new node to the parent's children; a null parent passes through here and then fails with
        /// ArgumentNullException in Node.
        /// </summary>
        private static RootNode EnsureNoMagazine(RootNode parent)
        {
            if (parent != null && parent.Children.OfType<MagazineNode>().Any())
            {
                throw new InvalidOperationException("RootNode may only contain one MagazineNode");
            }
            return parent;
        }
    }
}
