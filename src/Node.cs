/*
 * Abstract base of the machine tree: each node has a string id, a parent and an ordered child
 * list, and the public constructor links the new node into its parent's children, so creating a
 * node is how the tree grows. A parentless internal constructor serves the root. Search helpers
 * either walk the subtree depth first or climb the parent chain, and AcceptVisitor lets each
 * subclass dispatch to its own Visit overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    [Serializable]
    public abstract class Node
    {
        /// <summary>
        /// Both arguments are required; the parent link and the child entry are set together, and
        /// no member shown here removes or re-parents a node.
        /// </summary>
        public Node(Node parent, string id)
        {
            this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
            Id = id ?? throw new ArgumentNullException(nameof(id));
            this.children = new List<Node>();
            CanBeUsedInEditCoolisionChecking = false;

            parent.children.Add(this);
        }

        /// <summary>
        /// Leaves parent null and does not check id for null; FindParentOrDefault stops climbing at
        /// a node like this.
        /// </summary>
        internal Node(string id)
        {
            this.children = new List<Node>();
            Id = id;
            CanBeUsedInEditCoolisionChecking = false;
        }

        /// <summary>
        /// Exposes the live list, so adding a child under this node while its children are being
        /// enumerated makes the enumeration throw.
        /// </summary>
        public IEnumerable<Node> Children => this.children;

        public Node Parent => this.parent;

        /// <summary>
        /// Searches descendants only, not this node, in pre-order: each child is tested, then its
        /// whole subtree is searched before the next sibling. Nothing keeps ids unique, so the
        /// first match in that order wins; returns null if nothing matches.
        /// </summary>
        public Node FindChildWithId(string id)
        {
            foreach (var node in Children)
            {
                if (node.Id == id)
                {
                    return node;
                }

                var result = node.FindChildWithId(id);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields this node's direct children of type T first, then the results of recursing
        /// into each child, and never this node itself; for children A and B of type T where A has
        /// a T child A1, the order is A, B, A1.
        /// </summary>
        public IEnumerable<T> FindAll<T>() where T : Node
        {
            return Children.OfType<T>().Concat(Children.SelectMany(child => child.FindAll<T>()));
        }

        /// <summary>
        /// Throws InvalidOperationException instead of returning null when nothing matches.
        /// </summary>
        public T FindFirst<T>() where T : Node
        {
            var result = FindFirstOrDefault<T>();
            if (result is null)
            {
                throw new InvalidOperationException($"MachineTree does not contain a node of Type \"{typeof(T).Name}\".");
            }
            return result;
        }


        /// <summary>
        /// Tries to find a node that is castable to T, searching the node itself and all its children (depth first)
        /// Returns null if no matching node found
        /// </summary>
        public T FindFirstOrDefault<T>() where T : Node
        {
            // Unlike FindChildWithId and FindAll, this includes the node itself, so calling it on
            // a T returns that node.
            if (this is T t)
            {
                return t;
            }

            foreach (var child in Children)
            {
                T result = child.FindFirstOrDefault<T>();
                if (result is not null)
                {
                    return result;
                }
            }

            return default;
        }


        /// <summary>
        /// Finds a parent node that is castable to T
        /// </summary>
        public T FindParent<T>() where T : Node
        {
            T t = this.FindParentOrDefault<T>();

            if (t is null)
            {
                throw new InvalidOperationException($"Can't find parent of type {typeof(T).Name}");
            }

            return t;
        }

        /// <summary>
        /// Tries to find the closest (upwards) parent node that is castable to T
        /// Returns null if no matching node found
        /// </summary>
        public T FindParentOrDefault<T>() where T : Node
        {
            // Starts at Parent, so the node itself is never returned even if it is a T; the loop
            // ends after the root, whose Parent is null.
            for (var parent = Parent; parent != null; parent = parent.Parent)
            {
                if (parent is T)
                {
                    return parent as T;
                }
            }

            return default;
        }

        public abstract void AcceptVisitor(INodeVisitor nodeVisitor);

        /// <summary>
        /// Public and writable; nothing in this class keeps ids unique among siblings or across the
        /// tree.
        /// </summary>
        public string Id;
        public bool CanBeUsedInEditCoolisionChecking;

        public override string ToString()
        {
            return $"{GetType().Name}(id: \"{Id}\")";
        }
        public string SubtreeToString()
        {
            return SubtreeToString(0);
        }

        /// <summary>
        /// Each node line gets its own indent in tabs, and the parent's loop adds one more tab in
        /// front of each child's block; so the root line has no tabs, its children two and its
        /// grandchildren three.
        /// </summary>
        private string SubtreeToString(int indent)
        {
            var result = ToString() + Environment.NewLine;

            // indent itself:
            for (int i = 0; i < indent; i++)
            {
                result = "\t" + result;
            }

            foreach (var child in children)
            {
                result += "\t" + child.SubtreeToString(indent + 1);
            }

            return result;
        }

        private readonly List<Node> children;
        private readonly Node parent;
    }
}
