/*
 * Wraps the CNC engine's Simulator for derived simulations. CreateSimulator builds the simulator,
 * options, node cache, tags, axis controller and interpolator and hooks the engine's refine and
 * node-disposal events; DestroySimulator disposes them, so most other members need CreateSimulator
 * to have run first. RecreateCollisionPairs rebuilds the engine's collision groups from the
 * machine tree's collision definitions, the simulation type, per-pair settings and a list of pairs
 * to leave out. GPU support is probed at initialization into canUseGPUSimulation and applied to
 * the options later by SetUseGPUSimulationFlag. The remaining helpers swap tool node kinds and
 * prepare tool meshes for additive simulation.
 */
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeRix.Visual3D;
using MeldeRix.CNCSim;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Simulations.Caching;
using MeldeRix.Meshing;

using MeldeRix.WrappingClasses.HelperInterfaces;
using MeldeRix.Base;
using SimulatorOptions = MeldeRix.Simulations.Caching.SimulatorOptions;
using GeometryNode = MeldeRix.CNCSim.GeometryNode;
using TransformationNode = MeldeRix.CNCSim.TransformationNode;
using StockNode = MeldeRix.CNCSim.StockNode;
using ToolNode = MeldeRix.CNCSim.ToolNode;
using SafetyDistances = MeldeRix.Simulations.Caching.SafetyDistances;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Base class for simulations using the CNC simulation engine.
    /// </summary>
    public abstract class CNCSimSimulation : Simulation, IBookmarkSupportingSimulation, ISimulationWithAxisController
    {
        /// <summary>
        /// This is used in the CombinedOperation push/pop for counting the number of events sent. 
        /// This Event is being fired when the first CombinedOperation started.
        /// </summary>
        public event EventHandler CombinedOperationStarting = null;
        /// <summary>
        /// This is used in the CombinedOperation push/pop for counting the number of events sent.
        /// This Event is being fired when the last CombinedOperation ended.
        /// </summary>
        public event EventHandler CombinedOperationEnded = null;

        /// <summary>
        /// This is a counter needed for push/pop. There are multiple Update methods that can be called anytime.
        /// So if the first Push() is fired then this variable is increased, in the next call this variable is increased again.
        /// The Simulation is finished only at the last Pop(), when we call the Pops in the Redraw then the currentIndex is decreased every call.
        /// </summary>
        private int _combinedOperationStackSize;

        /// <summary>
        /// Implemented by derived simulations to set a named axis to a value.
        /// </summary>
        public abstract void UpdateAxisValue(string axisName, float value);

        /// <summary>
        /// The current simulator.
        /// </summary>
        public Simulator Simulator { get; private set; }

        /// <summary>
        /// The node cache.
        /// </summary>
        public NodeCache NodeCache { get; private set; }

        /// <summary>
        /// Object containing node tags.
        /// </summary>
        public CNCSimNodeTags NodeTags { get; private set; }

        /// <summary>
        /// A simulator node controlling the axes.
        /// </summary>
        public AxisController AxisController { get; private set; }

        /// <summary>
        /// Factory used by CreateSimulator to build EngineInterpolator for the current Simulator
        /// and collision tolerance.
        /// </summary>
        protected IInterpolationUtilsProvider InterpolationUtilsProvider { get; }

        /// <summary>
        /// Gets or sets engine interpolator.
        /// </summary>
        public IEngineInterpolator EngineInterpolator { get; private set; }

        /// <summary>
        /// Created in the constructor with this simulation as its owner, so it exists before any
        /// simulator does.
        /// </summary>
        public IBookmarkRegister BookmarkRegister { get; }

        protected INativeEngineAccessor NativeEngineAccessor { get; }

        /// <summary>
        /// Replaced on every CreateSimulator and set to null by DestroySimulator; the
        /// safety-distance and GPU-mode setters read it and need a live simulator.
        /// </summary>
        protected SimulatorOptions Options { get; private set; }

        /// <summary>
        /// The explicit interface members forward to the abstract stock accessors, so derived
        /// classes decide which stocks support bookmarks.
        /// </summary>
        IEnumerable<IBookmarkSupportingStock> IBookmarkSupportingSimulation.Stocks => GetBookmarkSupportingStocks();

        IBookmarkSupportingStock IBookmarkSupportingSimulation.GetStock(StockId stockId)
            => GetBookmarkSupportingStock(stockId);

        protected abstract IEnumerable<IBookmarkSupportingStock> GetBookmarkSupportingStocks();
        protected abstract IBookmarkSupportingStock GetBookmarkSupportingStock(StockId stockId);

        protected CNCSimSimulation(DataProvider simData,
            IMoveLengthCalculator<IOperation<IMove>, IMove> moveLengthCalculator,
            ISimStreamParameterAdapter simParams,
            IExpensiveComputationHandler expCompHandler,
            SimulationType simType,
            IInterpolationUtilsProvider interpolationUtilsProvider,
            INativeEngineAccessor nativeEngineAccessor)
            : base(simData, moveLengthCalculator, simParams, expCompHandler, simType)
        {
            InterpolationUtilsProvider = interpolationUtilsProvider;
            NativeEngineAccessor = nativeEngineAccessor;
            BookmarkRegister = new BookmarkRegister(this);
        }

        /// <summary>
        /// Sets four UbvsIniParams flags to true for GPU processing of moves in motion and command
        /// containers; nothing in this class sets them back to false.
        /// </summary>
        protected void SetIniFlagsForGPU()
        {
            UbvsIniParams.LinearMovesProcessedWithMotionContainer = true;
            UbvsIniParams.RapidInsideMotionContainer = true;
            UbvsIniParams.MoveCommandsContainer = true;
            UbvsIniParams.DeactivateFlushWhenMoveCommandsContainer = true;
        }



        /// <summary>
        /// Creates a simulator.
        /// </summary>
        /// <param name="startupInfo"></param>
        protected void CreateSimulator(StartupInfo startupInfo)
        {
            // The simulator must be created first, because the options, node cache and
            // interpolator built below all take it as an argument.
            Simulator = new Simulator(startupInfo);
            Options = new SimulatorOptions(Simulator);
            NodeCache = new NodeCache(Simulator);
            NodeTags = new CNCSimNodeTags();
            AxisController = new AxisController();
            // The same collision tolerance from the simulation parameters goes to both the
            // interpolator and the engine's collision detection, so the two agree.
            EngineInterpolator = InterpolationUtilsProvider.Create(Simulator, SimulationParameters.GetCollisionTolerance());
            Simulator.ToleranceOptions.CollisionDetectionTolerance = SimulationParameters.GetCollisionTolerance();

            // These handlers turn engine refinement events into quality-draw notifications and
            // re-triangulation, and keep NodeTags in step with node disposal.
            Simulator.RefineStarted += Simulator_RefineStarted;
            Simulator.RefineCompleted += Simulator_RefineCompleted;
            Simulator.RefineCancelled += Simulator_RefineCancelled;
            Simulator.RefineStepCompleted += Simulator_RefineStepCompleted;
            Simulator.RefineProgressUpdated += Simulator_RefineProgressUpdated;
            Simulator.NodeDisposing += Simulator_NodeDisposing;
        }

        /// <summary>
        /// Destroys the existing simulator. Used when restarting a simulation, for example.
        /// </summary>
        protected void DestroySimulator()
        {
            // The node cache is disposed before the simulator it was built on, and the
            // interpolator after it. NodeTags and AxisController are not reset here; they are
            // replaced by the next CreateSimulator.
            Options = null;
            NodeCache.Dispose();
            Simulator.Dispose();
            Simulator = null;
            EngineInterpolator.Dispose();
            EngineInterpolator = null;
        }

        /// <summary>
        /// This method must be called only be 1 thread at the same time
        /// </summary>
        protected void PushCombinedOperation()
        {
            // Only the outermost push raises CombinedOperationStarting. For example, three nested
            // pushes raise it once and leave the counter at 3.
            if (_combinedOperationStackSize == 0)
            {
                // Copying the delegate to a local before the null check means a handler removed
                // between the check and the call cannot cause a null invocation.
                EventHandler handler = CombinedOperationStarting;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
            ++_combinedOperationStackSize;
        }

        /// <summary>
        /// This method must be called only be 1 thread at the same time
        /// </summary>
        protected void PopCombinedOperation()
        {
            // The counter is decremented before the test, so only the pop that brings it back to
            // zero raises CombinedOperationEnded. With pushes and pops balanced, each start event
            // is paired with exactly one end event.
            --_combinedOperationStackSize;
            if (_combinedOperationStackSize == 0)
            {
                EventHandler handler = CombinedOperationEnded;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        #region Overrides

        /// <summary>
        /// Initializes the simulation with a set of stocks.
        /// </summary>
        /// <param name="doNotUseGPU">True to prevent GPU usage.</param>
        /// <returns>The stocks to use for simulation.</returns>
        protected override IEnumerable<Stock> InternalInitializeSimulation(bool doNotUseGPU)
        {
            // When doNotUseGPU is true, the probe is skipped and canUseGPUSimulation keeps
            // whatever value it already had.
            if (!doNotUseGPU)
            {
                VerifierGpuSimSupport gpuSupport = SystemInfo.GetGpuSimSupport();
                FireSignalEvent("GpuSupport=" + gpuSupport.ToString());
                // GPU simulation counts as possible if any one of the CUDA warp, CUDA algorithm or
                // OpenCL support bits is set. For example, a system reporting only OpenCL still
                // yields true.
                canUseGPUSimulation = (gpuSupport & (VerifierGpuSimSupport.VERIFIER_GPUSIM_CUDA_WARP
                                       | VerifierGpuSimSupport.VERIFIER_GPUSIM_CUDA_ALGO
                                       | VerifierGpuSimSupport.VERIFIER_GPUSIM_OPENCL
                                       ))
                                       > 0;
            }

            return new List<Stock>();
        }
        #endregion

        #region Collision pairs

        protected void RecreateCollisionPairs(List<PairAndKindOfIgnorance> ignoredCollisionPairs)
        {
            // Existing pairs are always cleared, so when collision checking is disabled the engine
            // ends up with no collision pairs at all.
            Simulator.ClearCollisionPairs();
            var simParams = SimulationParameters;
            if (simParams.IsCollisionCheckingEnabled())
            {
                var machineTree = this.SimulationData.MachineTree;
                // Stock nodes are considered only for Verify and MachineSimulation, and machine or
                // housing nodes only for MachineSimulation and JogMachine. For example, JogMachine
                // keeps machine nodes but drops stocks.
                var isVerifySimulation = SimType == SimulationType.Verify || SimType == SimulationType.MachineSimulation;
                var isMachineSimulation = SimType == SimulationType.MachineSimulation || SimType == SimulationType.JogMachine;
                // Every node name mentioned on either side of any machine-tree collision
                // definition, used as a quick filter before the exact pairwise matching below.
                var collisionNodesNames = new SortedSet<string>();
                foreach (var collision in machineTree.Collisions)
                {
                    foreach (var node in collision.First.Nodes)
                        collisionNodesNames.Add(node);
                    foreach (var node in collision.Second.Nodes)
                        collisionNodesNames.Add(node);
                }

                var geometryNodes = Simulator.MachineDefinition.FindAllBelow<GeometryNode>();
                var collisionCheckedNodes = new List<NodeData>(geometryNodes.Count);
                foreach (var x in geometryNodes)
                {
                    if (!isVerifySimulation && x is StockNode)
                        continue;
                    if (!isMachineSimulation &&
                        (CNCSimNodeUtils.IsMachineNode(x) || CNCSimNodeUtils.IsMachineHousingNode(x)))
                        continue;

                    // A node under a head is also identified by the name of that head's parent, so
                    // a collision definition that names the mount also covers everything mounted
                    // there. Without a head above it, the mount name is null.
                    var mountNodeName = x.FindFirstAbove<MachineItemNode>(CNCSimNodeUtils.IsHeadNode)?.Parent.Name;
                    var toolNode = x as ToolNode;
                    var nodeData = new NodeData
                    {
                        Node = x,
                        WorkpieceTransformNode = CNCSimNodeUtils.FindWorkpieceTransformNode(x),
                        Name = x.Name,
                        MountNodeName = mountNodeName,
                        IsValidForCollisionTolerance = toolNode == null
                                                       || toolNode.GetTool() == null
                                                       || ToolUtils.ValidateToolForCollisionChecker(
                                                           toolNode.GetTool().Tool,
                                                           simParams.GetToolMeshProfileTolerance(),
                                                           simParams.GetCollisionTolerance())
                    };
                    // A node is checked by definition only if it is valid, is not a workpiece, and
                    // its own name or its mount name occurs in some collision definition.
                    nodeData.IsCollisionChecked = nodeData.IsValidForCollisionTolerance
                                                  && !CNCSimNodeUtils.IsWorkpieceNode(x)
                                                  && (collisionNodesNames.Contains(nodeData.Name)
                                                      || (mountNodeName != null &&
                                                          collisionNodesNames.Contains(mountNodeName)));
                    collisionCheckedNodes.Add(nodeData);
                }

                // Starting the inner index at combi1Index + 1 visits each unordered pair exactly
                // once and never pairs a node with itself; n nodes give n(n-1)/2 candidates.
                for (var combi1Index = 0; combi1Index < collisionCheckedNodes.Count; combi1Index++)
                {
                    var c1Elem = collisionCheckedNodes[combi1Index];

                    var node1 = c1Elem.Node;
                    var node1WorkpieceTransformNode = c1Elem.WorkpieceTransformNode;
                    var node1Name = c1Elem.Name;
                    var node1AssetNodeName = c1Elem.MountNodeName;
                    for (var combi2Index = combi1Index + 1; combi2Index < collisionCheckedNodes.Count; combi2Index++)
                    {
                        var c2Elem = collisionCheckedNodes[combi2Index];
                        var node2 = c2Elem.Node;
                        var node2WorkpieceTransformNode = c2Elem.WorkpieceTransformNode;
                        var node2Name = c2Elem.Name;
                        
                        var node2AssetNodeName = c2Elem.MountNodeName;

                        if (c1Elem.IsValidForCollisionTolerance && c2Elem.IsValidForCollisionTolerance)
                        {

                            bool isAnyRelevant = false;
                            if (c1Elem.IsCollisionChecked && c2Elem.IsCollisionChecked)
                            {
                                // A pair matches a collision definition when one node (by its own
                                // or its mount name) is on the first side and the other is on the
                                // second side. Both orientations are tried, and the first match
                                // stops the search.
                                for (int index = 0; index < machineTree.Collisions.Count; index++)
                                {
                                    var firstPairNodes = machineTree.Collisions[index].First.Nodes;
                                    var secondPairNodes = machineTree.Collisions[index].Second.Nodes;

                                    if ((firstPairNodes.Contains(node1Name) ||
                                         (node1AssetNodeName != null && firstPairNodes.Contains(node1AssetNodeName))) &&
                                        (secondPairNodes.Contains(node2Name) ||
                                         (node2AssetNodeName != null && secondPairNodes.Contains(node2AssetNodeName))))
                                    {
                                        isAnyRelevant = true;
                                        break;
                                    }
                                    if ((secondPairNodes.Contains(node1Name) ||
                                         (node1AssetNodeName != null && secondPairNodes.Contains(node1AssetNodeName))) &&
                                        (firstPairNodes.Contains(node2Name) ||
                                         (node2AssetNodeName != null && firstPairNodes.Contains(node2AssetNodeName))))
                                    {
                                        isAnyRelevant = true;
                                        break;
                                    }
                                }
                            }

                            var IsRelevant = new CNCSimNodeUtils.NodePairChecker(node1, node2);
                            // Nodes under different workpiece transforms, under none, or where
                            // either is a workpiece, go through the user collision settings, which
                            // may override the definition-based result. Two non-workpiece nodes
                            // under the same workpiece transform keep the definition result
                            // unchanged.
                            if (node1WorkpieceTransformNode == null 
                                || node2WorkpieceTransformNode == null 
                                || node1WorkpieceTransformNode != node2WorkpieceTransformNode
                                || IsRelevant.CheckAny(CNCSimNodeUtils.IsWorkpieceNode))
                            {
                                isAnyRelevant = CollisionCheckingBySettings(node1, node2, isAnyRelevant);
                            }

                            if (isAnyRelevant)
                            {
                                var pair = new NodePair(node1, node2);
                                bool collisionIgnored = true;
                                // A pair whose two names match an entry of ignoredCollisionPairs,
                                // in either order, sets collisionIgnored to false and is not added
                                // to the engine.
                                foreach (var pair2 in ignoredCollisionPairs)
                                {

                                    if (node1Name == pair2.ObjectNameOne && node2Name == pair2.ObjectNameTwo ||
                                        node1Name == pair2.ObjectNameTwo && node2Name == pair2.ObjectNameOne)
                                    {
                                        collisionIgnored = false;
                                        break;
                                    }
                                }
                                if (collisionIgnored)
                                {
                                    Simulator.AddCollisionGroups(pair);

                                    if (IsRelevant.CheckBoth(x => x is StockNode, CNCSimNodeUtils.IsFixtureNode)
                                        || IsRelevant.CheckBoth(CNCSimNodeUtils.IsWorkpieceNode, CNCSimNodeUtils.IsFixtureNode))
                                    {
                                        // stock and fixture: always zero distance
                                        // workpiece and fixture: always zero distance
                                        Simulator.SetSafetyDistances(pair, CNCSim.SafetyDistances.CreateEmpty());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a pair is checked from the adjustable user settings. The checks run in a
        /// fixed order (tool–stock, tool–workpiece, tool–fixture, stock–fixture) and the first
        /// category that matches and is marked adjustable wins. A category that is not adjustable
        /// falls through, and if none applies, the definition-based fallback is returned unchanged.
        /// </summary>
        private bool CollisionCheckingBySettings(MachineItemNode node1, MachineItemNode node2, bool fallback)
        {
            var simParams = SimulationParameters;
            // A pair that includes any non-geometry node is never checked, whatever the fallback
            // says.
            if (!(node1 is GeometryNode) || !(node2 is GeometryNode))
                return false;

            var isRelevant = new CNCSimNodeUtils.NodePairChecker(node1, node2);

            if (isRelevant.CheckBoth(x => x is ToolNode, x => x is StockNode) && IsToolAgainstStockAdjustable)
            {
                return simParams.IsToolAgainstStockEnabled();
            }

            if (isRelevant.CheckBoth(x => x is ToolNode, CNCSimNodeUtils.IsWorkpieceNode) && IsToolAgainstWorkpieceAdjustable)
            {
                return simParams.IsToolAgainstWorkpieceEnabled();
            }

            if (isRelevant.CheckBoth(x => x is ToolNode, CNCSimNodeUtils.IsFixtureNode) && IsToolAgainstFixtureAdjustable)
            {
                return simParams.IsToolAgainstFixtureEnabled();
            }

            if (isRelevant.CheckBoth(x => x is StockNode, CNCSimNodeUtils.IsFixtureNode) && IsStockAgainstFixtureAdjustable)
            {
                return simParams.IsStockAgainstFixtureEnabled();
            }

            return fallback;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// True when the options are out of step with the setting: alerts are enabled but the
        /// default distances are empty, or alerts are disabled but the defaults are not empty. When
        /// they already agree it returns false.
        /// </summary>
        protected bool IsSetSafetyDistanceOptionsRequired()
        {
            return SimulationParameters.AreProximityAlertsEnabled() == Options.DefaultSafetyDistances.IsEmpty;
        }

        /// <summary>
        /// Options are rewritten only when IsSetSafetyDistanceOptionsRequired reports a mismatch,
        /// so the proximity tolerance is read when alerts switch on or off. When they already
        /// match, the options are left untouched.
        /// </summary>
        protected void SetSafetyDistanceOptions()
        {
            bool proximityAlertsEnabled = SimulationParameters.AreProximityAlertsEnabled();
            if (IsSetSafetyDistanceOptionsRequired())
            {
                if (proximityAlertsEnabled)
                {
                    Options.DefaultSafetyDistances =
                        new SafetyDistances(new CNCSim.SafetyDistances(
                            SimulationParameters.GetProximityAlertTolerance()));
                    // The tool-stock safety-distance check is enabled for all tool parts with the
                    // same proximity tolerance used for the defaults.
                    Options.SetSafetyDistanceCheckToolStockEnabled(true, ToolPartType.All);
                    Options.SetSafetyDistanceCheckToolStock(
                        SimulationParameters.GetProximityAlertTolerance(),
                        ToolPartType.All);
                }
                else
                {
                    Options.DefaultSafetyDistances =
                        new SafetyDistances(CNCSim.SafetyDistances.CreateEmpty());
                    Options.SetSafetyDistanceCheckToolStockEnabled(false, ToolPartType.All);
                }
            }
        }

        protected void SetVisual3DTool(Tool visual3DTool, SimulationTool simTool)
        {
            // When Disable_3DVisualTools is set, simTool keeps its own part meshes.
            if (!UbvsIniParams.Disable_3DVisualTools)
            {
                // The tool and shaft parts are overridden with meshes built from the Visual3D tool
                // at the configured tool mesh profile tolerance; the other parts are left as they
                // are.
                var mesh = MeshHelper.CreateToolMeshF(visual3DTool, SimulationData.Settings.Instance.Tolerances.ToolMeshProfileTolerance,
                    ToolMeshType.Tool);
                simTool.SetPartMeshOverride(ToolPartType.Tool, mesh);

                var meshVisual = MeshHelper.CreateToolMeshF(visual3DTool,
                    SimulationData.Settings.Instance.Tolerances.ToolMeshProfileTolerance, ToolMeshType.Shaft);
                simTool.SetPartMeshOverride(ToolPartType.Shaft, meshVisual);
            }
        }

        #endregion Utility Methods

        #region Events

        private void Simulator_RefineStarted(object sender, RefineStartedEventArgs e)
        {
            FireQualityDrawUpdate(false, QualityDrawEventArgs.DrawStatus.Started);
        }

        private void Simulator_RefineCompleted(object sender, SimulatorEventArgs e)
        {
            FireQualityDrawUpdate(false, QualityDrawEventArgs.DrawStatus.Ended);
        }

        public void Simulator_RefineCancelled(object sender, SimulatorEventArgs e)
        {
            FireQualityDrawUpdate(false, QualityDrawEventArgs.DrawStatus.Cancelled);
        }

        private void Simulator_RefineStepCompleted(object sender, SimulatorEventArgs e)
        {
            // Refinement steps can arrive on another thread, so triangulation is routed through
            // the simulation thread dispatcher.
            SimulationThreadDispatcher.InvokeIfRequired(Triangulate);
        }

        public void Simulator_RefineProgressUpdated(object sender, SimulatorProgressEventArgs e)
        {
            FireQualityDrawProgressUpdate(false, e.Progress);
        }

        private void Simulator_NodeDisposing(object sender, SimulatorEventArgs e)
        {
            // Tags are dropped as the engine disposes nodes, so NodeTags does not keep entries for
            // node ids that no longer exist.
            NodeTags.Remove(e.NodeId);
        }

        #endregion

        #region UserInterface Methods

        public void ApplyNodeDisplayAttributes(string nodeId, INodeDisplayAttributes attributes)
        {
                // Display attributes are applied while holding the simulation lock, so they do not
                // interleave with other work that takes the same lock.
                lock (GetSimulationLock())
            {
                    CNCSimNodeUtils.ApplyNodeDisplayAttributes(Simulator, nodeId, attributes, SimulationParameters);
            }
        }

        public void DumpEngine(TextWriter tw)
        {
            CNCSimNodeUtils.DumpEngine(Simulator, tw);
        }

        #endregion UserInterface Methods
        
        /// <summary>
        /// Returns a node of the requested kind in the place of toolNode. If toolNode already
        /// matches (additive when loadAdditiveTool is true, plain otherwise), the same node is
        /// returned and nothing changes. For example, an AdditiveToolNode with loadAdditiveTool
        /// false is replaced by a new plain ToolNode.
        /// </summary>
        protected MeldeRix.CNCSim.ToolNode LoadToolInMachineNodeForAdditiveSim(MeldeRix.CNCSim.ToolNode toolNode
                                                                                , bool loadAdditiveTool)
        {
            var oldNode = toolNode;
            bool nodeNeedsChange = false;

            if (toolNode is AdditiveToolNode)
            {
                if (!loadAdditiveTool)
                {
                    nodeNeedsChange = true;
                }
            }
            else
            {
                if (loadAdditiveTool)
                {
                    nodeNeedsChange = true;
                }
            }

            var newNode = toolNode;
            if (nodeNeedsChange)
            {
                if (loadAdditiveTool)
                {
                    newNode = Simulator.NodeFactory.CreateAdditiveToolNode();
                }
                else
                {
                    newNode = Simulator.NodeFactory.CreateToolNode();
                }

                // The replacement takes over the old node's parent, tags and name, so lookups by
                // name or tag find the new node. Its display attributes are then invalidated by
                // name before the old node is removed.
                newNode.Parent = toolNode.Parent;

                NodeTags.Move(toolNode.Id, newNode.Id);
                newNode.Name = toolNode.Name;

                InvalidateNodeDisplayAttributes(newNode.Name);

                Simulator.RemoveNode(oldNode);
            }

            return newNode;
        }

        /// <summary>
        /// Produces the holder mesh and possibly a replacement shaft mesh for a tool. The holder is
        /// shifted only when a shaft mesh is supplied and material is on for additive; otherwise
        /// the shaft is replaced with a new mesh that carries only the holder's units.
        /// </summary>
        protected void PrepareToolMeshes(SimulationTool newTool
                                       , bool isMaterialOnForAdditive
                                       , out ReadonlyMeshf toolMeshHolder
                                       , ref ReadonlyMeshf toolMeshShaft)
        {
            toolMeshHolder = newTool.GetPartMesh(ToolPartType.Holder);

            if (toolMeshShaft != null && isMaterialOnForAdditive)
            {
                // The holder is copied into a new mesh before it is transformed, so the tool's own
                // holder mesh is not moved.
                var clonned = new Meshf(toolMeshHolder.Units);
                clonned.Append(toolMeshHolder);

                // Offset along -Z equals the shaft length plus half the cutting-tool length. For
                // example, a shaft of 40 and a tool of 10 move the holder copy by -45.
                var shaftLength = newTool.Tool.GetToolPartLength(ToolPartFlags.Shaft)
                                  + newTool.Tool.GetToolPartLength(ToolPartFlags.Tool) * 0.5;
                using (var tm = new TransformationMatrix())
                {
                    tm.LoadIdentity();
                    tm.SetTranslationPartVector(new Vectorf(0, 0,
                        -(float) shaftLength));
                    clonned.Transform(tm);
                }

                toolMeshHolder = clonned;
            }
            else
            {
                toolMeshShaft = new Meshf(toolMeshHolder.Units);
            }
        }

        public override bool SetUseGPUSimulationFlag(bool value, bool gpuOnly)
        {
            // GPU mode is used only when both requested and detected at initialization. If
            // canUseGPUSimulation is false, a request for true returns false and sets the mode to
            // Off.
            useGPUSimulation = (value && canUseGPUSimulation);

            if (useGPUSimulation)
            {
                // gpuOnly selects brute force alone; otherwise brute force is combined with
                // algorithmic refinement.
                if (!gpuOnly)
                {
                    this.Options.SetGPUMode(GpuMode.BruteForce_And_AlgorithmRefinement);
                }
                else
                {
                    Options.SetGPUMode(GpuMode.BruteForce);
                }
            }
            else
            {
                Options.SetGPUMode(GpuMode.Off);

            }

            return useGPUSimulation;
        }

        /// <summary>
        /// Per-node values computed once before the pair loop, so the quadratic pairing does not
        /// recompute names, mounts, transforms or tool validation for each pair.
        /// </summary>
        private class NodeData
        {
            public GeometryNode Node;
            public TransformationNode WorkpieceTransformNode;
            public string Name;
            public string MountNodeName;
            public bool IsCollisionChecked;
            public bool IsValidForCollisionTolerance;
        }
    }
}
