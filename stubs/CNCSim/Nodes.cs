// Stand-in for the maker's machine-simulation engine (CNCSim): plain stand-in written from the project's calls.
// Machine tree nodes: parent, children, base matrix and axis value; the global matrix of a node is the
// product of its parents' local matrices and its own.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.CNCSim
{
    /// <summary>Which nodes a search below a node visits; all searches walk depth first.</summary>
    public enum SubtreeSearchType
    {
        /// <summary>All descendants, not the node itself.</summary>
        DepthFirst,
        DEPTH_FIRST = DepthFirst,
        AllDescendants = DepthFirst,
        All = DepthFirst,
        /// <summary>The nodes of the machine only; the stand-in knows no other kind.</summary>
        OnlyStructureNodes,
        /// <summary>Descendants, without going into nested machine definitions.</summary>
        SkipSubMachines,
        /// <summary>The node itself and all its descendants.</summary>
        Self,
        RootAndBelow = Self,
        /// <summary>The topmost ancestor and all its descendants.</summary>
        FromRoot,
    }

    public enum NodeType
    {
        MachineDefinition,
        Transformation,
        TranslationAxis,
        RotationAxis,
        MachineGeometry,
        Stock,
        Tool,
        AdditiveTool,
    }

    /// <summary>Spindle mode of a rotary axis; the names in one line mean the same state.</summary>
    public enum SpindleState
    {
        Stopped,
        Stop = Stopped,
        Off = Stopped,
        SpindleClockwise,
        CW = SpindleClockwise,
        SpindleCounterClockwise,
        CCW = SpindleCounterClockwise,
        ConstantSurfaceSpeedSpindleClockwise,
        ConstantSurfaceSpeedSpindleCounterClockwise,
        CWSYN,
        CCWSYN,
        Disabled,
    }

    public enum RolloverMapping
    {
        Middle,
    }

    public enum AmbiguousRolloverStrategy
    {
        Closest,
    }

    /// <summary>A node of the machine tree.</summary>
    public abstract class MachineItemNode : IDisposable
    {
        private readonly List<MachineItemNode> children = new List<MachineItemNode>();
        private TransformationMatrixManaged baseMatrix = new TransformationMatrixManaged();
        private MachineItemNode parent;

        protected MachineItemNode(Simulator simulator)
        {
            Simulator = simulator;
            Id = simulator.NextId();
        }

        /// <summary>Unique within the simulator.</summary>
        public int Id { get; }

        public string Name { get; set; } = "";

        /// <summary>Free text the project tags the node with.</summary>
        public string CustomData { get; set; } = "";

        public abstract NodeType NodeType { get; }

        public bool IsActive { get; set; } = true;

        /// <summary>False once the node has been removed from its simulator.</summary>
        public bool IsValidHandle { get; private set; } = true;

        /// <summary>True while the node lies below the simulator's machine definition.</summary>
        public bool IsAttachedToSimulator
        {
            get
            {
                if (!IsValidHandle || Simulator.MachineDefinition == null)
                {
                    return false;
                }
                MachineItemNode node = this;
                while (node.parent != null)
                {
                    node = node.parent;
                }
                return node == Simulator.MachineDefinition;
            }
        }

        /// <summary>
        /// Moving a node raises SubTreeRemoved while it still hangs at its old place, if that was
        /// attached, and SubTreeAdded once it hangs at an attached place.
        /// </summary>
        public MachineItemNode Parent
        {
            get => parent;
            set
            {
                if (value == parent)
                {
                    return;
                }
                for (MachineItemNode node = value; node != null; node = node.parent)
                {
                    if (node == this)
                    {
                        throw new InvalidOperationException("A node cannot be placed below itself.");
                    }
                }
                if (IsAttachedToSimulator)
                {
                    Simulator.OnSubTreeRemoved(this);
                }
                parent?.children.Remove(this);
                parent = value;
                parent?.children.Add(this);
                if (IsAttachedToSimulator)
                {
                    Simulator.OnSubTreeAdded(this);
                }
            }
        }

        public IEnumerable<MachineItemNode> Children => children.ToList();

        public IEnumerable<int> ChildrenIds => children.Select(x => x.Id).ToList();

        /// <summary>The placement of the node relative to its parent, before any axis motion (a copy).</summary>
        public TransformationMatrixManaged BaseMatrix
        {
            get => new TransformationMatrixManaged(baseMatrix);
            set => baseMatrix = new TransformationMatrixManaged(value);
        }

        /// <summary>The base matrix followed by the axis motion.</summary>
        public TransformationMatrixManaged LocalMatrix => baseMatrix * GetAxisMatrix();

        /// <summary>The placement of the node in machine space.</summary>
        public TransformationMatrixManaged GlobalMatrix => parent != null ? parent.GlobalMatrix * LocalMatrix : LocalMatrix;

        /// <summary>The placement as drawn; the stand-in draws nodes where they are.</summary>
        public TransformationMatrixManaged GlobalVisualMatrix => GlobalMatrix;

        internal Simulator Simulator { get; }

        /// <summary>The motion an axis adds after its base matrix; identity for other nodes.</summary>
        internal virtual TransformationMatrixManaged GetAxisMatrix()
        {
            return new TransformationMatrixManaged();
        }

        public T FindFirstAbove<T>(Func<T, bool> predicate = null)
            where T : MachineItemNode
        {
            return Above().OfType<T>().FirstOrDefault(x => predicate == null || predicate(x));
        }

        /// <summary>The ancestors of the type, nearest first.</summary>
        public List<T> FindAllAbove<T>()
            where T : MachineItemNode
        {
            return Above().OfType<T>().ToList();
        }

        public T FindFirstBelow<T>(Func<T, bool> predicate = null)
            where T : MachineItemNode
        {
            return FindFirstBelow(SubtreeSearchType.DepthFirst, predicate);
        }

        public T FindFirstBelow<T>(SubtreeSearchType searchType, Func<T, bool> predicate = null)
            where T : MachineItemNode
        {
            return Below(searchType).OfType<T>().FirstOrDefault(x => predicate == null || predicate(x));
        }

        public List<T> FindAllBelow<T>(Func<T, bool> predicate = null)
            where T : MachineItemNode
        {
            return FindAllBelow(SubtreeSearchType.DepthFirst, predicate);
        }

        public List<T> FindAllBelow<T>(SubtreeSearchType searchType, Func<T, bool> predicate = null)
            where T : MachineItemNode
        {
            return Below(searchType).OfType<T>().Where(x => predicate == null || predicate(x)).ToList();
        }

        /// <summary>Runs the action on the nodes found first, so the action may change the tree.</summary>
        public void DoForEachBelow<T>(Action<T> action, SubtreeSearchType searchType = SubtreeSearchType.DepthFirst)
            where T : MachineItemNode
        {
            foreach (T node in FindAllBelow<T>(searchType))
            {
                action(node);
            }
        }

        public void DoForEachBelow<T>(SubtreeSearchType searchType, Action<T> action)
            where T : MachineItemNode
        {
            DoForEachBelow(action, searchType);
        }

        /// <summary>
        /// Releases the project's reference to the node. The node stays in the machine until the
        /// simulator removes it.
        /// </summary>
        public void Dispose()
        {
        }

        internal void Invalidate()
        {
            IsValidHandle = false;
        }

        private IEnumerable<MachineItemNode> Above()
        {
            for (MachineItemNode node = parent; node != null; node = node.parent)
            {
                yield return node;
            }
        }

        private IEnumerable<MachineItemNode> Below(SubtreeSearchType searchType)
        {
            MachineItemNode start = this;
            if (searchType == SubtreeSearchType.FromRoot)
            {
                while (start.parent != null)
                {
                    start = start.parent;
                }
            }
            if (searchType == SubtreeSearchType.Self || searchType == SubtreeSearchType.FromRoot)
            {
                yield return start;
            }
            var stack = new Stack<MachineItemNode>(Enumerable.Reverse(start.children));
            while (stack.Count > 0)
            {
                MachineItemNode node = stack.Pop();
                yield return node;
                if (searchType == SubtreeSearchType.SkipSubMachines && node is MachineDefinitionNode)
                {
                    continue;
                }
                for (int i = node.children.Count - 1; i >= 0; --i)
                {
                    stack.Push(node.children[i]);
                }
            }
        }
    }

    /// <summary>The root of a machine (or of a machine mounted into another).</summary>
    public class MachineDefinitionNode : MachineItemNode
    {
        internal MachineDefinitionNode(Simulator simulator)
            : base(simulator)
        {
        }

        public override NodeType NodeType => NodeType.MachineDefinition;
    }

    /// <summary>A node that only places its children.</summary>
    public class TransformationNode : MachineItemNode
    {
        internal TransformationNode(Simulator simulator)
            : base(simulator)
        {
        }

        public override NodeType NodeType => NodeType.Transformation;
    }

    /// <summary>A machine axis: its value moves the children along or about <see cref="Axis"/>.</summary>
    public abstract class AxisNode : TransformationNode
    {
        private float value;

        internal AxisNode(Simulator simulator)
            : base(simulator)
        {
        }

        /// <summary>
        /// The axis position (length, or angle in degrees). Spindles synchronized with this axis
        /// turn along with it.
        /// </summary>
        public float Value
        {
            get => value;
            set
            {
                float delta = value - this.value;
                this.value = value;
                Simulator.AxisSynchronization.OnAxisMoved(this, delta);
            }
        }

        public float InitialValue { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        /// <summary>Direction of the axis in the node's base frame.</summary>
        public Vectorf Axis { get; set; } = new Vectorf(1, 0, 0);

        /// <summary>The channel the axis moves in.</summary>
        public int ChannelId { get; set; }

        /// <summary>Longest step of this axis in one move; null uses the simulator options.</summary>
        public float? MaxMoveLength { get; set; }

        /// <summary>Largest rotary step of this axis in one move; null uses the simulator options.</summary>
        public float? MaxMoveAngle { get; set; }

        internal Vectorf UnitAxis
        {
            get
            {
                float length = Axis.Length;
                return length > 0 ? Axis / length : new Vectorf(0, 0, 0);
            }
        }
    }

    /// <summary>A linear axis: moves its children by Value along the axis direction.</summary>
    public class TranslationAxisNode : AxisNode
    {
        internal TranslationAxisNode(Simulator simulator)
            : base(simulator)
        {
        }

        public override NodeType NodeType => NodeType.TranslationAxis;

        internal override TransformationMatrixManaged GetAxisMatrix()
        {
            return TransformationMatrixManaged.Create3dTranslation(UnitAxis * Value);
        }
    }

    /// <summary>A rotary axis: turns its children by Value degrees about the axis through RotationPoint.</summary>
    public class RotationAxisNode : AxisNode
    {
        internal RotationAxisNode(Simulator simulator)
            : base(simulator)
        {
        }

        public override NodeType NodeType => NodeType.RotationAxis;

        public Point3d<float> RotationPoint { get; set; } = new Point3d<float>();

        /// <summary>Set through <see cref="Simulator.SetSpindleState"/>.</summary>
        public SpindleState SpindleState { get; internal set; }

        public bool RolloverEnabled { get; set; }

        public RolloverMapping RolloverMapping { get; set; }

        public AmbiguousRolloverStrategy AmbiguousRolloverStrategy { get; set; }

        internal override TransformationMatrixManaged GetAxisMatrix()
        {
            if (Value == 0 || UnitAxis.LengthSq == 0)
            {
                return new TransformationMatrixManaged();
            }
            return TransformationMatrixManaged.Create3dRotation(UnitAxis, RotationPoint, Value);
        }
    }

    /// <summary>Creates the nodes of a simulator; each new node is announced by NodeCreated.</summary>
    public class NodeFactory
    {
        private readonly Simulator simulator;

        internal NodeFactory(Simulator simulator)
        {
            this.simulator = simulator;
        }

        public MachineDefinitionNode CreateMachineDefinitionNode() => Register(new MachineDefinitionNode(simulator));

        public TransformationNode CreateTransformationNode() => Register(new TransformationNode(simulator));

        public TranslationAxisNode CreateTranslationAxisNode() => Register(new TranslationAxisNode(simulator));

        public RotationAxisNode CreateRotationAxisNode() => Register(new RotationAxisNode(simulator));

        public MachineGeometryNode CreateMachineGeometryNode() => Register(new MachineGeometryNode(simulator));

        public StockNode CreateStockNode() => Register(new StockNode(simulator));

        public ToolNode CreateToolNode() => Register(new ToolNode(simulator));

        public AdditiveToolNode CreateAdditiveToolNode() => Register(new AdditiveToolNode(simulator));

        private T Register<T>(T node)
            where T : MachineItemNode
        {
            simulator.Register(node);
            return node;
        }
    }
}
