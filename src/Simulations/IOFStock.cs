/*
 * Wraps one simulator stock node and its paired workpiece (target) geometry node, keeping both
 * named, tagged and parented correctly in the simulator tree. The constructor resolves tags and
 * the workpiece name from the machine tree. Initialize then fetches the simulator nodes by name,
 * loads the stock mesh and publishes a state snapshot, and InitializeTarget attaches the workpiece
 * mesh. Bookmark restore, resets and emptying create fresh nodes, move them under the old parent
 * and remove the old nodes. Most calls hold the simulation lock, while UpdateState publishes
 * snapshots under a separate lock so GetState can be read from other threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeRix.CNCSim;
using MeldeRix.Simulations.Caching;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using StockNode = MeldeRix.CNCSim.StockNode;
using TransformationNode = MeldeRix.CNCSim.TransformationNode;
using SimulatorOptions = MeldeRix.Simulations.Caching.SimulatorOptions;

namespace MeldeRix.Simulations
{
	public class IOFStock : Stock, IBookmarkSupportingStock, IThreadSafeStateProvider<IOFStockState>
	{
		/// <summary>
		/// Latest published snapshot. It is written only in UpdateState and read only in GetState,
		/// both under stateLock.
		/// </summary>
		private IOFStockState state;
		private readonly Simulator simulator;
		private readonly SimulatorOptions options;
		private StockNode m_stockNode;
		private MachineGeometryNode m_workpieceNode;
		private SimStreamColorScheme m_currentColorScheme;
		private bool m_colorSchemeInvalidated;
		/// <summary>
		/// Key tells CloneTarget to compare the workpiece's current global translation with Value
		/// and skip cloning when they are equal. InitializeTarget sets it, and
		/// SetIgnoreWorkpieceInitialTranlationForCloning clears only the Key.
		/// </summary>
		private KeyValuePair<bool, Vectorf> m_considerWorkpiceInitialTranslationOnCloning;
		private readonly MeldeRix.Streaming.Model.MachineTree.Node m_stockTag;
		private readonly MeldeRix.Streaming.Model.MachineTree.Node m_workpieceTag;
		private readonly string m_workpieceName;
		/// <summary>
		/// Guards only the state field, not the simulator nodes. Those are protected by the
		/// simulation lock.
		/// </summary>
		private readonly object stateLock = new object();

		public IOFStock(string id, IOFSimulation simulation, SimulatorOptions options)
			: base(new StockId(id), simulation)
		{
			simulator = simulation.Simulator;
			this.options = options;
			m_stockTag = simulation.SimulationData.MachineTree.Root.FindChildWithId(id);
			// Throws InvalidOperationException when no WorkpieceNode in the machine tree has an
			// AssociatedStockId equal to this stock's name.
			m_workpieceName = GetWorkpieceName(simulation.SimulationData.MachineTree, Id);
			m_workpieceTag = simulation.SimulationData.MachineTree.Root.FindChildWithId(m_workpieceName);
			// Starting invalidated makes the first Triangulate with nonzero quality apply the
			// color scheme, even if the scheme compares equal.
			m_colorSchemeInvalidated = true;
			LastWorkpieceTransformNode = null;
			WorkpieceOffsetFromLeftEdgeOfStock = 0;
			WorkpieceOffsetFromRightEdgeOfStock = 0;
			UseOffset = false;
			ToolpathOffsetData = 0;
			// Key false keeps CloneTarget from skipping until InitializeTarget has recorded a
			// translation.
			m_considerWorkpiceInitialTranslationOnCloning = new KeyValuePair<bool, Vectorf>(false, null);
			PlaneSizeReset = false;
		}

		/// <summary>
		/// Returns the shared snapshot reference. This is null until UpdateState first runs, which
		/// Initialize does as its last step.
		/// </summary>
		public IOFStockState GetState()
		{
			lock (stateLock)
				return state;
		}

		public void UpdateState()
		{
			// This should be called right after the CNCSim machine entity has been updated
			// and before the NodeUpdateFinished event is triggered.

			if (state == null
				|| Node.Id != state.NodeId
				|| IsMounted != state.IsMounted
				|| IsEmpty != state.IsEmpty
				|| UseOffset != state.UseOffset
				|| ToolpathOffsetData != state.ToolpathOffsetData
				|| StockToolpathMatrixForThreadingMove != state.StockToolpathMatrixForThreadingMove)
			{
				ResetInitialMeshCenter();
				// The threading-move matrix is passed as a Clone rather than as the live property
				// value.
				var newState = new IOFStockState(Node, Id.ToName(),
					IsMounted,
					IsEmpty,
					UseOffset,
					ToolpathOffsetData,
					StockToolpathMatrixForThreadingMove?.Clone());

				lock (stateLock)
				{
					state = newState;
				}

				// Raised outside the lock, after the new snapshot is already visible, so handlers
				// that call GetState see it.
				StateUpdated?.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler StateUpdated;

		public IOFSimulation Simulation => (IOFSimulation)base.Simulation;

		public float StockPrecision { get; set; }

		public bool AdditiveToolUsedInSimulation { get; set; }

		/// <summary>
		/// Empty when there is no node, when its handle is invalid, or when no stock mesh is set.
		/// </summary>
		public override bool IsEmpty => m_stockNode == null || !m_stockNode.IsValidHandle || !m_stockNode.IsStockSet;

		public int TargetId => m_workpieceNode.Id;

		public bool PlaneSizeReset { get; set; }

		/// <summary>
		/// On change, the setter records the old node's parent, swaps in the new node, and
		/// reapplies its name, tag and tolerances. It then reparents the node under the old parent,
		/// keeping its global position. Callers remove the old node themselves afterwards.
		/// </summary>
		public StockNode Node
		{
			get => m_stockNode;
			set
			{
				if (value != m_stockNode)
				{
					MachineItemNode parent = m_stockNode.Parent;
					m_stockNode = value;
					UpdateStockNodeProperties();
					simulator.SetParentNodeKeepCurrentGlobalPosition(m_stockNode, parent);
				}
			}
		}

		/// <summary>
		/// Besides swapping and reparenting like Node, it makes the new node's single mesh the
		/// hidden stock target if that mesh has triangles. It then recomputes the revolving
		/// tolerance.
		/// </summary>
		public MachineGeometryNode WorkpieceNode
		{
			get => m_workpieceNode;
			set
			{
				if (value != m_workpieceNode)
				{
					// ReSharper disable once UnusedVariable
					var curMatrixForDebug = m_workpieceNode.GlobalMatrix;
					MachineItemNode parent = m_workpieceNode.Parent;
					m_workpieceNode = value;
					UpdateWorkpieceNodeProperties();
					var mesh = GetTargetMesh();
					if (mesh?.TriangleCount > 0)
					{
						m_stockNode.SetTarget(mesh);
						m_stockNode.TargetDisplayInfo.Visibility = false;
					}
					simulator.SetParentNodeKeepCurrentGlobalPosition(m_workpieceNode, parent);
					SetRevolvingStrategyForWorkpieceNode();
				}
			}
		}

		/// <summary>
		/// Mounted means the stock node is attached to the simulator. The transform and bar-feed
		/// methods below do nothing unless this is true.
		/// </summary>
		public bool IsMounted => m_stockNode.IsAttachedToSimulator;

		public TransformationNode LastWorkpieceTransformNode { get; private set; }

		public float WorkpieceOffsetFromLeftEdgeOfStock { get; set; }

		public float WorkpieceOffsetFromRightEdgeOfStock { get; set; }

		public bool UseOffset { get; set; }

		public float ToolpathOffsetData { get; set; }

		/// <summary>
		/// The nodes are looked up by name and cast with as, so a node of another type leaves the
		/// field null. Properties are applied before InitializeMesh, and UpdateState runs last so
		/// the snapshot reflects the loaded mesh.
		/// </summary>
		public override void Initialize()
		{
			m_stockNode = simulator.GetNodeByName(Id.ToName()) as StockNode;
			UpdateStockNodeProperties();
			m_workpieceNode = simulator.GetNodeByName(m_workpieceName) as MachineGeometryNode;
			UpdateWorkpieceNodeProperties();
			InitializeMesh();
			UpdateState();
		}

		/// <summary>
		/// Looks up the workpiece mesh under this stock's name. If one exists, it becomes the
		/// workpiece node's geometry and the stock's hidden target. Otherwise both are cleared.
		/// </summary>
		public override void InitializeTarget()
		{
			lock (Simulation.GetSimulationLock())
			{
				if (Simulation.SimulationData.IOFData.Workpieces.TryGetValue(Id.ToName(), out Meshf workpiece))
				{
					Target = workpiece;
					m_workpieceNode.SetMeshes(new[] { Target });
					m_stockNode.SetTarget(Target);
					m_stockNode.TargetDisplayInfo.Visibility = false;
					m_colorSchemeInvalidated = true;

					// The edge offsets are taken only while the right offset is still 0. Example:
					// stock X 0..100 and workpiece X 10..90 give a right offset of 10 and a left
					// offset of 10.
					if (WorkpieceOffsetFromRightEdgeOfStock == 0 && m_stockNode.IsStockSet)
						SetOffset(m_stockNode.GetLocalBoundingBox(), Target.BoundingBox);
					
					Simulation.InvalidateNodeDisplayAttributes(m_workpieceNode.Name);
				}
				else
				{
					m_workpieceNode.ClearGeometry();
					m_stockNode.SetTarget(null);
				}
				SetRevolvingStrategyForWorkpieceNode();
				// Records the workpiece's global translation so CloneTarget can tell whether the
				// workpiece has moved since.
				m_considerWorkpiceInitialTranslationOnCloning = new KeyValuePair<bool, Vectorf>(true, m_workpieceNode.GlobalMatrix.GetTranslationPartVector());
			}
		}

		/// <summary>
		/// A quality of 0 makes this a no-op. Otherwise it writes quality and a zero refresh delay
		/// into the shared options, reapplies the color scheme only when it changed or was
		/// invalidated, and forces tessellation.
		/// </summary>
		public override void Triangulate()
		{
			lock (Simulation.GetSimulationLock())
			{
				int meshQuality = Simulation.GetTriangulationQuality(TriangulationFrameCacheMode.Disabled);
				if (meshQuality != 0)
				{
					options.StockMeshQualityRefreshDelay = TimeSpan.FromSeconds(0);
					options.StockMeshQualityDuringSimulation = meshQuality;

					// update current color scheme, if necessary
					SimStreamColorScheme colorScheme = Simulation.SimulationParameters.GetStockColorScheme();
					// The comparison happens before the field is overwritten, so it checks the new
					// scheme against the previously applied one.
					bool isEqualToCurrent = colorScheme.Equals(m_currentColorScheme);
					m_currentColorScheme = colorScheme;
					if (!isEqualToCurrent || m_colorSchemeInvalidated)
					{
						CNCSimNodeUtils.SetColorScheme(m_stockNode, Simulation.SimulationParameters, Simulation.Operations);
						m_colorSchemeInvalidated = false;
					}

					m_stockNode.ForceTessellation(false);
				}
			}
		}

		public override void Zoom(BoundingBoxf bbox)
		{
			lock (Simulation.GetSimulationLock())
			{
				// A null box zooms out one step, and a box zooms in to that region.
				if (bbox == null)
					m_stockNode.DecreaseZoom();
				else
					m_stockNode.IncreaseZoom(bbox);
			}
		}

		public override Meshf GetMesh(float tolerance)
		{
			lock (Simulation.GetSimulationLock())
				return m_stockNode.ExportMesh(tolerance);
		}

		/// <summary>
		/// Returns None for an empty stock. Otherwise it captures the stock binary, the local
		/// matrices of the adapter (first transformation node above the head), the head and the
		/// stock, and copies of the workpiece mesh and matrix when exactly one target mesh exists.
		/// </summary>
		public virtual IOptional<IStockBookmark> CreateBookmark()
		{
			lock (Simulation.GetSimulationLock())
			{
				if (!IsEmpty)
				{
					var stream = new MemoryStream();
					m_stockNode.SaveStockBinary(stream);
					// ToArray copies only the written data, not the unused part of the internal
					// buffer.
					byte[] data = stream.ToArray();

					var headNode = m_stockNode.FindFirstAbove<MachineItemNode>(CNCSimNodeUtils.IsHeadNode);
					TransformationMatrixManaged adapterMatrix = headNode.FindFirstAbove<TransformationNode>().LocalMatrix;
					TransformationMatrixManaged headMatrix = headNode.LocalMatrix;
					TransformationMatrixManaged stockMatrix = m_stockNode.LocalMatrix;
					Optional<Meshf> workpieceMesh = Optional.None<Meshf>();
					Optional<TransformationMatrixManaged> workpieceMatrix = Optional.None<TransformationMatrixManaged>();

					var targetMesh = GetTargetMesh();
					if (targetMesh != null)
					{
						workpieceMesh = new Meshf(targetMesh);
						workpieceMatrix = new TransformationMatrixManaged(m_workpieceNode.LocalMatrix);
					}

					return Optional.Some<IStockBookmark>(new IOFStockBookmark(data, adapterMatrix, headMatrix, stockMatrix,
						workpieceMesh, workpieceMatrix));
				}

				return Optional.None<IStockBookmark>();
			}
		}

		/// <summary>
		/// The bookmark must be an IOFStockBookmark, or the cast throws. The new stock node is
		/// assigned through Node so it inherits the old parent before the old node is removed. The
		/// captured local matrices are written back as base matrices.
		/// </summary>
		public void LoadFromBookmark(IOptional<IStockBookmark> stockBookmark)
		{
			lock (Simulation.GetSimulationLock())
			{
				if (stockBookmark.HasValue)
				{
					var bookmark = (IOFStockBookmark)stockBookmark.Value;

					var newNode = simulator.NodeFactory.CreateStockNode();
					newNode.SetStockBinary(new MemoryStream(bookmark.VerifierData));

					var oldNode = Node;
					Node = newNode;
					simulator.RemoveNode(oldNode);

					m_stockNode.FindFirstAbove<MachineItemNode>(CNCSimNodeUtils.IsHeadNode)
						.FindFirstAbove<TransformationNode>().BaseMatrix = bookmark.WorkpieceAdapterMatrix;
					// The head matrix is written to the stock node's direct parent.
					m_stockNode.Parent.BaseMatrix = bookmark.HeadMatrix;
					m_stockNode.BaseMatrix = bookmark.StockMatrix;

					var oldWNode = WorkpieceNode;
					var newWNode = simulator.NodeFactory.CreateMachineGeometryNode();

					if (bookmark.WorkpieceMesh.HasValue)
					{
						var wMesh = bookmark.WorkpieceMesh.Value;
						newWNode.SetMeshes(new[] { wMesh });
					}
					// The workpiece node is swapped directly rather than through WorkpieceNode, so
					// the target is built further down instead.
					m_workpieceNode = newWNode;
					UpdateWorkpieceNodeProperties();
					simulator.SetParentNodeKeepCurrentGlobalPosition(m_workpieceNode, oldWNode.Parent);
					simulator.RemoveNode(oldWNode);
					Simulation.InvalidateNodeDisplayAttributes(newWNode.Name);

					if (bookmark.WorkpieceMatrix.HasValue)
					{
						var wMatrix = bookmark.WorkpieceMatrix.Value;
						m_workpieceNode.BaseMatrix = wMatrix;

						// The target is the workpiece mesh moved by the workpiece matrix, then by
						// the inverse of the stock matrix's translation. Example: a workpiece at
						// +5 X and a stock at +20 X move a vertex at x=0 to 5, then to -15.
						var targetMesh = new Meshf(GetTargetMesh());
						targetMesh.Transform(wMatrix);
						var stockMatrixInverse = bookmark.StockMatrix.Inverted().GetTranslationPart();
						targetMesh.Transform(stockMatrixInverse);

						m_stockNode.SetTarget(targetMesh);
						m_stockNode.TargetDisplayInfo.Visibility = false;
					}
					SetRevolvingStrategyForWorkpieceNode();
				}
				else if (m_stockNode.NumberOfTriangles > 0)
				{
					// With no bookmark, the stock and target are cleared only if the stock
					// currently has triangles.
					m_stockNode.RemoveStock();
					SetEmptyTargetMesh();
				}
			}
		}

		/// <summary>
		/// Returns None when the point is not on the stock surface. A tool id of -1 means no tool;
		/// otherwise the first job in that operation targeting this stock supplies ToolId.
		/// </summary>
		public override Optional<StockSurfaceInfo> TryGetSurfaceInfoAt(Point3d<float> point)
		{
			lock (Simulation.GetSimulationLock())
			{
				var surfacePointInfo = m_stockNode.GetSurfacePointInfo(point);
				if (surfacePointInfo.isValid)
				{
					var stockSurfaceInfo = new StockSurfaceInfo
					{
						Collision = surfacePointInfo.isColliding,
						Deviation = surfacePointInfo.deviation
					};

					if (surfacePointInfo.simulationToolId != -1)
					{
						foreach (var job in Simulation.SimulationData.IOFData.Operations[surfacePointInfo.simulationToolId].Tools.Values)
						{
							if (job.TargetStockId.HasValue)
							{
								if (job.TargetStockId.Value == Id.ToName())
								{
									stockSurfaceInfo.ToolId = Optional.Some(job.Tool.ToolId);
									break;
								}
							}
						}
					}

					return Optional.Some(stockSurfaceInfo);
				}

				return Optional.None<StockSurfaceInfo>();
			}
		}

		/// <summary>
		/// Uses a try-lock, so if the simulation lock is busy or no stock is set it returns null
		/// instead of waiting. Example: bounding-box center X 50 and initial-mesh center X 40 give
		/// a plane shift of 10 in X, and with UseOffset and an offset of 5 the result's X is 55.
		/// </summary>
		protected override Vectorf CalculateInitialMeshCenter()
		{
			using (var l = new AutoLockTry(Simulation.GetSimulationLock()))
				if (l.LockAcquired)
				{
					if (m_stockNode.IsStockSet)
					{
						m_stockNode.RefreshLocalBoundingBox();
						Vectorf center = m_stockNode.GetLocalBoundingBox().Center;
						Vectorf currCenter = m_stockNode.GetInitialStockMesh().BoundingBox.Center;
						SetCustomSectionPlaneShift(center - currCenter);
						PlaneSizeReset = true;

						if (UseOffset)
							center.X += ToolpathOffsetData;
						return center;
					}
				}
			return null;
		}

		/// <summary>
		/// When the stock is not mounted, this returns a freshly constructed matrix.
		/// </summary>
		public TransformationMatrixManaged GetWorkpieceTransform()
		{
			var workpieceTransformMatrix = new TransformationMatrixManaged();
			if (IsMounted)
			{
				workpieceTransformMatrix = CNCSimNodeUtils.FindWorkpieceTransformNode(m_stockNode).BaseMatrix;
			}
			return workpieceTransformMatrix;
		}

		public void SetWorkpieceTransform(TransformationMatrixManaged matrix)
		{
			if (IsMounted)
			{
				CNCSimNodeUtils.FindWorkpieceTransformNode(m_stockNode).BaseMatrix = matrix;
			}
		}

		public void ResetWorkpieceTransform()
		{
			if (IsMounted)
			{
				CNCSimNodeUtils.FindWorkpieceTransformNode(m_stockNode).BaseMatrix = new TransformationMatrixManaged();
			}
		}

		/// <summary>
		/// Without force, a stock whose volume reached 0 is reset only if the IOF data holds a
		/// stock mesh with triangles for this id. A reset clears the bar-feed shift, forgets the
		/// applied scheme, rebuilds both nodes, reruns both initializers and clears the toolpath
		/// offset.
		/// </summary>
		public void ResetIfNoMaterialLeft(bool forceReset)
		{
			lock (Simulation.GetSimulationLock())
			{
				// Termination condition 1: volume is 0 (totally removed)
				// In case the stock shape wasn't described (so irregular workpiece geometry), but in IOF data there was a workpiece given,
				// we don't want to reset the simulator and remove workpiece, as we'd have no information on which workpiece is removed.
				if (!forceReset && m_stockNode.GetVolume() == 0)
				{
					if (Simulation.SimulationData.IOFData.Stocks.TryGetValue(Id.ToName(), out var originalStock))
					{
						if (originalStock != null && originalStock.TriangleCount > 0)
						{
							forceReset = true;
						}
					}
				}

				if (forceReset)
				{
					if (HasBarFeedAdvanceData())
					{
						ResetBarFeedTransformData();
					}

					m_currentColorScheme = null;
					var oldStockNode = m_stockNode;
					Node = simulator.NodeFactory.CreateStockNode();
					simulator.RemoveNode(oldStockNode);
					var oldWorkpieceNode = m_workpieceNode;
					m_workpieceNode = simulator.NodeFactory.CreateMachineGeometryNode();
					UpdateWorkpieceNodeProperties();
					simulator.SetParentNodeKeepCurrentGlobalPosition(m_workpieceNode, oldWorkpieceNode.Parent);
					simulator.RemoveNode(oldWorkpieceNode);
					Initialize();
					InitializeTarget();
					ToolpathOffsetData = 0;
					UseOffset = false;
				}
				else
				{
					if (UseOffset)
						ToolpathOffsetData = m_stockNode.GlobalMatrix.GetTranslationPartVector().X;
				}
				// Runs in both branches, so the mesh center and plane size are recomputed after
				// every call.
				ResetInitialMeshCenter();
				PlaneSizeReset = true;
			}
		}

		/// <summary>
		/// Does nothing when the volume is already 0. The workpiece node is rebuilt only if it has
		/// meshes, and it is placed under the stock's previous parent without keeping its global
		/// position.
		/// </summary>
		public void InitializeEmptyMesh()
		{
			lock (Simulation.GetSimulationLock())
			{
				if (m_stockNode.GetVolume() != 0)
				{
					m_currentColorScheme = null;
					var parent = m_stockNode.Parent;
					var previousStockNode = m_stockNode;
					Node = simulator.NodeFactory.CreateStockNode();
					simulator.RemoveNode(previousStockNode);

					//remove the target workpiece too
					if (m_workpieceNode.GetMeshes().Any())
					{
						simulator.RemoveNode(m_workpieceNode);
						m_workpieceNode = simulator.NodeFactory.CreateMachineGeometryNode();
						UpdateWorkpieceNodeProperties();
						SetEmptyTargetMesh();
						simulator.SetParentNode(m_workpieceNode, parent);
						SetRevolvingStrategyForWorkpieceNode();
					}
				}
			}
		}

		/// <summary>
		/// Clears the workpiece geometry and the stock target together so they stay consistent.
		/// </summary>
		public void SetEmptyTargetMesh()
		{
			lock (Simulation.GetSimulationLock())
			{
				m_workpieceNode.SetMeshes(new Meshf[0]);
				m_stockNode.SetTarget(null);
				m_stockNode.TargetDisplayInfo.Visibility = false;
			}
		}

		/// <summary>
		/// Shifts a copy of the original workpiece along X so its edge keeps the recorded offset
		/// from the matching stock edge. A positive X component of direction aligns to the left
		/// edge, and any other value aligns to the right. Example: right offset 10, workpiece
		/// 10..90 and stock now 0..80 give a translation of -(10+90-80) = -20, so the workpiece
		/// sits at -10..70.
		/// </summary>
		public void CloneTarget(Vectorf direction)
		{
			// This method assumes that the workpiece should be aligned with the parallel side of the stock bounding box.
			// In most cases, this should be okay, but it may not be accurate for more complex parts.

			lock (Simulation.GetSimulationLock())
			{
				if (Simulation.SimulationData.IOFData.Workpieces.TryGetValue(Id.ToName(), out Meshf originalWorkpiece))
				{
					if (m_considerWorkpiceInitialTranslationOnCloning.Key && m_considerWorkpiceInitialTranslationOnCloning.Value != null)
					{
						var worpieceDisp = m_considerWorkpiceInitialTranslationOnCloning.Value;
						var curGlobalMatrix = m_workpieceNode.GlobalMatrix.GetTranslationPartVector();
						// The workpiece has not moved since InitializeTarget recorded its
						// position, so the existing target is kept.
						if (worpieceDisp.Equals(curGlobalMatrix))
						{
							return;
						}
					}

					var clonedMesh = new Meshf(originalWorkpiece);

					//refresh stock's local bounding box
					m_stockNode.RefreshLocalBoundingBox();

					var stockLocalBBox = m_stockNode.GetLocalBoundingBox();

					var originalWorkpieceBBox = originalWorkpiece.BoundingBox;

					var localTransformMatrix = new TransformationMatrixManaged();

					float directionValue = direction * new Vectorf(1.0f, 0.0f, 0.0f);

					var translation = new Vectorf(0, 0, 0);

					if (directionValue > 0)
					{
						// We would need offset from the left edge of stock
						translation.X = WorkpieceOffsetFromLeftEdgeOfStock + stockLocalBBox.LowerLeft.X - originalWorkpieceBBox.LowerLeft.X;
					}
					else
					{
						// We would need offset from the right edge of stock
						translation.X = -(WorkpieceOffsetFromRightEdgeOfStock + originalWorkpieceBBox.UpperRight.X - stockLocalBBox.UpperRight.X);
					}

					// offset
					localTransformMatrix.SetTranslationPartVector(translation);

					clonedMesh.Transform(localTransformMatrix);

					// The stock receives its own copy in stock-local coordinates. The same mesh is
					// then moved by the stock's global translation for the workpiece node.
					m_stockNode.SetTarget(new Meshf(clonedMesh));
					m_stockNode.TargetDisplayInfo.Visibility = false;
					SetRevolvingStrategyForWorkpieceNode();

					var stockMatrix = m_stockNode.GlobalMatrix.GetTranslationPart();
					clonedMesh.Transform(stockMatrix);
					m_workpieceNode.SetMeshes(new[] { clonedMesh });
					Simulation.InvalidateNodeDisplayAttributes(m_workpieceNode.Name);
				}
			}
		}

		/// <summary>
		/// Returns null unless the workpiece node holds exactly one mesh, so zero or several meshes
		/// count as no target.
		/// </summary>
		public ReadonlyMeshf GetTargetMesh()
		{
			var targets = m_workpieceNode.GetMeshes();
			return targets.Count() == 1 ? targets.First() : null;
		}

		/// <summary>
		/// Element [0,3] is the X translation of the adapter's base matrix. Example: a current
		/// value of 12 plus a bar-feed value of 3 gives 15.
		/// </summary>
		public void KeepBarFeedPositionForRestart(float barFeedAxisValue)
		{
			if (IsMounted)
			{
				// Bar feed advance case:
				// Adapter transform matrix's X value will keep track of the bar feed shift
				// -> m_stockNode.FindFirstAbove(CNCSimNodeUtils.IsHeadNode)  =>  findFirstAboveHead
				// -> .FindFirstAbove<TransformationNode>()               =>  findFirstBaseTransformationNode (with global matrix X=0 when at home)
				// -> .BaseMatrix                                         =>  adapter local matrix

				var baseTransformNode = m_stockNode.FindFirstAbove<MachineItemNode>(CNCSimNodeUtils.IsHeadNode)
					.FindFirstAbove<TransformationNode>();
				TransformationMatrixManaged baseTransformMatrix = baseTransformNode.BaseMatrix;
				baseTransformMatrix[0, 3] += barFeedAxisValue;       // to set the preserved X value
				baseTransformNode.BaseMatrix = baseTransformMatrix;
			}
		}

		public bool HasBarFeedAdvanceData()
		{
			// True only when mounted and the adapter's X translation is nonzero.
			return IsMounted &&
				!(m_stockNode.FindFirstAbove<MachineItemNode>(CNCSimNodeUtils.IsHeadNode)
					.FindFirstAbove<TransformationNode>().BaseMatrix[0, 3] == 0);
		}

		public void ResetBarFeedTransformData()
		{
			if (IsMounted)
			{
				var baseTransformNode = m_stockNode.FindFirstAbove<MachineItemNode>(CNCSimNodeUtils.IsHeadNode)
					.FindFirstAbove<TransformationNode>();
				// Replaces the whole adapter base matrix, not just its X translation.
				baseTransformNode.BaseMatrix = new TransformationMatrixManaged();
			}
		}

		/// <summary>
		/// Runs whenever a stock node is assigned. It maps the node id to the stock tag, applies
		/// the name, collision marking, auto-refine settings (delay in milliseconds) and
		/// tolerances, and invalidates its display attributes.
		/// </summary>
		private void UpdateStockNodeProperties()
		{
			Simulation.NodeTags[m_stockNode.Id] = m_stockTag;
			m_stockNode.Name = Id.ToName();
			m_stockNode.SharpEdgeComputationEnabled = true;
			m_stockNode.CollisionMarkingEnabled = true;
			m_stockNode.CollisionMarkingColor = Simulation.SimulationParameters.GetCollisionColor();
			m_stockNode.CollisionMarkingFlags = CollisionMarkingFlags.LocalizeCollisionToToolProfile;
			m_stockNode.AutoRefineOptions.IsAutoRefineEnabled = Simulation.SimulationParameters.IsAdaptiveQualityBackgroundEnabled();
			m_stockNode.AutoRefineOptions.AutoRefineDelay =
				(int)Simulation.SimulationParameters.GetAdaptiveQualityDelay().TotalMilliseconds;
			m_stockNode.IsClampingRequired = false;

			CNCSimNodeUtils.SetStockId(m_stockNode, Id);
			CNCSimNodeUtils.SetStockTolerances(simulator, m_stockNode, Simulation.SimulationParameters.GetCuttingTolerance(), Simulation.SimulationParameters.GetCollisionTolerance());
			Simulation.InvalidateNodeDisplayAttributes(Id.ToName());
		}

		private void UpdateWorkpieceNodeProperties()
		{
			// Keyed by the current node id, so each replacement node gets its own tag entry.
			Simulation.NodeTags[m_workpieceNode.Id] = m_workpieceTag;
			m_workpieceNode.Name = m_workpieceName;
			m_workpieceNode.SetIsWorkpieceNode();
		}

		public void SetIgnoreWorkpieceInitialTranlationForCloning()
		{
			// Keeps the recorded translation and clears only the flag, so CloneTarget no longer
			// skips.
			m_considerWorkpiceInitialTranslationOnCloning = new KeyValuePair<bool, Vectorf>(false, m_considerWorkpiceInitialTranslationOnCloning.Value);
		}

		public void UpdateLastWorkpieceTransformNode()
		{
			if (IsMounted)
			{
				// Left unchanged while the stock is not mounted.
				LastWorkpieceTransformNode = m_stockNode.FindFirstAbove<TransformationNode>(CNCSimNodeUtils.IsWorkpieceTransformNode);
			}
		}

		public void InvalidateColorScheme()
		{
			m_colorSchemeInvalidated = true;
		}

		/// <summary>
		/// Precision comes from the stock bounding box and the sample count. StockPrecision gates
		/// the revolving tolerance, with 0 disabling it.
		/// </summary>
		private void InitializeMesh()
		{
			if (Simulation.SimulationData.IOFData.Stocks.TryGetValue(Id.ToName(), out Meshf stock) && stock != null)
			{
				m_stockNode.SetPrecisionFromBoundingBox(stock.BoundingBox, Simulation.SimulationParameters.GetNumSamples(true));
				StockPrecision = m_stockNode.Precision;
				if (AdditiveToolUsedInSimulation)
				{
					var stockSearchBixBbox = stock.BoundingBox;
					// With an additive tool, the search box is the stock box inflated by its own
					// diagonal, giving room for material beyond the initial stock.
					stockSearchBixBbox.Inflate(stockSearchBixBbox.Diagonal);
					m_stockNode.SetStockMesh(stock, stockSearchBixBbox);
				}
				else
				{
					m_stockNode.SetStockMesh(stock, Simulation.SimulationParameters.GetToolMeshProfileTolerance());
				}
			}
			else
			{
				StockPrecision = 0f;
				m_stockNode.RemoveStock();
			}
		}

		private void SetOffset(BoundingBoxf stockBBox, BoundingBoxf workpieceBBox)
		{
			// Offsets are gaps on X between matching edges. They stay positive while the workpiece
			// lies inside the stock.
			WorkpieceOffsetFromRightEdgeOfStock = stockBBox.UpperRight.X - workpieceBBox.UpperRight.X;
			WorkpieceOffsetFromLeftEdgeOfStock = workpieceBBox.LowerLeft.X - stockBBox.LowerLeft.X;
		}

		/// <summary>
		/// The tolerance is the larger of a size term and a fixed radius. Example: precision 0.5
		/// and a largest diagonal component of 200 give 0.0025*0.5*200 = 0.25, against a radius of
		/// 0.003 for non-inch units, so 0.25 is used.
		/// </summary>
		private void SetRevolvingStrategyForWorkpieceNode()
		{
			// Set the geometry revolving size of the workpiece
			if (StockPrecision != 0)
			{
				var mesh = GetTargetMesh();
				if (mesh != null)
				{
					var meshDiagonal = mesh.BoundingBox.DiagonalVector;

					// From prototype:
					// 0.0025 * precision * max(max(meshDiagonal.x, meshDiagonal.y), meshDiagonal.z)
					double factor1 = 0.0025 * StockPrecision * Math.Max(Math.Max(meshDiagonal.X, meshDiagonal.Y), meshDiagonal.Z);

					// From prototype:
					// meshDiagonal.Units == Unit::INCH ? 0.1524 : 0.006
					// The part tube is 1*0.125inch or 3mm*0.125mm hollow shaft, so its smallest dimension is taken as workpiece's smallest dimension.
					// -> Taking the radius of the tube is accurate to use
					double factor2 = (mesh.Units == Unit.INCH ? 0.1524 : 0.006) / 2.0;

					double revolvingTolerance = Math.Max(factor1, factor2);
					var geometryRevolvingStrategy = new GeometryRevolvingStrategy(GeometryRevolvingStrategyStrategy.StrategyAuto)
					{
						Tolerance = new GeometryDependentValuef((float)revolvingTolerance, InterpretationType.Absolute)
					};
					m_workpieceNode.GeometryRevolvingStrategy = geometryRevolvingStrategy;
				}
			}
		}

		private static string GetWorkpieceName(MachineTree machineTree, StockId stockId)
		{
			// Returns the Id of the first workpiece node whose associated stock id matches this
			// stock's name.
			foreach (var workpieceNode in machineTree.Root.FindAll<WorkpieceNode>())
			{
				if (workpieceNode.AssociatedStockId == stockId.ToName())
				{
					return workpieceNode.Id;
				}
			}
			throw new InvalidOperationException("Stock node not found.");
		}

		public void SetColorId(int id)
		{
			// Writes the value to the current stock node only, so a node created later does not
			// carry it.
			m_stockNode.CustomId = id;
		}
	}
}
