/*
 * Base class for rendering CNCSim machine simulations through a MachineTreeViewModel. Simulator,
 * settings and highlight events only set volatile flags. The view model's MachineTreeSynchronized
 * handler reads those flags to rebuild the node and overlay lists and to reapply highlighting.
 * PrepareDraw runs before Draw: it prepares the view model, or requests another redraw during a
 * combined operation, and then calls BeforeDraw on each node. Draw adds the overlays, saves GL
 * state, updates the section planes and renders the nodes. Subclasses use DrawSmartMeasure and
 * DrawSectionPlanes. Dispose drops the event subscriptions, while FreeResources releases the view
 * model and the graphics pipeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.CNCSimVisualization.Experimental;
using MeldeRix.Simulations;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using MeldeRix.Streaming.Model;
using OpenTK.Graphics.OpenGL;
using Arrow = MeldeRix.CNCSimVisualization.Arrow;

namespace MeldeRix
{
	public abstract class CNCSimSimulationRendering
		: SimulationRendering,
			ISmartMeasureProvider,
			IInvokeHandler<MachineTreeViewModel>,
			ISectionPlaneSupportingSimulationRendering,
			IDisposable
	{
		/// <summary>
		/// Saved at the start of each Draw.
		/// </summary>
		protected OpenGLContextState OpenGLContextState { get; } = new OpenGLContextState();

		private bool disposed = false;
		private readonly CNCSimSimulation _simulation;
		private readonly OpenGLRenderingPipelineAccess _pipelineAccess;
		private readonly IMachineDisplayAttributes _machineRenderAdapter;
		private readonly SectionPlaneRendering _sectionPlaneComponent;
		/// <summary>
		/// Both lists are replaced as a whole by UpdateNodes rather than edited in place. The old
		/// entries are handed to MainRendering for deferred disposal.
		/// </summary>
		private LinkedList<RenderableNode> _renderableNodes;
		private LinkedList<NodeAttachedOverlay> _nodeAttachedOverlays;
		private readonly SmartMeasureRenderingComponent _smartMeasureRenderingComponent;
		private readonly CNCSimSmartMeasureAccess _smartMeasureAccess;
		/// <summary>
		/// Set by the highlight-change handler and cleared once UpdateVisuals has run.
		/// </summary>
		private bool _highlightStatusChanged;
		/// <summary>
		/// True between CombinedOperationStarting and CombinedOperationEnded; while it is set,
		/// PrepareDraw skips view model preparation and only asks for another redraw.
		/// </summary>
		private volatile bool _isInCombinedOperation;

		/// <summary>
		/// Both flags start true, so the first MachineTreeSynchronized call builds the node lists
		/// and applies the visuals.
		/// </summary>
		private volatile bool _updateVisualsRequired = true;
		private volatile bool _nodesCreatedOrRemoved = true;

		public CNCSimSimulationRendering(
			CNCSimSimulation simulation,
			DataProvider data,
			ISimStreamParameterAdapter parameters,
			IRendering mainRender,
			IMachineDisplayAttributes machineRenderAdapter) :
			base(simulation, data, parameters, mainRender)
		{
			_simulation = simulation;
			_sectionPlaneComponent = new SectionPlaneRendering(simulation.SimulationData, simulation, simulation.SimulationParameters, mainRender);
			_renderableNodes = new LinkedList<RenderableNode>();
			_nodeAttachedOverlays = new LinkedList<NodeAttachedOverlay>();
			_machineRenderAdapter = machineRenderAdapter;
			_machineRenderAdapter.NodeIsHighlightedChanged += MachineRenderAdapter_NodeIsHighlightedChanged;

			_pipelineAccess = new OpenGLRenderingPipelineAccess();
			// Registering this object as the invoke handler routes the view model's BeginInvoke
			// calls through the simulation thread dispatcher.
			ViewModel = new MachineTreeViewModel(_simulation.Simulator)
			{
				SimulationInvokeHandler = this
			};
			ViewModel.InitializeRenderingPipeline(_pipelineAccess);
			ViewModel.ExpertDrawModeEnabled = true;
			ViewModel.CollisionColoringEnabled = true;
			ViewModel.ShowRevolvedGeometriesWhenSpinningSynchronized = false;
			ViewModel.CollisionColor = SimulationParameters.GetCollisionColor();
			ViewModel.AutoViewRefineOptions.Delay = SimulationParameters.GetAdaptiveQualityZoomDelay();
			ViewModel.AutoViewRefineOptions.IsEnabled = SimulationParameters.IsAdaptiveQualityOnZoomEnabled();
			ViewModel.Invalidated += ViewModel_Invalidated;
			ViewModel.MachineTreeSynchronized += ViewModel_MachineTreeSynchronized;

			_simulation.Simulator.NodeCreated += Simulator_NodeCreated;
			// Added subtrees share the node-created handler, and removed subtrees share the
			// node-disposing handler.
			_simulation.Simulator.SubTreeAdded += Simulator_NodeCreated;
			_simulation.Simulator.SubTreeRemoved += Simulator_NodeDisposing;
			_simulation.Simulator.NodeDisposing += Simulator_NodeDisposing;
			simulation.SimulationData.Settings.RedrawRequired += SimulationSettings_RedrawRequired;

			simulation.CombinedOperationStarting += Simulation_CombinedOperationStarting;
			simulation.CombinedOperationEnded += Simulation_CombinedOperationEnded;

			_smartMeasureAccess = new CNCSimSmartMeasureAccess(ViewModel);
			_smartMeasureRenderingComponent = new SmartMeasureRenderingComponent(simulation.SimulationData, simulation.SimulationParameters, mainRender, _smartMeasureAccess, simulation.Stocks, simulation.SavingStockLock);
		}

		/// <summary>
		/// Unsubscribes every event hooked up in the constructor and disposes the backplotters and
		/// overlays. The view model and pipeline are left for FreeResources.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					_machineRenderAdapter.NodeIsHighlightedChanged -= MachineRenderAdapter_NodeIsHighlightedChanged;
					if (_simulation.Simulator != null)
					{
						_simulation.Simulator.NodeCreated -= Simulator_NodeCreated;
						_simulation.Simulator.SubTreeAdded -= Simulator_NodeCreated;
						_simulation.Simulator.SubTreeRemoved -= Simulator_NodeDisposing;
						_simulation.Simulator.NodeDisposing -= Simulator_NodeDisposing;
					}
					_simulation.SimulationData.Settings.RedrawRequired -= SimulationSettings_RedrawRequired;
					_simulation.CombinedOperationStarting -= Simulation_CombinedOperationStarting;
					_simulation.CombinedOperationEnded -= Simulation_CombinedOperationEnded;
					BackPlotters.DisposeAll();
					_renderableNodes.Clear();
					_nodeAttachedOverlays.DisposeAll();
					_nodeAttachedOverlays.Clear();
				}
				disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs the action through the simulation thread dispatcher while holding the simulation
		/// lock for the whole action.
		/// </summary>
		public void BeginInvoke(MachineTreeViewModel sender, Action action)
		{
			_simulation.SimulationThreadDispatcher.InvokeIfRequired(() =>
			{
				lock (_simulation.GetSimulationLock())
				{
					action();
				}
			});
		}

		public ISmartMeasureLabelHandler SmartMeasureLabelHandler => _smartMeasureRenderingComponent;

		public ISectionPlaneMap SectionPlaneMap => _sectionPlaneComponent.SectionPlaneMap;
		protected MachineTreeViewModel ViewModel { get; }

		public void PrepareDraw()
		{
			if (_isInCombinedOperation)
			{
				MainRendering.Broadcaster.TriggerRedrawRequired();
			}
			else
			{
				try
				{
					ViewModel.PrepareForDrawing();
				}
				catch (InteropException)
				{
					// The exception is swallowed only for the IOF flavour while operations are
					// still incomplete; in that case a redraw is requested so preparation is tried
					// again. Every other case rethrows.
					if (_simulation.SimulationData.IOFFlavour && !_simulation.Operations.IsComplete)
					{
						MainRendering.Broadcaster.TriggerRedrawRequired();
					}
					else
					{
						throw;
					}
				}
			}

			// BeforeDraw runs even when view model preparation was skipped or failed.
			foreach (var node in _renderableNodes)
			{
				node.BeforeDraw();
			}
		}

		public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<MeldeRix.CNCSimVisualization.IOverlayDrawCallback> overlays)
		{
			// Draw the base class stuff like coordinate system.
			base.Draw(renderingOptions, transparentItems, overlays);
			// overlays are all opaque so we can just add them into the list right away
			foreach (var overlay in _nodeAttachedOverlays)
			{
				overlays.Add(overlay);
			}

			OpenGLContextState.Save();
			// Section planes are not updated for IOF simulations, matching the check in
			// DrawSectionPlanes.
			if (_simulation.SimType != SimulationType.IOF)
			{
				UpdateSectionPlanes();
			}

			RenderItems(_renderableNodes, transparentItems, renderingOptions);
		}

		/// <summary>
		/// The view model events are unsubscribed before the view model is disposed, and the
		/// graphics resources are cleaned up before the pipeline is disposed.
		/// </summary>
		public override void FreeResources()
		{
			base.FreeResources();
			_smartMeasureRenderingComponent.Dispose();
			_smartMeasureAccess.Dispose();
			ViewModel.Invalidated -= ViewModel_Invalidated;
			ViewModel.MachineTreeSynchronized -= ViewModel_MachineTreeSynchronized;
			ViewModel.Dispose();
			_pipelineAccess.ResourceManager.CleanUpGraphicsResources();
			_pipelineAccess.Dispose();
		}

		/// <summary>
		/// Syncs the measure state from the view model. Drawing happens only when AutoLockTry
		/// acquires the stock-saving lock; otherwise nothing is drawn this frame.
		/// </summary>
		protected void DrawSmartMeasure(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays)
		{
			_smartMeasureAccess.SynchronizeFromViewModel();

			using (var autoLock = new AutoLockTry(_simulation.SavingStockLock))
			{
				if (autoLock.LockAcquired)
				{
					_smartMeasureRenderingComponent.Draw(renderingOptions, transparentItems, overlays);
				}
			}
		}

		/// <summary>
		/// Draws only when the simulation is not IOF, stock is not hidden and a simulation position
		/// exists.
		/// </summary>
		protected void DrawSectionPlanes(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays)
		{
			if (_simulation.SimType != SimulationType.IOF &&
				SimulationParameters.GetStockVis() !=
				ComponentVisibility.Hide &&
				SimulationPosition != null)
			{
				_sectionPlaneComponent.Draw(renderingOptions, transparentItems, overlays);
			}
		}

		private void UpdateSectionPlanes()
		{
			// A transparent stock uses its alpha scaled to 0 to 255; for example, alpha 0.5 gives
			// (int)127.5, which is 127. Any other visibility uses 255, fully opaque.
			int transparency = SimulationParameters.GetStockVis() == ComponentVisibility.Transparent ? (int)(SimulationParameters.GetStockAlpha() * 255) : 255;
			foreach (var stock in _simulation.Stocks)
			{
				IEnumerable<StockNode> nodes;
				// A machine stock contributes all of its chunks and an IOF stock its single node;
				// any other stock type throws.
				if (stock is MachineSimulationStock machineStock)
				{
					nodes = machineStock.Chunks;
				}
				else if (stock is IOFStock iofStock)
				{
					nodes = new[] { iofStock.Node };
				}
				else
				{
					throw new NotImplementedException();
				}

				// Stocks without nodes get no section planes at all.
				if (nodes.Any())
				{
					// The planes are shifted by the stock's custom shift if one is set, otherwise
					// by its initial mesh center.
					_sectionPlaneComponent.SectionPlaneMap.CreateSectionPlanesIfNotExistOrUpdateShift(stock.Id, stock.GetCustomSectionPlaneShift() ?? stock.GetInitialMeshCenter());
					var sectionPlanes = _sectionPlaneComponent.SectionPlaneMap.GetSectionPlanes(stock.Id);
					var config1 = new SectionPlaneConfiguration(sectionPlanes.First.NormalDirection)
						{
							IsSectionPlaneEnabled = sectionPlanes.First.Enabled,
							Shift = sectionPlanes.First.Shift,
							FillSection = true,
							SectionColor = Color.FromArgb(transparency, SimulationParameters.GetSectionPlaneColor())
						};
					var config2 = new SectionPlaneConfiguration(sectionPlanes.Second.NormalDirection)
					{
						IsSectionPlaneEnabled = sectionPlanes.Second.Enabled,
						Shift = sectionPlanes.Second.Shift,
						FillSection = true,
						SectionColor = Color.FromArgb(transparency, SimulationParameters.GetSectionPlaneColor())
					};
					var options = new SectionPlanesOptions()
					{
						FirstSectionConfiguration = config1,
						SecondSectionConfiguration = config2,
						AddHalfSpaces = true
					};
					// Every node of the stock receives the same options, so all of its chunks are
					// cut identically.
					foreach (var stockNode in nodes)
					{
						ViewModel.SetSectionPlanesOptions(stockNode, options);
					}
				}
			}
		}

		/// <summary>
		/// Renderable nodes are built only for geometry nodes that have a tag, while overlays are
		/// built for any tagged machine item node.
		/// </summary>
		private void UpdateNodes()
		{
			CNCSimNodeTags nodeTags = _simulation.NodeTags;
			var machineNode = (MachineItemNode)ViewModel.GetSimulator().MachineDefinition;
			var newRenderableNodes = new LinkedList<RenderableNode>(machineNode
				.FindAllBelow<GeometryNode>(SubtreeSearchType.All)
				.Where(x => nodeTags.ContainsKey(x.Id))
				.Select(x => new RenderableNode(x, nodeTags[x.Id], ViewModel, SimulationData, MainRendering)));
			var newNodeAttachedOverlays = new LinkedList<NodeAttachedOverlay>(machineNode
				.FindAllBelow<MachineItemNode>(SubtreeSearchType.All)
				.Where(x => nodeTags.ContainsKey(x.Id))
				.Select(x => new NodeAttachedOverlay(x, nodeTags[x.Id], ViewModel, MainRendering.SharedGraphicsResources)));

			// The old entries are passed to MainRendering for disposal instead of being disposed
			// here, after which the lists are swapped.
			foreach (var disposable in _renderableNodes.OfType<IDisposable>())
			{
				MainRendering.RegisterDispose(disposable);
			}

			foreach (var disposable in _nodeAttachedOverlays.OfType<IDisposable>())
			{
				MainRendering.RegisterDispose(disposable);
			}
			_renderableNodes = newRenderableNodes;
			_nodeAttachedOverlays = newNodeAttachedOverlays;
		}

		/// <summary>
		/// Reapplies highlighting to each tagged geometry node, then synchronizes every node and
		/// overlay. If any highlight update returns false, a redraw is requested and updateRequired
		/// is true, so the next synchronization tries again.
		/// </summary>
		private void UpdateVisuals(out bool updateRequired)
		{
			bool isSynced = true;

			((MachineItemNode)_simulation.Simulator.MachineDefinition).DoForEachBelow<GeometryNode>(SubtreeSearchType.All, geometryNode =>
			{
				if (_simulation.NodeTags.TryGetValue(geometryNode.Id, out var node))
				{
					var highlightStatus = _machineRenderAdapter.GetHighlightStatus(node);
					isSynced &= CNCSimNodeUtils.UpdateNodeHighlighting(ViewModel, highlightStatus, geometryNode);
				}
			});
			foreach (var node in _renderableNodes)
			{
				node.Synchronize();
			}
			foreach (var attachedOverlay in _nodeAttachedOverlays)
			{
				attachedOverlay.Synchronizie(_machineRenderAdapter);
			}

			if (!isSynced)
			{
				MainRendering.Broadcaster.TriggerRedrawRequired();
			}

			updateRequired = !isSynced;
		}

		private void SimulationSettings_RedrawRequired(object sender, EventArgs args)
		{
			_updateVisualsRequired = true;
		}

		private void Simulator_NodeCreated(object sender, SimulatorEventArgs e)
		{
			_updateVisualsRequired = true;
			_nodesCreatedOrRemoved = true;
		}

		/// <summary>
		/// Removal only forces a rebuild of the lists; unlike creation, it does not set the visuals
		/// flag.
		/// </summary>
		private void Simulator_NodeDisposing(object sender, SimulatorEventArgs e)
		{
			_nodesCreatedOrRemoved = true;
		}

		private void ViewModel_Invalidated(object sender, EventArgs e)
		{
			// Inactive renderings do not request redraws.
			if (IsActive())
			{
				// Let main rendering know that we need a redraw.
				MainRendering.Broadcaster.TriggerRedrawRequired();
			}
		}

		private void ViewModel_MachineTreeSynchronized(object sender, EventArgs args)
		{
			// The lists are rebuilt before the visuals are updated, so UpdateVisuals synchronizes
			// the new lists.
			if (_nodesCreatedOrRemoved)
			{
				UpdateNodes();
				_nodesCreatedOrRemoved = false;
			}

			if (_updateVisualsRequired || _highlightStatusChanged)
			{
				UpdateVisuals(out var updateRequired);
				// Stays true while highlighting is not yet synced, so the next synchronization
				// repeats the update.
				_updateVisualsRequired = updateRequired;
				_highlightStatusChanged = false;
			}
		}

		private void MachineRenderAdapter_NodeIsHighlightedChanged(object sender, EventArgs e)
		{
			_highlightStatusChanged = true;
			MainRendering.Broadcaster.TriggerRedrawRequired();
		}

		private void Simulation_CombinedOperationStarting(object sender, EventArgs args)
		{
			_isInCombinedOperation = true;
		}

		private void Simulation_CombinedOperationEnded(object sender, EventArgs args)
		{
			_isInCombinedOperation = false;
		}
	}
}
