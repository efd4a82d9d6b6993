// Stand-in for the maker's machine-simulation engine (CNCSim): plain stand-in written from the project's calls.
// The simulator keeps the machine tree the project builds, hands out node ids, keeps collision pairs,
// channel options and spindle synchronizations, and raises the node events. It does not cut and does
// not search for collisions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.CNCSim
{
    /// <summary>Settings given when a simulator is created.</summary>
    public class StartupInfo
    {
        public bool NoCutHistory { get; set; }
    }

    /// <summary>Event data naming the node the event is about.</summary>
    public class SimulatorEventArgs : EventArgs
    {
        public SimulatorEventArgs(int nodeId)
        {
            NodeId = nodeId;
        }

        public int NodeId { get; }
    }

    /// <summary>Progress (0..1) of a refinement of a node.</summary>
    public class SimulatorProgressEventArgs : SimulatorEventArgs
    {
        public SimulatorProgressEventArgs(int nodeId, float progress)
            : base(nodeId)
        {
            Progress = progress;
        }

        public float Progress { get; }
    }

    /// <summary>Start of a refinement of a node.</summary>
    public class RefineStartedEventArgs : SimulatorEventArgs
    {
        public RefineStartedEventArgs(int nodeId)
            : base(nodeId)
        {
        }
    }

    /// <summary>Error reported by the native engine.</summary>
    public class InteropException : Exception
    {
    }

    /// <summary>Tolerances of the engine.</summary>
    public class ToleranceOptions
    {
        public float CollisionDetectionTolerance { get; set; } = 0.01f;
    }

    /// <summary>Engine features set per stock node; the stand-in's box checks take no tolerances.</summary>
    public class ExperimentalFeatures
    {
        public void SetCollisionTolerance(StockNode stockNode, float tolerance)
        {
        }

        public void SetRapidCollisionTolerance(StockNode stockNode, float tolerance)
        {
        }
    }

    /// <summary>Options of one channel; the simulator hands out and takes copies.</summary>
    public class ChannelOptions
    {
        public bool RapidMode { get; set; }

        internal ChannelOptions Clone()
        {
            return new ChannelOptions { RapidMode = RapidMode };
        }
    }

    /// <summary>Two geometry nodes checked against each other for collisions.</summary>
    public class NodePair
    {
        public NodePair(GeometryNode first, GeometryNode second)
        {
            First = first;
            Second = second;
        }

        public GeometryNode First { get; }

        public GeometryNode Second { get; }

        /// <summary>The distances set for this pair; null uses the default safety distances.</summary>
        internal SafetyDistances SafetyDistances { get; set; }

        internal bool Contains(MachineItemNode node)
        {
            return First == node || Second == node;
        }

        internal bool IsSamePair(NodePair other)
        {
            return (First == other.First && Second == other.Second) || (First == other.Second && Second == other.First);
        }
    }

    /// <summary>How a spindle follows a translation axis, as for thread cutting.</summary>
    public class SpindleSynchronizationOptions
    {
        /// <summary>The axis whose travel turns the spindle.</summary>
        public AxisNode SyncOn { get; set; }

        /// <summary>Spindle angle in degrees per unit of travel of <see cref="SyncOn"/>.</summary>
        public float DeltaAngle { get; private set; }

        /// <summary>One turn (360 degrees) per pitch of travel.</summary>
        public void SetPitch(float pitch)
        {
            DeltaAngle = pitch != 0 ? 360f / pitch : 0f;
        }
    }

    /// <summary>Spindles synchronized with translation axes.</summary>
    public class AxisSynchronization
    {
        private readonly Dictionary<RotationAxisNode, SpindleSynchronizationOptions> spindles =
            new Dictionary<RotationAxisNode, SpindleSynchronizationOptions>();

        public void AddSpindleSynchronization(RotationAxisNode spindle, SpindleSynchronizationOptions options)
        {
            spindles[spindle] = options;
        }

        public void RemoveSpindleSynchronization(RotationAxisNode spindle)
        {
            spindles.Remove(spindle);
        }

        public bool IsSpindleSynchronized(RotationAxisNode spindle)
        {
            return spindles.ContainsKey(spindle);
        }

        public SpindleSynchronizationOptions GetSpindleSynchronizationOptions(RotationAxisNode spindle)
        {
            return spindles.TryGetValue(spindle, out var options) ? options : null;
        }

        /// <summary>Turns every spindle synchronized on the axis by the axis travel times its delta angle.</summary>
        internal void OnAxisMoved(AxisNode axis, float delta)
        {
            if (delta == 0 || spindles.Count == 0)
            {
                return;
            }
            foreach (var pair in spindles.ToList())
            {
                if (pair.Value.SyncOn == axis && pair.Key != axis)
                {
                    pair.Key.Value += delta * pair.Value.DeltaAngle;
                }
            }
        }

        internal void Remove(MachineItemNode node)
        {
            foreach (var pair in spindles.ToList())
            {
                if (pair.Key == node || pair.Value.SyncOn == node)
                {
                    spindles.Remove(pair.Key);
                }
            }
        }
    }

    /// <summary>
    /// The machine-simulation engine: a tree of machine nodes below <see cref="MachineDefinition"/>,
    /// created through <see cref="NodeFactory"/>, with each node's global matrix computed from its
    /// parents and axis values.
    /// </summary>
    public class Simulator : IDisposable
    {
        private readonly SortedDictionary<int, MachineItemNode> nodes = new SortedDictionary<int, MachineItemNode>();
        private readonly List<NodePair> collisionPairs = new List<NodePair>();
        private readonly Dictionary<int, ChannelOptions> channels = new Dictionary<int, ChannelOptions>();
        private int nextId = 1;

        public Simulator()
            : this(new StartupInfo())
        {
        }

        /// <summary>The stand-in removes no material, so it keeps no cut history whatever the startup info says.</summary>
        public Simulator(StartupInfo startupInfo)
        {
            NodeFactory = new NodeFactory(this);
            Options = new SimulatorOptions();
            ToleranceOptions = new ToleranceOptions();
            ExperimentalFeatures = new ExperimentalFeatures();
            AxisSynchronization = new AxisSynchronization();
        }

        public event EventHandler<SimulatorEventArgs> NodeCreated;
        public event EventHandler<SimulatorEventArgs> NodeDisposing;
        public event EventHandler<SimulatorEventArgs> SubTreeAdded;
        public event EventHandler<SimulatorEventArgs> SubTreeRemoved;

        // The stand-in keeps each stock at one quality and never refines it, so the refine events
        // are never raised.
#pragma warning disable CS0067
        public event EventHandler<RefineStartedEventArgs> RefineStarted;
        public event EventHandler<SimulatorEventArgs> RefineCompleted;
        public event EventHandler<SimulatorEventArgs> RefineCancelled;
        public event EventHandler<SimulatorEventArgs> RefineStepCompleted;
        public event EventHandler<SimulatorProgressEventArgs> RefineProgressUpdated;
#pragma warning restore CS0067

        public NodeFactory NodeFactory { get; }

        public SimulatorOptions Options { get; }

        public ToleranceOptions ToleranceOptions { get; }

        public ExperimentalFeatures ExperimentalFeatures { get; }

        public AxisSynchronization AxisSynchronization { get; }

        /// <summary>The root of the machine; nodes below it are attached to the simulator.</summary>
        public MachineDefinitionNode MachineDefinition { get; set; }

        public MachineItemNode GetNodeById(int id)
        {
            return nodes.TryGetValue(id, out var node) ? node : null;
        }

        /// <summary>The first node with the name, attached nodes first; null if there is none.</summary>
        public MachineItemNode GetNodeByName(string name)
        {
            var named = GetNodesByName(name).ToList();
            return named.FirstOrDefault(x => x.IsAttachedToSimulator) ?? named.FirstOrDefault();
        }

        /// <summary>Every node of the simulator with the name, attached or not, in creation (id) order.</summary>
        public IEnumerable<MachineItemNode> GetNodesByName(string name)
        {
            return nodes.Values.Where(x => x.Name == name).ToList();
        }

        /// <summary>Every node of the simulator, attached or not, in creation (id) order.</summary>
        public IEnumerable<MachineItemNode> GetAllNodes()
        {
            return nodes.Values.ToList();
        }

        public IEnumerable<T> GetAllNodes<T>()
            where T : MachineItemNode
        {
            return nodes.Values.OfType<T>().ToList();
        }

        /// <summary>
        /// Detaches the node and deletes it with its subtree. NodeDisposing is raised for each node
        /// while it can still be looked up by id.
        /// </summary>
        public void RemoveNode(MachineItemNode node)
        {
            if (node == null || !node.IsValidHandle)
            {
                return;
            }
            node.Parent = null;
            var subtree = node.FindAllBelow<MachineItemNode>(SubtreeSearchType.RootAndBelow);
            foreach (var removed in subtree)
            {
                NodeDisposing?.Invoke(this, new SimulatorEventArgs(removed.Id));
            }
            foreach (var removed in subtree)
            {
                collisionPairs.RemoveAll(x => x.Contains(removed));
                AxisSynchronization.Remove(removed);
                if (MachineDefinition == removed)
                {
                    MachineDefinition = null;
                }
                nodes.Remove(removed.Id);
                removed.Invalidate();
            }
        }

        /// <summary>Moves the node below the parent; its local matrix stays, so it moves with the parent.</summary>
        public void SetParentNode(MachineItemNode node, MachineItemNode parent)
        {
            node.Parent = parent;
        }

        /// <summary>Moves the node below the parent and changes its base matrix so it keeps its place in space.</summary>
        public void SetParentNodeKeepCurrentGlobalPosition(MachineItemNode node, MachineItemNode parent)
        {
            TransformationMatrixManaged global = node.GlobalMatrix;
            node.Parent = parent;
            TransformationMatrixManaged parentGlobal = parent != null ? parent.GlobalMatrix : new TransformationMatrixManaged();
            node.BaseMatrix = parentGlobal.Inverted() * global * node.GetAxisMatrix().Inverted();
        }

        /// <summary>
        /// Sets the spindle mode of a rotary axis. The stand-in turns no spindle, so whether the
        /// change is animated makes no difference.
        /// </summary>
        public void SetSpindleState(RotationAxisNode axis, SpindleState state, bool animate = true)
        {
            if (axis == null)
            {
                throw new ArgumentNullException(nameof(axis));
            }
            axis.SpindleState = state;
        }

        /// <summary>The collision pairs, as a copy.</summary>
        public IEnumerable<NodePair> GetCollisionPairs()
        {
            return collisionPairs.ToList();
        }

        public void ClearCollisionPairs()
        {
            collisionPairs.Clear();
        }

        /// <summary>
        /// Adds the pair unless the same two nodes are already paired. The stand-in keeps the pair
        /// the same way whatever the flag.
        /// </summary>
        public void AddCollisionGroups(NodePair pair, bool isEnabled = true)
        {
            if (!collisionPairs.Any(x => x.IsSamePair(pair)))
            {
                collisionPairs.Add(pair);
            }
        }

        /// <summary>Sets the safety distances of the collision pair with the same two nodes.</summary>
        public void SetSafetyDistances(NodePair pair, SafetyDistances safetyDistances)
        {
            foreach (var existing in collisionPairs.Where(x => x.IsSamePair(pair)))
            {
                existing.SafetyDistances = safetyDistances;
            }
            pair.SafetyDistances = safetyDistances;
        }

        /// <summary>A copy of the options of the channel.</summary>
        public ChannelOptions GetChannelOptions(int channelId = 0)
        {
            return channels.TryGetValue(channelId, out var options) ? options.Clone() : new ChannelOptions();
        }

        public void SetChannelOptions(ChannelOptions options, int channelId = 0)
        {
            channels[channelId] = options.Clone();
        }

        /// <summary>
        /// Looks for pieces cut off the stocks. The stand-in removes no material, so a stock never
        /// falls apart and no chunk node is created.
        /// </summary>
        public void CheckForCutOff(IEnumerable<StockNode> stockNodes)
        {
        }

        /// <summary>
        /// Brings the machine to its current axis values. Global matrices are computed from the axis
        /// values whenever they are read, so there is nothing left to update.
        /// </summary>
        public void SetAxes()
        {
        }

        /// <summary>Sets every axis to its initial value.</summary>
        public void SetAxesToInitialPosition()
        {
            foreach (var axis in GetAllNodes<AxisNode>())
            {
                axis.Value = axis.InitialValue;
            }
        }

        /// <summary>Stops background work; the stand-in runs none.</summary>
        public void Pause()
        {
        }

        /// <summary>Deletes every node without raising node events.</summary>
        public void Dispose()
        {
            foreach (var node in nodes.Values)
            {
                node.Invalidate();
            }
            nodes.Clear();
            collisionPairs.Clear();
            MachineDefinition = null;
        }

        internal void Register(MachineItemNode node)
        {
            nodes.Add(node.Id, node);
            NodeCreated?.Invoke(this, new SimulatorEventArgs(node.Id));
        }

        internal int NextId()
        {
            return nextId++;
        }

        internal void OnSubTreeAdded(MachineItemNode node)
        {
            SubTreeAdded?.Invoke(this, new SimulatorEventArgs(node.Id));
        }

        internal void OnSubTreeRemoved(MachineItemNode node)
        {
            SubTreeRemoved?.Invoke(this, new SimulatorEventArgs(node.Id));
        }
    }
}
