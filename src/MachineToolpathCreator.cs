using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Simulations;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;
using MeldeRix.Util.Extensions;

namespace MeldeRix
{
    /// <summary>
    /// Toolpath creator of machine moves (machine and IOF simulation). It replays the moves on a
    /// kinematics-only simulator of its own and records the tool tip (the origin of the tool node
    /// the operation uses) in the frame of the stock node, once per move segment, so the
    /// polylines follow the machine's real path, rotary moves included. Without a machine tree,
    /// tool node or stock node the moves have no data; without a stock node the machine frame is
    /// used.
    /// </summary>
    public class MachineToolpathCreator : ToolpathCreator<MachineToolpathCreator.CreatorSettings, MachineToolpathCreator.Walk>
    {
        public class CreatorSettings : OperationWalkerSettings<IOperation<IMove>, IMove>
        {
            public CreatorSettings(IOperationList<MachineOperation, MachineMove> operationList, IExceptionHandler exceptionHandler,
                                   Streaming.Model.MachineTree.MachineTree machineTree, bool iofFlavour,
                                   Func<CNCSim.Simulator, MachineOperation, CNCSim.MachineItemNode> findToolNode,
                                   Func<CNCSim.Simulator, CNCSim.MachineItemNode> findStockNode)
                : base(operationList, exceptionHandler)
            {
                MachineTree = machineTree;
                IofFlavour = iofFlavour;
                FindToolNode = findToolNode;
                FindStockNode = findStockNode;
            }

            public Streaming.Model.MachineTree.MachineTree MachineTree { get; }

            public bool IofFlavour { get; }

            /// <summary>
            /// The tool node whose path this creator records during an operation, or null.
            /// </summary>
            public Func<CNCSim.Simulator, MachineOperation, CNCSim.MachineItemNode> FindToolNode { get; }

            /// <summary>
            /// The node whose frame the path is recorded in, or null for the machine frame.
            /// </summary>
            public Func<CNCSim.Simulator, CNCSim.MachineItemNode> FindStockNode { get; }
        }

        public MachineToolpathCreator(CreatorSettings settings) : base(settings)
        {
        }

        protected override Walk CreateTypedWalk(CreatorSettings settings) => new Walk(settings);

        public class Walk : ToolpathWalk
        {
            private CNCSim.Simulator m_simulator;
            private NodeCache m_nodeCache;
            private CNCSim.MachineItemNode m_toolNode;
            private CNCSim.MachineItemNode m_stockNode;
            private readonly List<MountInfo> m_mountInfos = new List<MountInfo>();
            /// <summary>
            /// Tool tip at the end of the previous move of the current operation.
            /// </summary>
            private Optional<Vectorf> m_previousPoint;

            public Walk(CreatorSettings settings) : base(settings) { }

            protected new CreatorSettings Settings => (CreatorSettings)base.Settings;

            public override Task SetUpAsync(CancellationToken token)
            {
                if (Settings.MachineTree != null)
                {
                    m_simulator = new CNCSim.Simulator();
                    m_nodeCache = new NodeCache(m_simulator);
                    CNCSimNodeUtils.InitializeMachine(m_simulator, m_nodeCache, Settings.MachineTree, Settings.IofFlavour, true, true);
                    m_simulator.Options.IsCollisionCheckingEnabled = false;
                    m_simulator.Options.IsCuttingEnabled = false;
                }
                return Task.CompletedTask;
            }

            public override void TearDown()
            {
                m_nodeCache?.Dispose();
                m_nodeCache = null;
                m_simulator?.Dispose();
                m_simulator = null;
            }

            public override Task OperationBeginAsync(IOperation<IMove> operation, int opIdx, CancellationToken token)
            {
                m_toolNode = null;
                m_stockNode = null;
                m_previousPoint = Optional.None<Vectorf>();
                var machineOperation = operation as MachineOperation;
                if (m_simulator == null || machineOperation == null)
                    return Task.CompletedTask;

                foreach (KeyValuePair<string, string> mount in machineOperation.Mounts)
                {
                    var mountingItem = Util.Extensions.SimulatorExtensions.TryGetMountingEntity(m_simulator, mount.Key);
                    var mountedItem = m_simulator.GetNodesByName(mount.Value).FirstOrDefault();
                    if (mountingItem != null && mountedItem != null)
                    {
                        var mountInfo = new MountInfo(mountingItem, mountedItem);
                        m_simulator.Mount(mountInfo, true);
                        m_mountInfos.Add(mountInfo);
                    }
                }
                foreach (KeyValuePair<string, TransformationMatrixManaged> transform in machineOperation.Transforms)
                {
                    foreach (CNCSim.TransformationNode node in m_simulator.GetNodesByName(transform.Key).OfType<CNCSim.TransformationNode>())
                        node.BaseMatrix = transform.Value;
                }

                m_toolNode = Settings.FindToolNode(m_simulator, machineOperation);
                m_stockNode = Settings.FindStockNode(m_simulator);
                return Task.CompletedTask;
            }

            public override Task OperationCompleteAsync(IOperation<IMove> operation, int opIdx, CancellationToken token)
            {
                foreach (MountInfo mountInfo in m_mountInfos)
                {
                    m_simulator.Unmount(mountInfo, true);
                }
                m_mountInfos.Clear();
                return Task.CompletedTask;
            }

            protected override ToolpathMoveData CreateMoveData(IOperation<IMove> operation, int opIdx, IMove move, int moveIdx)
            {
                var machineMove = move as MachineMove;
                if (m_simulator == null || machineMove == null)
                    return null;

                // The axes are always set, so the machine is where the moves put it even while
                // another tool cuts.
                var points = new List<Vectorf>();
                Vectorf orientation = null;
                foreach (var segment in machineMove.Segments)
                {
                    foreach (Streaming.Model.AxisValue axisValue in segment.AxisValues)
                    {
                        // Axes the machine tree does not have are left out.
                        CNCSim.AxisNode axis = m_nodeCache.GetAxisByName(axisValue.Name, false);
                        if (axis != null)
                            axis.Value = axisValue.Value;
                    }

                    if (m_toolNode != null)
                    {
                        TransformationMatrixManaged toolInStock = GetStockFrame() * m_toolNode.GlobalMatrix;
                        points.Add(TransformationMatrixManaged.TransformPoint(toolInStock, new Vectorf()));
                        orientation = toolInStock.TransformVector(Vectorf.UnitZ);
                    }
                }

                if (points.Count == 0)
                    return null;

                var data = new ToolpathMoveData
                {
                    Point = Optional.Some(points.Last()),
                    Orientation = Optional.Some(orientation),
                };
                if (moveIdx > 0 && m_previousPoint.HasValue)
                {
                    data.Line = Optional.Some(new[] { m_previousPoint.Value }.Concat(points).ToArray());
                }
                m_previousPoint = data.Point;
                return data;
            }

            /// <summary>
            /// Maps machine coordinates into the stock's frame.
            /// </summary>
            private TransformationMatrixManaged GetStockFrame()
            {
                return m_stockNode != null ? m_stockNode.GlobalMatrix.Inverted() : new TransformationMatrixManaged();
            }
        }
    }
}
