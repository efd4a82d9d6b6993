/*
 * A node with the fixed id "magazine" that may sit under a RootNode at most once; creating a
 * second one under the same root throws InvalidOperationException.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V34;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.MagazineNode))]
    public class MagazineNode : Node
    {
        /// <summary>
        /// EnsureNoMagazine runs before the base constructor, so a duplicate is refused before this
        /// node joins the parent's children; a null parent passes through and the base then throws
        /// ArgumentNullException.
        /// </summary>
        public MagazineNode(RootNode parent)
            : base(EnsureNoMagazine(parent), "magazine")
        {
            // By now the base constructor has added this node, so a count of 1 is normal and 2 or
            // more means another magazine is present.
            if (parent.Children.OfType<MagazineNode>().Count() >= 2)
            {
                throw new InvalidOperationException("RootNode may only contain one MagazineNode");
            }
        }

        public override void AcceptVisitor(INodeVisitor nodeVisitor)
        {
            nodeVisitor.Visit(this);
        }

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
