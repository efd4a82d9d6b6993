/*
 * Abstract base of the machine tree: each node has an id, a parent and an ordered child list, and
 * the public constructor appends the new node to its parent, so a tree is built by constructing
 * nodes top-down. The search helpers differ in scope: FindChildWithId and FindAll skip the node
 * itself, FindFirstOrDefault includes it, and FindParentOrDefault walks upward. Subclasses
 * implement AcceptVisitor for double dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V34;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.Node))]
    public abstract class Node
    {
        [DataMember]
        public string Id;

        [DataMember]
        public bool CanBeUsedInEditCoolisionChecking;

        /// <summary>
        /// The public constructor of each child adds to this list; outside code sees it read-only
        /// through Children.
        /// </summary>
        [DataMember]
        private readonly List<Node> children;

        /// <summary>
        /// Null for nodes built with the internal constructor, which is where FindParentOrDefault's
        /// upward walk stops.
        /// </summary>
        [DataMember]
        private readonly Node parent;

        public Node(Node parent, string id)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            this.parent = parent;
            Id = id;
            children = new List<Node>();
            CanBeUsedInEditCoolisionChecking = false;

            // Linking comes last, after both argument checks and field setup, so a failed check
            // never leaves a partly built child in the parent.
            parent.children.Add(this);
        }

        internal Node(string id)
        {
            children = new List<Node>();
            Id = id;
            CanBeUsedInEditCoolisionChecking = false;
        }

        public IEnumerable<Node> Children
        {
            get
            {
                return children;
            }
        }

        public Node Parent
        {
            get
            {
                return parent;
            }
        }

        /// <summary>
        /// Depth-first in child order: a child is tested, then its whole subtree, before the next
        /// sibling, and this node's own id is not tested. With duplicate ids the first hit wins, so
        /// a grandchild "y" under the first child is returned ahead of a second child also named
        /// "y".
        /// </summary>
        public Node FindChildWithId(string id)
        {
            foreach (var child in Children)
            {
                if (child.Id == id)
                    return child;

                var find = child.FindChildWithId(id);
                if (find != null)
                    return find;
            }
            return null;
        }

        /// <summary>
        /// Find all nodes that are of type <typeparamref name="T"/>.
        /// </summary>
        public IEnumerable<T> FindAll<T>() where T : Node
        {
            // Lazy, and ordered per node with direct children of type T first, then each child's
            // own results. For children A(T) and B, with D(T) under A and C(T) under B, it yields
            // A, D, C. This node itself is never included.
            return Children.OfType<T>().Concat(Children.SelectMany(child => child.FindAll<T>()));
        }

        public T FindFirst<T>() where T : Node
        {
            var n = FindFirstOrDefault<T>();
            if (n == null)
            {
                throw new InvalidOperationException("MachineTree does not contain a node of Type \"" + typeof(T).Name + "\".");
            }
            return n;
        }

        public T FindFirstOrDefault<T>() where T : Node
        {
            // Unlike FindChildWithId and FindAll, the search starts with this node, so calling it
            // on a T returns that node.
            var self = this as T;
            if (self != null)
            {
                return self;
            }
            foreach (var child in Children)
            {
                var first = child.FindFirstOrDefault<T>();
                if (first != null)
                {
                    return first;
                }
            }
            return null;
        }

        public T FindParent<T>() where T : Node
        {
            var n = FindParentOrDefault<T>();
            if (n == null)
            {
                throw new InvalidOperationException("Can't find parent of type " + typeof(T).Name);
            }

            return n;
        }

        public T FindParentOrDefault<T>() where T : Node
        {
            // Starts at the parent, not at this node, and returns the nearest matching ancestor,
            // or null once the root's null parent is reached.
            for (var parent = Parent; parent != null; parent = parent.Parent)
            {
                if (parent is T)
                {
                    return parent as T;
                }
            }

            return null;
        }

        /// <summary>
        /// Accept the visitor here
        /// </summary>
        public abstract void AcceptVisitor(INodeVisitor nodeVisitor);

        public override string ToString()
        {
            return GetType().Name + "(id: \"" + Id + "\")";
        }

        public string SubtreeToString()
        {
            return SubtreeToString(0);
        }

        /// <summary>
        /// Each line gets indent tabs and the caller adds one more, so a line at depth d &gt; 0
        /// carries d + 1 tabs: the root has 0, a child 2 and a grandchild 3.
        /// </summary>
        private string SubtreeToString(int indent)
        {
            var ret = ToString() + Environment.NewLine;
            for (var i = 0; i < indent; i++)
            {
                ret = "\t" + ret;
            }
            foreach (var node in children)
            {
                ret += "\t" + node.SubtreeToString(indent + 1);
            }
            return ret;
        }
    }
}
