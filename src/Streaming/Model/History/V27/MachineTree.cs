/*
 * Defines a serializable tree of machine nodes (axes, geometry, tools, transforms, magazine) and
 * named collision pairs, and converts such a tree into the V34 model. A node joins the tree in its
 * own constructor by adding itself to its parent's child list, so a tree is built top-down from
 * the RootNode that MachineTree creates. The Node search helpers walk that child list depth-first
 * or follow the parent chain upward. MachineTreeConverter copies a tree by walking the children
 * recursively, building one V34 node per V27 node under the already converted V34 parent, and
 * converts the collision pairs separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Runtime = System.Runtime.Serialization;
using System.Drawing;

namespace MeldeRix.Streaming.Model.History.V27
{
    /// <summary>
    /// An axis with a movement range, a start value and a current value along a direction; the
    /// constructor stores the values as given, with no check that MinValue is at most MaxValue or
    /// that Value lies in that range.
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class AxisNode : Node
    {
        public AxisNode(Node parent, string id, double minValue, double maxValue, double initialValue, double value,
            Vectorf direction)
            : base(parent, id)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            InitialValue = initialValue;
            Value = value;
            Direction = direction;
            // Always false after construction; a caller that needs true sets it afterwards, as the
            // converter does with an object initializer.
            IsBarFeedTranslationNode = false;
        }

        [Runtime.DataMember]
        public double MinValue;

        [Runtime.DataMember]
        public double MaxValue;

        [Runtime.DataMember]
        public double InitialValue;

        [Runtime.DataMember]
        public double Value;

        [Runtime.DataMember]
        public Vectorf Direction;

        [Runtime.DataMember]
        public bool IsBarFeedTranslationNode;
    }

    /// <summary>
    /// Refers to its nodes by their Id strings, not by node references; ToString joins them, so ids
    /// "a" and "b" give "a, b".
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class CollisionGroup
    {
        public CollisionGroup()
        {
            Nodes = new List<string>();
        }

        [Runtime.DataMember]
        public List<string> Nodes;

        #region Object Overrides

        public override string ToString()
        {
            return string.Join(", ", Nodes);
        }
        #endregion
    }

    /// <summary>
    /// Pairs two collision groups under a name; ToString returns only that Name.
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class CollisionPair
    {
        public CollisionPair(string name, CollisionGroup first, CollisionGroup second, bool readOnly)
        {
            Name = name;
            First = first;
            Second = second;
            ReadOnly = readOnly;
        }

        [Runtime.DataMember]
        public string Name { get; set; }

        [Runtime.DataMember]
        public CollisionGroup First { get; set; }

        [Runtime.DataMember]
        public CollisionGroup Second { get; set; }

        [Runtime.DataMember]
        public bool ReadOnly { get; set; }

        #region Object Overrides

        public override string ToString()
        {
            return Name;
        }
        #endregion
    }
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class FixtureNode : GeometryNode
    {
        public FixtureNode(Node parent, string id, Meshf mesh, Color color, bool enableSpinningSenseIndication)
            : base(parent, id, mesh, color, enableSpinningSenseIndication)
        {
        }
    }

    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class GeometryNode : Node
    {
        /// <summary>
        /// The Meshf argument is stored through an implicit conversion into the
        /// Serializable&lt;Meshf&gt; wrapper field.
        /// </summary>
        public GeometryNode(Node parent, string id, Meshf mesh, Color color, bool enableSpinningSenseIndication)
            : base(parent, id)
        {
            Mesh = mesh;
            Color = color;
            EnableSpinningSenseIndication = enableSpinningSenseIndication;
        }

        [Runtime.DataMember]
        public Serializable<Meshf> Mesh;

        [Runtime.DataMember]
        public Color Color;

        [Runtime.DataMember]
        public bool EnableSpinningSenseIndication;
    }
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    public class KeepPartPosition
    {
        [Runtime.DataMember]
        public Vectorf Position { get; set; }
        [Runtime.DataMember]
        public bool Always { get; set; }
    }
    /// <summary>
    /// Holds the machine name, the root of the node tree and the collision pairs; Root has a
    /// private setter, so outside code cannot replace the RootNode created in the constructor and
    /// can only add nodes beneath it.
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class MachineTree
    {
        public MachineTree()
        {
            Root = new RootNode();
            Collisions = new List<CollisionPair>();
        }

        [Runtime.DataMember]
        public string MachineName { get; set; }

        [Runtime.DataMember]
        public RootNode Root { get; private set; }

        [Runtime.DataMember]
        public List<CollisionPair> Collisions { get; set; }
    }

    public static class MachineTreeConverter
    {
        /// <summary>
        /// Recreates every descendant of node under the V34 node parent, depth-first: each child is
        /// converted, then its own children are converted under the new V34 child. node itself is
        /// not converted, so the caller passes matching roots, such as a V27 RootNode and a V34
        /// RootNode; a node with no children returns at once.
        /// </summary>
        public static void ConvertNodesChildren(Node node, V34.Node parent)
        {
            foreach (var child in node.Children)
            {
                V34.Node newChild;
                // Derived types come before their bases (RotationAxisNode before AxisNode, the
                // geometry subclasses before GeometryNode, WorkpieceTransformNode before
                // TransformationNode); C# rejects a case that an earlier, broader case already
                // covers, so this order is required.
                switch (child)
                {
                    case RotationAxisNode rotationAxisNode:
                        // The V34 constructor takes no bar-feed flag, so it is copied in the
                        // initializer; the AxisNode case below does the same.
                        newChild = new V34.RotationAxisNode(parent, rotationAxisNode.Id, rotationAxisNode.MinValue,
                            rotationAxisNode.MaxValue, rotationAxisNode.InitialValue, rotationAxisNode.Value,
                            rotationAxisNode.Direction, rotationAxisNode.RotationPoint)
                            {
                                IsBarFeedTranslationNode = rotationAxisNode.IsBarFeedTranslationNode
                            };
                        break;
                    case AxisNode axisNode:
                        newChild = new V34.AxisNode(parent, axisNode.Id, axisNode.MinValue, axisNode.MaxValue,
                            axisNode.InitialValue, axisNode.Value, axisNode.Direction)
                            {
                                IsBarFeedTranslationNode = axisNode.IsBarFeedTranslationNode
                            };
                        break;
                    case FixtureNode fixtureNode:
                        newChild = new V34.FixtureNode(parent, fixtureNode.Id, fixtureNode.Mesh,
                            fixtureNode.Color, fixtureNode.EnableSpinningSenseIndication);
                        break;
                    // StockNode keeps its own InitialStockColor and Precision;
                    // EnableSpinningSenseIndication is not passed because a StockNode always has
                    // it off.
                    case StockNode stockNode:
                        newChild = new V34.StockNode(parent, stockNode.Id, stockNode.Mesh,
                            stockNode.Color, stockNode.InitialStockColor, stockNode.Precision);
                        break;
                    case TailStockNode tailStockNode:
                        newChild = new V34.TailStockNode(parent, tailStockNode.Id, tailStockNode.Mesh,
                            tailStockNode.Color);
                        break;
                    case WorkpieceNode workpieceNode:
                        newChild = new V34.WorkpieceNode(parent, workpieceNode.Id, workpieceNode.AssociatedStockId,
                            workpieceNode.Mesh, workpieceNode.Color,
                            workpieceNode.EnableSpinningSenseIndication);
                        break;
                    case GeometryNode geometryNode:
                        newChild = new V34.GeometryNode(parent, geometryNode.Id, geometryNode.Mesh,
                            geometryNode.Color,
                            geometryNode.EnableSpinningSenseIndication);
                        break;
                    // The cast requires the converted parent to be a V34.MagazineNode, so a
                    // HeadNode must sit directly under a MagazineNode or an InvalidCastException
                    // is thrown.
                    case HeadNode headNode:
                        newChild = new V34.HeadNode((V34.MagazineNode) parent, headNode.Id);
                        break;
                    // The V34 constructor takes no id, so the V27 Id is not copied; the cast
                    // requires the converted parent to be a V34.RootNode.
                    case MagazineNode _:
                        newChild = new V34.MagazineNode((V34.RootNode) parent);
                        break;
                    case ToolNode toolNode:
                        newChild = new V34.ToolNode(parent, toolNode.Id,
                            toolNode.NoneCuttingColor,
                            toolNode.CuttingColor, toolNode.ArborColor, toolNode.HolderColor);
                        break;
                    case WorkpieceTransformNode workpieceTransformNode:
                        newChild = new V34.WorkpieceTransformNode(parent, workpieceTransformNode.Id,
                            workpieceTransformNode.Matrix);
                        break;
                    case TransformationNode transformationNode:
                        newChild = new V34.TransformationNode(parent, transformationNode.Id,
                            transformationNode.Matrix);
                        break;
                    // Any node type without a case here, including a RootNode met as a child,
                    // stops the whole conversion with NotSupportedException.
                    default:
                        throw new NotSupportedException("Unsupported node type " + child.GetType().Name);
                }

                ConvertNodesChildren(child, newChild);
            }
        }

        /// <summary>
        /// Converts the pairs in order, one V34 pair each; an empty list gives an empty list and a
        /// null list makes Select throw ArgumentNullException.
        /// </summary>
        public static List<V34.CollisionPair> ConvertCollisionPairs(List<CollisionPair> collisions)
        {
            return collisions.Select(x => ConvertCollisionPair(x)).ToList();
        }

        static V34.CollisionPair ConvertCollisionPair(CollisionPair collisionPair)
        {
            // Each new CollisionGroup receives the same List<string> instance as the source group,
            // not a copy, so later changes to either list show in both; a null First or Second
            // throws NullReferenceException.
            return new V34.CollisionPair(collisionPair.Name,
                new V34.CollisionGroup() { Nodes = collisionPair.First.Nodes },
                new V34.CollisionGroup() { Nodes = collisionPair.Second.Nodes },
                collisionPair.ReadOnly);
        }
    }

    /// <summary>
    /// The tool magazine of a tree: always a direct child of a RootNode, always with Id "magazine",
    /// and at most one per root.
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class MagazineNode : Node
    {
        /// <summary>
        /// The constructor adds this node to the root before this check runs, so a count of 2 means
        /// this node is the second magazine.
        /// </summary>
        public MagazineNode(RootNode parent) : base(EnsureNoMagazine(parent), "magazine")
        {
            if (parent.Children.OfType<MagazineNode>().Count() >= 2)
            {
                throw new InvalidOperationException("RootNode may only contain one MagazineNode");
            }
        }

        /// <summary>
        /// Runs as the base-constructor argument, before the Node constructor adds this node to
        /// parent, so an existing magazine is rejected before the tree changes; a null parent is
        /// passed through so that the Node constructor throws ArgumentNullException.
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
    /// <summary>
    /// Base of every tree node: holds the Id, the parent reference and the child list, exposed
    /// read-only through Parent and Children.
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public abstract class Node
    {
        /// <summary>
        /// Appends the new node to parent's children, so constructing a node is how it is placed in
        /// the tree and siblings keep creation order; a null parent or id throws
        /// ArgumentNullException before anything is added.
        /// </summary>
        public Node(Node parent, string id)
        {
            this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
            Id = id ?? throw new ArgumentNullException(nameof(id));
            children = new List<Node>();
            CanBeUsedInEditCoolisionChecking = false;
            parent.children.Add(this);
        }

        /// <summary>
        /// Used by RootNode: there is no parent, so Parent stays null, which ends the upward walk
        /// in FindParentOrDefault; id is not null-checked here.
        /// </summary>
        internal Node(string id)
        {
            this.children = new List<Node>();
            Id = id;
            CanBeUsedInEditCoolisionChecking = false;
        }

        [Runtime.DataMember]
        public string Id;

        [Runtime.DataMember]
        public bool CanBeUsedInEditCoolisionChecking;

        /// <summary>
        /// Only the Node constructor adds entries; nothing in this class removes or re-parents a
        /// node.
        /// </summary>
        [Runtime.DataMember]
        readonly List<Node> children;

        [Runtime.DataMember]
        readonly Node parent;
        public IEnumerable<Node> Children
        {
            get { return children; }
        }

        public Node Parent
        {
            get { return parent; }
        }

        /// <summary>
        /// Searches depth-first in pre-order, excluding this node itself: each child is tested,
        /// then its subtree, before the next sibling. With duplicate ids the first one met in that
        /// order wins; null means no match.
        /// </summary>
        public Node FindChildWithId(string id)
        {
            foreach (var child in Children)
            {
                if (child.Id == id)
                    return child;

                var subChild = child.FindChildWithId(id);
                if (subChild != null)
                    return subChild;
            }

            return null;
        }

        /// <summary>
        /// Yields matching direct children first, then the matches from each child's subtree in
        /// child order, never this node itself. Concat and SelectMany are deferred, so the tree is
        /// walked again each time the result is enumerated.
        /// </summary>
        public IEnumerable<T> FindAll<T>() where T : Node
        {
            return Children.OfType<T>().Concat(Children.SelectMany(child => child.FindAll<T>()));
        }

        /// <summary>
        /// Same search as FindFirstOrDefault, but throws InvalidOperationException when nothing
        /// matches.
        /// </summary>
        public T FindFirst<T>() where T : Node
        {
            var node = FindFirstOrDefault<T>();
            if (node == null)
                throw new InvalidOperationException("MachineTree does not contain a node of Type \"" + typeof(T).Name + "\".");
            return node;
        }

        public T FindFirstOrDefault<T>() where T : Node
        {
            // Unlike FindAll and FindChildWithId, this node itself is tested first, so
            // FindFirstOrDefault<Node>() on any node returns that node.
            if (this is T typed)
            {
                return typed;
            }

            foreach (var child in Children)
            {
                var result = child.FindFirstOrDefault<T>();
                if (result != null)
                    return result;
            }

            return default(T);
        }

        public T FindParent<T>() where T : Node
        {
            var parentNode = FindParentOrDefault<T>();
            if (parentNode == null)
                throw new InvalidOperationException("Can't find parent of type " + typeof(T).Name);
            return parentNode;
        }

        /// <summary>
        /// Starts at Parent, so this node itself is never returned; the walk stops at the root,
        /// whose Parent is null.
        /// </summary>
        public T FindParentOrDefault<T>() where T : Node
        {
            for (Node n = Parent; n != null; n = n.Parent)
            {
                if (n is T)
                    return n as T;
            }
            return default(T);
        }

        public override string ToString()
        {
            return GetType().Name + "(id: \"" + Id + "\")";
        }

        public string SubtreeToString()
        {
            return SubtreeToString(0);
        }

        /// <summary>
        /// Each call prefixes its own line with indent tabs and the caller adds one more tab, but
        /// only before the first line of the returned block. Trace for root, child C, grandchild G:
        /// "root" has no tab, C gets 1+1 = 2 tabs, G gets its 2 plus C's loop tab = 3.
        /// </summary>
        string SubtreeToString(int indent)
        {
            var indentedString = ToString() + Environment.NewLine;
            for (var i = 0; i < indent; i++)
                indentedString = "\t" + indentedString;

            foreach (var child in children)
                indentedString += "\t" + child.SubtreeToString(indent + 1);

            return indentedString;
        }
    }

    /// <summary>
    /// Tree root with Id "root" and no parent; MachineTree creates one in its constructor.
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class RootNode : Node
    {
        public RootNode() : base("root")
        {
        }
    }
    /// <summary>
    /// An axis that also carries the point it rotates about, on top of the AxisNode range, values
    /// and direction.
    /// </summary>
    [Runtime.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
    [Serializable]
    public class RotationAxisNode : AxisNode
    {
        public RotationAxisNode(Node parent, string id, double minValue, double maxValue, double initialValue,
            double value, Vectorf direction, Vectorf rotationPoint)
            : base(parent, id, minValue, maxValue, initialValue, value, direction)
        {
            RotationPoint = rotationPoint;
        }

        [Runtime.DataMember]
        public Vectorf RotationPoint;
    }
}
