/*
 * Draws a backplot-style simulation by layering the base drawing, the tool, a rotated toolpath,
 * and then fixtures and wireframe. The toolpath is drawn under a rotation matrix taken from the
 * move at the current simulation position. That matrix is cached and recomputed only when the
 * position changes. One BackPlotter is shared with the toolpath component, which draws what it
 * produces, and it is the only component that Dispose releases. Stock and focus transforms come
 * from the current move's machine position, or from the default stock position when there is none.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
	public class BackplotSimulationRendering
		: SimulationRendering,
			IDisposable
	{
		/// <summary>
		/// Set by the first Dispose call, so any later call, including the finalizer, does nothing.
		/// </summary>
		private bool disposed = false;

		#region private readonly variables
		readonly Simulation m_simulation;
		readonly ToolRendering m_toolComponent;
		readonly BackPlotter m_backplotter;
		readonly ToolpathRendering m_toolpathComponent;
		readonly WireframeRendering m_wireframeComponent;
		readonly StockRelatedObjectRendering m_fixtureComponent;
		#endregion

		#region private variables
		/// <summary>
		/// Holds the position that m_cachedRotationMatrix was computed for; it stays null until
		/// Draw first runs with a non-null position.
		/// </summary>
		SimulationPosition? m_previousSimulationPosition;
		TransformationMatrixManaged? m_cachedRotationMatrix;
		#endregion

		/// <summary>
		/// Returns a new one-element array on each access, wrapping the single backplotter.
		/// </summary>
		public override IEnumerable<BackPlotter> BackPlotters => new[] { m_backplotter };

		public BackplotSimulationRendering(Simulation simulation, IRendering mainRender, IToolpathAnalysisChangedNotifier toolpathAnalysisChangedNotifier)
			: base(simulation, simulation.SimulationData, simulation.SimulationParameters, mainRender)
		{
			m_simulation = simulation;
			m_toolComponent = new ToolRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender);
			m_wireframeComponent = new WireframeRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender);
			m_fixtureComponent = new StockRelatedObjectRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender);

			// The backplotter gets no arm or turret group and no tool. The upper wire holder line
			// and point creators use the wire creator, and every other creator uses the verify
			// creator.
			m_backplotter = new BackPlotter(
				m_simulation.Operations,
				m_simulation.SimulationData.Settings,
				m_simulation.SimulationParameters,
				MainRendering.PickingIdTable,
				MainRendering.Broadcaster,
				toolpathAnalysisChangedNotifier,
				Optional.None<ArmOrTurretAxisGroup>(),
				Optional.None<ITool>())
				{
					LineCreator = MainRendering.TPCreatorProvider.GetVerifyTPCreator() ,
					PointCreator = MainRendering.TPCreatorProvider.GetVerifyTPCreator() ,
					QuickVerifyCreator = MainRendering.TPCreatorProvider.GetVerifyTPCreator() ,
					VectorCreator = MainRendering.TPCreatorProvider.GetVerifyTPCreator() ,
					UpperWireHolderLineCreator = MainRendering.TPCreatorProvider.GetVerifyWireTPCreator(),
					UpperWireHolderPointCreator = MainRendering.TPCreatorProvider.GetVerifyWireTPCreator(),
					WireVectorCreator = MainRendering.TPCreatorProvider.GetVerifyTPCreator(),
				};

			// Passing the same backplotter lets this component draw the toolpath that the
			// backplotter produces.
			m_toolpathComponent = new ToolpathRendering(m_simulation.SimulationData, m_simulation.SimulationParameters, MainRendering, m_backplotter, true);
		}

		~BackplotSimulationRendering()
		{
			Dispose(false);
		}

		/// <summary>
		/// Only the backplotter is released, and only on an explicit Dispose; the finalizer path
		/// just marks the object disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					m_backplotter.Dispose();
				}
				disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public override void Draw(
			RenderingOptions renderingOptions,
			ICollection<RenderableItem> transparentItems,
			ICollection<MeldeRix.CNCSimVisualization.IOverlayDrawCallback> overlays)
		{
			base.Draw(renderingOptions, transparentItems, overlays);

			m_toolComponent.Draw(renderingOptions, transparentItems, overlays);

			// Pushed after the tool is drawn and popped before the fixtures, so the rotation below
			// affects only the toolpath.
			GL.PushMatrix();

			if (SimulationPosition != null)
			{
				// Repeated redraws at an unchanged position reuse the cached matrix instead of
				// looking the move up again.
				if (m_previousSimulationPosition == null || !m_previousSimulationPosition.Equals(SimulationPosition))
				{
					var currentMove = SimulationData.VerifyOperations.GetMove(SimulationPosition);

					m_cachedRotationMatrix = currentMove.GetRotationMatrix();

					m_previousSimulationPosition = SimulationPosition;
				}

				var matrix = m_cachedRotationMatrix!.ConvertToOpenGL();

				GL.MultMatrix(ref matrix);
			}

			// Runs even when the position is null, so the backplotter always receives the current
			// position and the end-of-simulation flag.
			m_backplotter.SetSimulationPosition(SimulationPosition, MainRendering.IsAtEnd);

			m_toolpathComponent.Draw(renderingOptions, transparentItems, overlays);

			GL.PopMatrix();

			// Fixtures need to be drawn after everything else is drawn so they're translucency is handled correctly
			m_fixtureComponent.Draw(renderingOptions, transparentItems, overlays);

			m_wireframeComponent.Draw(renderingOptions, transparentItems, overlays);
		}

		public override void FreeResources()
		{
			m_backplotter.FreeResources();
		}

		public override BoundingBoxFromOpenGL GetVisibleStockBoundingBox(StockId stockId)
		{
			throw new NotImplementedException();
		}

		protected override BoundingBoxf GetSimulationBoundingBox(SimulationBoundingBoxType bboxType)
		{
			return m_simulation.GetBoundingBox(bboxType);
		}

		/// <summary>
		/// Returns the first machine-position entry whose key matches the stock's lathe component,
		/// or the very first entry when stockId is null. If nothing matches or there is no current
		/// position, the default stock position is returned.
		/// </summary>
		public override TransformationMatrixManaged GetStockTransform(StockId? stockId)
		{
			if (m_simulation.CurrentPosition != null)
			{
				var currentMove = SimulationData.VerifyOperations.GetMove(m_simulation.CurrentPosition!);
				foreach (var kvp in currentMove.MachinePosition)
				{
					if (stockId != null)
					{
						if (stockId!.Value.ToLatheComponent() != kvp.Key)
							continue;
					}
					return kvp.Value;
				}
			}
			return SimulationData.DefaultStockPosition.Cast();
		}

		/// <summary>
		/// Builds the tool focus as the WCS multiplied by the inverse tool matrix of the current
		/// move. Returns null when there is no simulation position.
		/// </summary>
		protected override TransformationMatrixManaged? GetToolFocusTransform()
		{
			if (SimulationPosition != null)
			{
				var move = SimulationData.VerifyOperations.GetMove(m_simulation.CurrentPosition!);

				var toolMatrix = MainRendering.NativeVerifyMoveFunctions.GetToolMatrix(move);

				return SimulationData.Wcs.Cast() * toolMatrix.Inverted();
			}
			return null;
		}

		/// <summary>
		/// Built the same way as the tool focus, but with the inverse of the stock transform above.
		/// </summary>
		protected override TransformationMatrixManaged? GetStockFocusTransform(StockId? stockId)
		{
			return SimulationData.Wcs.Cast() * GetStockTransform(stockId).Inverted();
		}

		/// <summary>
		/// Returns a newly constructed matrix that does not depend on simulation state.
		/// </summary>
		protected override TransformationMatrixManaged? GetMultiWorkpieceFocusTransform()
		{
			return new TransformationMatrixManaged();
		}
	}
}
