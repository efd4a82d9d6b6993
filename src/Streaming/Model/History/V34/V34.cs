/*
 * Models the V34 machine tree and converts it into the current model tree. Every non-root node
 * adds itself to its parent's children in the Node constructor, so a tree is built only by
 * constructing parents before children, and the children lists are the one shared structure.
 * MachineTree.ConvertFrom fills a V34 tree from a V27 tree with the V27 converter.
 * MachineTreeConverter walks a V34 tree depth first and rebuilds each node as the matching
 * current-model node, and it turns collision pairs into current pairs that share their id lists.
 * The adapter receives a V34 tree and upgrades it with ForwardConverter before the base call.
 */
using MeldeRix.Streaming.Model.History.V27;
using MeldeRix.Streaming.Model.History.V34;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History
{
    namespace V34
    {
        /// <summary>
        /// Axis of the V34 machine tree; IsBarFeedTranslationNode is new relative to V27 and starts
        /// false.
        /// </summary>
        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.AxisNode))]
        public class AxisNode : Node
        {
            /// <summary>
            /// The constructor stores these four limits and positions as given; nothing here checks
            /// that Value or InitialValue lie between MinValue and MaxValue.
            /// </summary>
            [DataMember]
            public double MinValue;
            [DataMember]
            public double MaxValue;
            [DataMember]
            public double InitialValue;
            [DataMember]
            public double Value;
            [DataMember]
            public Vectorf Direction;
            /// <summary>
            /// MachineTreeConverter copies this flag onto the converted axis with an object
            /// initializer, so it survives conversion for both plain and rotation axes.
            /// </summary>
            [DataMember]
            public bool IsBarFeedTranslationNode;

            /// <summary>
            /// The base constructor adds this node to the parent's children before the axis values
            /// below are set.
            /// </summary>
            public AxisNode(Node parent, String id, double minValue, double maxValue, double initialValue, double value, Vectorf direction)
                : base(parent, id)
            {
                MinValue = minValue;
                MaxValue = maxValue;
                InitialValue = initialValue;
                Value = value;
                Direction = direction;
                IsBarFeedTranslationNode = false;
            }
        }

        /// <summary>
        /// List of node ids that take part in one side of a collision check.
        /// </summary>
        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.CollisionGroup))]
        public class CollisionGroup
        {
            /// <summary>
            /// Holds node ids, not node references, so a group survives tree conversion unchanged.
            /// </summary>
            [DataMember]
            public List<String> Nodes;

            /// <summary>
            /// With an empty list, ToString returns an empty string until ids are added.
            /// </summary>
            public CollisionGroup()
            {
                Nodes = new List<string>();
            }

            public override string ToString()
            {
                // Gives "a, b" for nodes a and b, and an empty string when there are none.
                return String.Join(", ", Nodes);
            }
        }

        /// <summary>
        /// Named pair of node groups checked against each other.
        /// </summary>
        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.CollisionPair))]
        public class CollisionPair
        {
            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public CollisionGroup First { get; set; }

            [DataMember]
            public CollisionGroup Second { get; set; }

            /// <summary>
            /// Stored as given and passed unchanged to the converted pair by ConvertCollisionPair.
            /// </summary>
            [DataMember]
            public bool ReadOnly { get; set; }

            /// <summary>
            /// The groups are kept by reference and not checked for null; a null group fails only
            /// later, when ConvertCollisionPair reads its Nodes.
            /// </summary>
            public CollisionPair(String name, CollisionGroup first, CollisionGroup second, Boolean readOnly)
            {
                Name = name;
                First = first;
                Second = second;
                ReadOnly = readOnly;
            }

            /// <summary>
            /// Returns Name as is, so a pair built with a null name shows as null.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Adds no data of its own; it exists so the converter can tell fixtures from plain
        /// geometry, and its type test runs before the GeometryNode test.
        /// </summary>
        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.FixtureNode))]
        public class FixtureNode : GeometryNode
        {
            public FixtureNode(Node parent, string id, Meshf mesh, Color color, Boolean enableSpinningSenseIndication)
                : base(parent, id, mesh, color, enableSpinningSenseIndication)
            {
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.GeometryNode))]
        public class GeometryNode : Node
        {
            /// <summary>
            /// The constructor's Meshf argument is stored through a conversion to the serializable
            /// wrapper.
            /// </summary>
            [DataMember] public Serializable<Meshf> Mesh;
            [DataMember] public Color Color;
            [DataMember]
            public Boolean EnableSpinningSenseIndication;

            /// <summary>
            /// Fixture and workpiece pass the spinning-sense flag through; stock and tail stock
            /// always pass false.
            /// </summary>
            public GeometryNode(Node parent, string id, Meshf mesh, Color color, Boolean enableSpinningSenseIndication)
                : base(parent, id)
            {
                Mesh = mesh;
                Color = color;
                EnableSpinningSenseIndication = enableSpinningSenseIndication;
            }
        }

        /// <summary>
        /// V34 machine tree, built from the V27 tree through ConvertFrom.
        /// </summary>
        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(MeldeRix.Streaming.Model.History.V27.MachineTree))]
        public class MachineTree : IConvertibleFrom<MeldeRix.Streaming.Model.History.V27.MachineTree>
        {
            [DataMember]
            public String MachineName { get; set; }

            /// <summary>
            /// Only the constructor and ConvertFrom replace the root, so callers cannot swap it
            /// from outside.
            /// </summary>
            [DataMember]
            public RootNode Root { get; private set; }

            [DataMember]
            public List<CollisionPair> Collisions { get; set; }

            public MachineTree()
            {
                // Root and Collisions are never null after construction.
                Root = new RootNode();
                Collisions = new List<CollisionPair>();
            }

            /// <summary>
            /// A null source throws NullReferenceException at the first read; the existing
            /// Collisions list is replaced, not merged.
            /// </summary>
            public void ConvertFrom(MeldeRix.Streaming.Model.History.V27.MachineTree source)
            {
                MachineName = source.MachineName;
                // A fresh root is made so that ConvertFrom does not keep nodes already attached to
                // this tree.
                Root = new RootNode();
                // The V27 converter is used here, while SetIOFMachineDefinition relies on
                // ForwardConverter for later steps.
                V27.MachineTreeConverter.ConvertNodesChildren(source.Root, Root);
                Collisions = V27.MachineTreeConverter.ConvertCollisionPairs(source.Collisions);
            }
        }

        /// <summary>
        /// Converts a V34 tree into the current model tree by walking it depth first.
        /// </summary>
        public static class MachineTreeConverter
        {
            /// <summary>
            /// Each converted child attaches itself to parent through its constructor, which is how
            /// the new tree is built.
            /// </summary>
            public static void ConvertNodesChildren(Node node, MeldeRix.Streaming.Model.MachineTree.Node parent)
            {
                // A node with no children ends the recursion here; each child becomes one new node
                // under parent, in the same child order.
                foreach (Node child in node.Children)
                {
                    // Every branch below either assigns this or throws, so the recursive call
                    // never receives null as its parent.
                    MeldeRix.Streaming.Model.MachineTree.Node convertedNode = null;

                    // Subclasses are tested before their base types (RotationAxisNode before
                    // AxisNode; Fixture, Stock, TailStock and Workpiece before GeometryNode;
                    // WorkpieceTransform before Transformation). Reordering these tests would turn
                    // subclass nodes into their base type.
                    RotationAxisNode rotationAxisNode = child as RotationAxisNode;
                    if (rotationAxisNode != null)
                    {
                        // The rotation point is the only value a rotation axis carries beyond a
                        // plain axis.
                        convertedNode = new MeldeRix.Streaming.Model.MachineTree.RotationAxisNode(parent, rotationAxisNode.Id, rotationAxisNode.MinValue, rotationAxisNode.MaxValue, rotationAxisNode.InitialValue, rotationAxisNode.Value, rotationAxisNode.Direction, rotationAxisNode.RotationPoint) { IsBarFeedTranslationNode = rotationAxisNode.IsBarFeedTranslationNode};
                    }
                    else
                    {
                        AxisNode axisNode = child as AxisNode;
                        if (axisNode != null)
                        {
                            convertedNode = new MeldeRix.Streaming.Model.MachineTree.AxisNode(parent, axisNode.Id, axisNode.MinValue, axisNode.MaxValue, axisNode.InitialValue, axisNode.Value, axisNode.Direction) { IsBarFeedTranslationNode = axisNode.IsBarFeedTranslationNode};
                        }
                        else
                        {
                            FixtureNode fixtureNode = child as FixtureNode;
                            if (fixtureNode != null)
                            {
                                // The fixture keeps its spinning-sense flag, unlike stock and tail
                                // stock.
                                convertedNode = new MeldeRix.Streaming.Model.MachineTree.FixtureNode(parent, fixtureNode.Id, fixtureNode.Mesh, fixtureNode.Color, fixtureNode.EnableSpinningSenseIndication);
                            }
                            else
                            {
                                StockNode stockNode = child as StockNode;
                                if (stockNode != null)
                                {
                                    // The current StockNode has two extra values that V34 lacks;
                                    // they get 0 and an empty string.
                                    convertedNode = new MeldeRix.Streaming.Model.MachineTree.StockNode(parent, stockNode.Id, stockNode.Mesh, stockNode.Color, stockNode.InitialStockColor, stockNode.Precision, 0f, "");
                                }
                                else
                                {
                                    TailStockNode tailStockNode = child as TailStockNode;
                                    if (tailStockNode != null)
                                    {
                                        // Only mesh and color are passed; the converted tail stock
                                        // gets no spinning-sense value from here.
                                        convertedNode = new MeldeRix.Streaming.Model.MachineTree.TailStockNode(parent, tailStockNode.Id, tailStockNode.Mesh, tailStockNode.Color);
                                    }
                                    else
                                    {
                                        WorkpieceNode workpieceNode = child as WorkpieceNode;
                                        if (workpieceNode != null)
                                        {
                                            // The trailing empty string and 0f fill two values the
                                            // V34 workpiece lacks; their order is string then
                                            // float, the reverse of the StockNode call.
                                            convertedNode = new MeldeRix.Streaming.Model.MachineTree.WorkpieceNode(parent, workpieceNode.Id, workpieceNode.AssociatedStockId, workpieceNode.Mesh, workpieceNode.Color, workpieceNode.EnableSpinningSenseIndication, "", 0f);
                                        }
                                        else
                                        {
                                            GeometryNode geometryNode = child as GeometryNode;
                                            if (geometryNode != null)
                                            {
                                                // Reached only by geometry nodes that matched none
                                                // of the fixture, stock, tail stock or workpiece
                                                // tests.
                                                convertedNode = new MeldeRix.Streaming.Model.MachineTree.GeometryNode(parent, geometryNode.Id, geometryNode.Mesh, geometryNode.Color, geometryNode.EnableSpinningSenseIndication);
                                            }
                                            else
                                            {
                                                HeadNode headNode = child as HeadNode;
                                                if (headNode != null)
                                                {
                                                    // The casts throw InvalidCastException unless a head
                                                    // sits under a magazine and a magazine sits directly
                                                    // under the root.
                                                    convertedNode = new MeldeRix.Streaming.Model.MachineTree.HeadNode((MeldeRix.Streaming.Model.MachineTree.MagazineNode)parent, headNode.Id);
                                                }
                                                else
                                                {
                                                    MagazineNode magazineNode = child as MagazineNode;
                                                    if (magazineNode != null)
                                                    {
                                                        // The model magazine takes no id, which matches V34,
                                                        // where every magazine's id is "magazine".
                                                        convertedNode = new MeldeRix.Streaming.Model.MachineTree.MagazineNode((MeldeRix.Streaming.Model.MachineTree.RootNode)parent);
                                                    }
                                                    else
                                                    {
                                                        ToolNode toolNode = child as ToolNode;
                                                        if (toolNode != null)
                                                        {
                                                            // WelrivikToolName is not a data member, so it is not
                                                            // carried across; the name and number arguments get
                                                            // an empty string and 0.
                                                            convertedNode = new MeldeRix.Streaming.Model.MachineTree.ToolNode(parent, toolNode.Id, toolNode.NoneCuttingColor, toolNode.CuttingColor, toolNode.ArborColor, toolNode.HolderColor, "", 0f);
                                                        }
                                                        else
                                                        {
                                                            WorkpieceTransformNode workpieceTransformNode = child as WorkpieceTransformNode;
                                                            if (workpieceTransformNode != null)
                                                            {
                                                                // The matrix is passed as the wrapper value held by
                                                                // the V34 node.
                                                                convertedNode = new MeldeRix.Streaming.Model.MachineTree.WorkpieceTransformNode(parent, workpieceTransformNode.Id, workpieceTransformNode.Matrix);
                                                            }
                                                            else
                                                            {
                                                                // Any child type not tested above, such as a
                                                                // RootNode placed below another node, ends in
                                                                // NotImplementedException and stops the whole
                                                                // conversion.
                                                                TransformationNode transformationNode = child as TransformationNode;
                                                                if (transformationNode != null)
                                                                { 
                                                                    convertedNode = new MeldeRix.Streaming.Model.MachineTree.TransformationNode(parent, transformationNode.Id, transformationNode.Matrix);
                                                                }
                                                                else
                                                                {
                                                                    //Unknown type
                                                                    throw new NotImplementedException();
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Recursion happens after the node is created, so children always attach to
                    // the converted node.
                    ConvertNodesChildren(child, convertedNode);
                }
            }

            /// <summary>
            /// Pairs keep their input order; an empty list gives an empty list.
            /// </summary>
            public static List<MeldeRix.Streaming.Model.MachineTree.CollisionPair> ConvertCollisionPairs(List<CollisionPair> collisions)
            {
                // Throws if collisions is null; a null First or Second group fails in
                // ConvertCollisionPair.
                return collisions.Select(x => ConvertCollisionPair(x)).ToList();
            }

            /// <summary>
            /// Name and ReadOnly are copied; each group is a new current-model object holding the
            /// same id list.
            /// </summary>
            private static MeldeRix.Streaming.Model.MachineTree.CollisionPair ConvertCollisionPair(CollisionPair collisionPair)
            {
                // The node id lists are shared, not copied, between the source and the converted
                // groups.
                return new MeldeRix.Streaming.Model.MachineTree.CollisionPair(collisionPair.Name, new MeldeRix.Streaming.Model.MachineTree.CollisionGroup() {Nodes = collisionPair.First.Nodes}, new MeldeRix.Streaming.Model.MachineTree.CollisionGroup() { Nodes = collisionPair.Second.Nodes}, collisionPair.ReadOnly);
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.MagazineNode))]
        public class MagazineNode : Node
        {
            /// <summary>
            /// EnsureNoMagazine runs before the base constructor, so a root that already has a
            /// magazine is rejected before this node joins it.
            /// </summary>
            public MagazineNode(RootNode parent)
                : base(EnsureNoMagazine(parent), "magazine")
            {
                // The base constructor has already added this node to the root, so a count of 2
                // means a second magazine.
                if (parent.Children.OfType<MagazineNode>().Count() >= 2)
                {
                    throw new InvalidOperationException("RootNode may only contain one MagazineNode");
                }
            }

            /// <summary>
            /// Returns parent unchanged so it can feed the base constructor call in the
            /// initializer.
            /// </summary>
            private static RootNode EnsureNoMagazine(RootNode parent)
            {
                // A null parent passes this check and then fails in the base constructor with
                // ArgumentNullException.
                if (parent != null && parent.Children.OfType<MagazineNode>().Any())
                {
                    throw new InvalidOperationException("RootNode may only contain one MagazineNode");
                }
                return parent;
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.Node))]
        public abstract class Node
        {
            /// <summary>
            /// Compared with == in FindChildWithId, so matching is ordinal and case-sensitive.
            /// </summary>
            [DataMember]
            public String Id;
            /// <summary>
            /// Both constructors set this to false.
            /// </summary>
            [DataMember]
            public Boolean CanBeUsedInEditCoolisionChecking;
            /// <summary>
            /// Filled only by the public constructor of each child; nothing here removes nodes.
            /// </summary>
            [DataMember]
            readonly List<Node> children;
            /// <summary>
            /// Null only for nodes made by the internal constructor, which is what ends the upward
            /// walk in FindParentOrDefault.
            /// </summary>
            [DataMember]
            readonly Node parent;

            /// <summary>
            /// The parent's children list is reached directly through the private field, which C#
            /// allows within the same class.
            /// </summary>
            public Node(Node parent, String id)
            {
                // Every node except the root needs a parent and an id. A node adds itself to its
                // parent's children, so the tree is built by construction alone.
                this.parent = parent ?? throw new ArgumentNullException("parent");
                Id = id ?? throw new ArgumentNullException("id");
                children = new List<Node>();
                CanBeUsedInEditCoolisionChecking = false;
                // The node joins its parent before any subclass constructor body runs, so the
                // parent briefly holds a node whose own fields are not yet set.
                parent.children.Add(this);
            }

            /// <summary>
            /// Used only for the root, which has no parent and accepts a null id.
            /// </summary>
            internal Node(String id)
            {
                // parent is left null here.
                this.children = new List<Node>();
                Id = id;
                CanBeUsedInEditCoolisionChecking = false;
            }

            /// <summary>
            /// Exposes the live list; building a child of this node while enumerating Children
            /// changes the list and makes the enumeration throw InvalidOperationException.
            /// </summary>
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
            /// Depth-first search below this node; this node itself is never matched. It returns
            /// the first match in child order, or null.
            /// </summary>
            public Node FindChildWithId(String id)
            {
                foreach (var child in Children)
                {
                    // A direct match at this level is returned before the child's own subtree is
                    // searched.
                    if (child.Id == id)
                    {
                        return child;
                    }
                    var recursiveFind = child.FindChildWithId(id);
                    if (recursiveFind != null)
                    {
                        return recursiveFind;
                    }
                }
                return null;
            }

            public IEnumerable<T> FindAll<T>() where T : Node
            {
                // Lists all descendants of type T, level by level per subtree, without including
                // this node itself.
                return Children.OfType<T>().Concat(Children.SelectMany(child => child.FindAll<T>()));
            }

            /// <summary>
            /// Same search as FindFirstOrDefault, but a missing node throws
            /// InvalidOperationException naming the type.
            /// </summary>
            public T FindFirst<T>() where T : Node
            {
                T child = FindFirstOrDefault<T>();

                if (child == null)
                {
                    throw new InvalidOperationException("MachineTree does not contain a node of Type \"" + typeof(T).Name + "\".");
                }

                return child;
            }

            /// <summary>
            /// Unlike FindChildWithId, this checks this node first, then searches children depth
            /// first.
            /// </summary>
            public T FindFirstOrDefault<T>() where T : Node
            {
                // Because this node is tested first, calling it on a node that is already a T
                // returns that node.
                T me = this as T;
                if (me != null)
                {
                    return me;
                }

                foreach (var child in children)
                {
                    T childT = child.FindFirstOrDefault<T>();
                    if (childT != null)
                    {
                        return childT;
                    }
                }

                // T is a class, so this is null.
                return default(T);
            }

            /// <summary>
            /// Throws InvalidOperationException when no ancestor is a T; this node itself never
            /// counts.
            /// </summary>
            public T FindParent<T>() where T : Node
            {
                T parentT = FindParentOrDefault<T>();
                if (parentT == null)
                {
                    throw new InvalidOperationException("Can't find parent of type " + typeof(T).Name);
                }
                return parentT;
            }

            public T FindParentOrDefault<T>() where T : Node
            {
                // Starts at the parent, so this node itself is never returned, even when it is a
                // T.
                Node nodeController = parent;

                while (nodeController != null)
                {
                    if (nodeController is T)
                    {
                        return nodeController as T;
                    }
                    nodeController = nodeController.Parent;
                }
                return default(T);
            }

            public override String ToString()
            {
                // An axis with id "x" gives AxisNode(id: "x"); a null id gives AxisNode(id: "").
                return GetType().Name + "(id: \"" + Id + "\")";
            }

            public String SubtreeToString()
            {
                // The starting node is printed with no leading tab.
                return SubtreeToString(0);
            }
            /// <summary>
            /// Each level is tabbed by the loop and once more by its caller, so a node at depth d
            /// gets about 2d tabs.
            /// </summary>
            private String SubtreeToString(int indent)
            {
                String ret = this.ToString() + Environment.NewLine;
                for (int i = 0; i < indent; i++)
                {
                    // Tabs are put in front of the line, so only this node's own line is indented
                    // by the loop.
                    ret = "\t" + ret;
                }

                foreach (var child in children)
                {
                    // The caller's tab goes in front of the child's first line only; a child at
                    // indent 1 gets 2 tabs, and its own child at indent 2 gets 3.
                    ret += "\t" + child.SubtreeToString(indent + 1);
                }
                return ret;
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.RootNode))]
        public class RootNode : Node
        {
            /// <summary>
            /// Uses the internal constructor, so the root has id "root", no parent, and is the one
            /// node not added to any children list.
            /// </summary>
            public RootNode()
                : base("root")
            {
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.RotationAxisNode))]
        public class RotationAxisNode : AxisNode
        {
            /// <summary>
            /// Passed to the converted RotationAxisNode together with all AxisNode values.
            /// </summary>
            [DataMember]
            public Vectorf RotationPoint;

            public RotationAxisNode(Node parent, string id, double minValue, double maxValue, double initialValue, double value, Vectorf direction, Vectorf rotationPoint)
                : base(parent, id, minValue, maxValue, initialValue, value, direction)
            {
                RotationPoint = rotationPoint;
            }
        }

        /// <summary>
        /// V34 adapter; the only call it upgrades is SetIOFMachineDefinition, which takes a V34
        /// machine tree.
        /// </summary>
        [TargetsVersion("Add WCS name for Toolpath Analysis")]
        internal class SimulationStreamAdapter : V35.SimulationStreamAdapter, ISimulationStream
        {
            #region Construction and Initialization

            public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
            {
            }

            #endregion Construction and Initialization

            #region Public Methods

            /// <summary>
            /// The inner call binds to the inherited method that takes the current model tree, not
            /// back to this one, because the converted argument has that type.
            /// </summary>
            public void SetIOFMachineDefinition(MachineTree machineTree)
            {
                // ForwardConverter upgrades the V34 tree to the current MachineTree before it
                // reaches the base call.
                base.SetIOFMachineDefinition(ForwardConverter.Convert<MeldeRix.Streaming.Model.MachineTree.MachineTree, MachineTree>(machineTree));
            }

            #endregion Public Methods
        } // End of class

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.StockNode))]
        public class StockNode : GeometryNode
        {
            /// <summary>
            /// Passed unchanged to the converted StockNode.
            /// </summary>
            [DataMember]
            public float Precision;
            [DataMember]
            public Color InitialStockColor;

            /// <summary>
            /// Stock never shows spinning sense indication; it is passed as false.
            /// </summary>
            public StockNode(Node parent, string id, Meshf initialMesh, Color color, Color initialStockColor, float precision)
                : base(parent, id, initialMesh, color, false)
            {
                // The mesh argument is stored as the node's Mesh; only Precision and
                // InitialStockColor are stock-specific.
                Precision = precision;
                InitialStockColor = initialStockColor;
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.TailStockNode))]
        public class TailStockNode : GeometryNode
        {
            /// <summary>
            /// Spinning sense is always false for a tail stock.
            /// </summary>
            public TailStockNode(Node parent, string id, Meshf mesh, Color color)
                : base(parent, id, mesh, color, false)
            {
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.ToolNode))]
        public class ToolNode : Node
        {
            /// <summary>
            /// The constructor does not set this, so it stays null unless assigned afterwards.
            /// </summary>
            public String WelrivikToolName;
            [DataMember]
            public Color NoneCuttingColor;
            [DataMember]
            public Color CuttingColor;
            [DataMember]
            public Color ArborColor;
            [DataMember]
            public Color HolderColor;

            /// <summary>
            /// Four colors are stored as given; the converter copies all of them to the current
            /// ToolNode.
            /// </summary>
            public ToolNode(Node parent, string id, Color noneCuttingColor, Color cuttingColor, Color arborColor, Color holderColor)
                : base(parent, id)
            {
                NoneCuttingColor = noneCuttingColor;
                CuttingColor = cuttingColor;
                ArborColor = arborColor;
                HolderColor = holderColor;
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.TransformationNode))]
        public class TransformationNode : Node
        {
            [DataMember]
            public Serializable<TransformationMatrixManaged> Matrix;

            public TransformationNode(Node parent, string id, TransformationMatrixManaged matrix)
                : base(parent, id)
            {
                // The matrix is stored through a conversion to the serializable wrapper, and the
                // converter passes that wrapper on.
                this.Matrix = matrix;
            }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.WorkpieceNode))]
        public class WorkpieceNode : GeometryNode
        {
            /// <summary>
            /// AssociatedStockId is stored as given; nothing checks that a stock node with that id
            /// exists in the tree.
            /// </summary>
            public WorkpieceNode(Node parent, string id, String associatedStockId, Meshf mesh, Color color, Boolean enableSpinningSenseIndication)
                : base(parent, id, mesh, color, enableSpinningSenseIndication)
            {
                AssociatedStockId = associatedStockId;
            }

            [DataMember]
            public string AssociatedStockId { get; set; }
        }

        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V27.WorkpieceTransformNode))]
        public class WorkpieceTransformNode : TransformationNode
        {
            /// <summary>
            /// Adds no data to TransformationNode; its separate type lets the converter build a
            /// workpiece transform, and its test must run before the TransformationNode test.
            /// </summary>
            public WorkpieceTransformNode(Node parent, string id, TransformationMatrixManaged matrix)
                : base(parent, id, matrix)
            {
            }
        }
    }
}
