/*
 * Renders a machine simulation: toolpaths for every tool and stock combination plus a wireframe,
 * on top of what the base class draws. The constructor builds one BackPlotter and one
 * ToolpathRendering for each ToolStockPair. Draw places each pair's toolpath at its stock's
 * transform and the wireframe at that transform relative to the default stock position.
 * GetStockTransform caches the latest live stock matrix per stock, and Draw, the focus transforms
 * and the wireframe bounding box read through it. Focus transforms are expressed relative to
 * SimulationData.Wcs; bounding boxes come from the simulation, from transformed backplotter and
 * wireframe boxes, or from a depth-only OpenGL pass under the simulation lock.
 */
using MeldeRix.CNCSimVisualization;
using MeldeRix.Interop;
using MeldeRix.Interop.Managed.Scene;
using MeldeRix.Scene;
using MeldeRix.Simulations;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
  public class MachineSimulationRendering : CNCSimSimulationRendering
  {
    private readonly MachineSimulation m_simulation;

    /// <summary>
    /// Built once in the constructor and only read afterwards, with one entry for each kinematics
    /// tool on each stock.
    /// </summary>
    private readonly IReadOnlyDictionary<ToolStockPair, BackPlotter> m_backplotters;
    private readonly Dictionary<ToolStockPair, ToolpathRendering> m_toolpathComponents;
    private readonly Dictionary<StockId, TransformationMatrixManaged> m_cachedStockTransforms;
    private readonly WireframeRendering m_wireframeComponent;
    /// <summary>
    /// Keeps its last value when the simulation is not initialized or no tool matrix is available.
    /// </summary>
    private TransformationMatrixManaged m_cachedToolTransform;

    /// <summary>
    /// True until the first Draw call, which registers the simulation and its stocks with the
    /// broadcaster.
    /// </summary>
    private bool isFirstDraw;

    public MachineSimulationRendering(MachineSimulation simulation, IRendering mainRender, IMachineDisplayAttributes machineRenderAdapter,
      IToolpathAnalysisChangedNotifier toolpathAnalysisChangedNotifier)
      : base(simulation, simulation.SimulationData, simulation.SimulationParameters, mainRender, machineRenderAdapter)
    {
      m_simulation = simulation;

      m_wireframeComponent = new WireframeRendering(simulation.SimulationData, simulation.SimulationParameters, mainRender);

      isFirstDraw = true;

      m_cachedStockTransforms = new Dictionary<StockId, TransformationMatrixManaged>();

      m_toolpathComponents = new Dictionary<ToolStockPair, ToolpathRendering>();
      var backplotters = new Dictionary<ToolStockPair, BackPlotter>();
      foreach (var stock in simulation.Stocks)
      {
        // Worked number: two stocks and four kinematics tools give eight pairs; each backplotter
        // is tied to the first arm or turret group and to its own tool.
        foreach (KeyValuePair<int, ToolWithMetaData> tool in SimulationData.Kinematics.Tools)
        {
          var pair = new ToolStockPair(tool.Value.ToolId, stock.Id, stock.Name);
          var backplotter = new BackPlotter(m_simulation.Operations, m_simulation.SimulationData.Settings,
            m_simulation.SimulationParameters, MainRendering.PickingIdTable, MainRendering.Broadcaster, toolpathAnalysisChangedNotifier,
            Optional.Some(SimulationData.ArmOrTurretAxisGroups.First()), Optional.Some(tool.Value))
          {
            LineCreator = MainRendering.TPCreatorProvider.GetMachineTPCreator(pair),
            PointCreator = MainRendering.TPCreatorProvider.GetMachineTPCreator(pair),
            QuickVerifyCreator = MainRendering.TPCreatorProvider.GetMachineTPCreator(pair),
            VectorCreator = MainRendering.TPCreatorProvider.GetMachineTPCreator(pair),
            WireVectorCreator = MainRendering.TPCreatorProvider.GetMachineTPCreator(pair),
          };

          backplotters.Add(pair, backplotter);

          // The last argument is true only for Backplot simulations.
          var toolpathRender = new ToolpathRendering(m_simulation.SimulationData, m_simulation.SimulationParameters, MainRendering, backplotter,
            m_simulation.SimType == SimulationType.Backplot);
          m_toolpathComponents.Add(pair, toolpathRender);
        }
      }
      m_backplotters = backplotters;
    }

    public override IEnumerable<BackPlotter> BackPlotters => m_backplotters.Values;

    public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays)
    {
      base.Draw(renderingOptions, transparentItems, overlays);

      // Registration happens once per instance, in the first Draw rather than in the constructor.
      if (isFirstDraw)
      {
        MainRendering.Broadcaster.Register(m_simulation);
        foreach(var stock in m_simulation.Stocks)
        {
          MainRendering.Broadcaster.Register(stock);
        }
        isFirstDraw = false;
      }

      foreach (KeyValuePair<ToolStockPair, BackPlotter> backPlotterGroup in m_backplotters)
      {
        // Pairs whose stock has neither a live nor a cached transform are skipped entirely,
        // including the wireframe draw.
        var stockTransform = GetStockTransform(backPlotterGroup.Key.StockId);
        if (stockTransform != null)
        {
          var glTransformMatrix = ManagedConverters.ConvertToOpenGL(stockTransform);
          GL.PushMatrix();
          GL.MultMatrix(ref glTransformMatrix);
          backPlotterGroup.Value.SetSimulationPosition(SimulationPosition, MainRendering.IsAtEnd);
          m_toolpathComponents[backPlotterGroup.Key].Draw(renderingOptions, transparentItems, overlays);
          // The additional transform is computed while the toolpath matrix is pushed but applied
          // after PopMatrix, so the wireframe is placed relative to the restored matrix, not
          // stacked on the stock transform.
          var additionalTransform = GetAdditionalGeometriesTransform(stockTransform);
          var glAdditionalTransformationMatrix = ManagedConverters.ConvertToOpenGL(additionalTransform);
          GL.PopMatrix();

          GL.PushMatrix();
          GL.MultMatrix(ref glAdditionalTransformationMatrix);
          // The wireframe is drawn inside the loop, once for each pair whose stock has a
          // transform.
          m_wireframeComponent.Draw(renderingOptions, transparentItems, overlays);
          GL.PopMatrix();
        }
      }

      DrawSectionPlanes(renderingOptions, transparentItems, overlays);
      DrawSmartMeasure(renderingOptions, transparentItems, overlays);
    }

    public override void FreeResources()
    {
      base.FreeResources();

      foreach (var toolpathRendering in m_toolpathComponents.Values)
      {
        toolpathRendering.FreeResources();
      }

      foreach (var backplotter in m_backplotters.Values)
      {
        backplotter.FreeResources();
      }
    }

    public override BoundingBoxFromOpenGL GetVisibleStockBoundingBox(StockId stockId)
    {
      // The simulation lock is held for the whole measurement, including the GL work and the state
      // reads.
      lock (m_simulation.GetSimulationLock())
      {
        BoundingBoxf boundingBox = null;
        float distanceBetweenPixels = 0.0f;

        if (OpenGLContextState.IsInitialized)
        {
          // Disposed explicitly at the end of this block, after PopAttrib.
          var openGLContextAutoRestore = new OpenGLContextAutoRestore(OpenGLContextState);

          GL.PushAttrib(AttribMask.AllAttribBits);

          // Must clear the buffer in case the last paint had the same transform as the bounding box paint below
          GL.Clear(ClearBufferMask.DepthBufferBit);
          GL.Enable(EnableCap.CullFace);
          GL.CullFace(CullFaceMode.Back);

          // Disable color writing, we only need the depth
          GL.ColorMask(false, false, false, false);
          GL.Enable(EnableCap.DepthTest);
          GL.DepthMask(true);
          GL.DepthFunc(DepthFunction.Lequal);
          double[] modelviewMatrix = null;
          double[] projMatrix = null;
          bool wasPainted = false;

          // Don't dispose the simulation state, it belongs to the generic simulation.
          var simulationState = m_simulation.GetState();

          // Every mounted, non-empty stock is drawn, not only the one named by stockId, and the
          // matrices kept are those returned by the last stock drawn.
          foreach (var stock in simulationState.Stocks.Values)
          {
            if (stock.IsMounted && !stock.IsEmpty)
            {
              // The |= keeps wasPainted true once any stock reports that it was drawn.
              wasPainted |= stock.DrawStockForBoundingBoxDetection(ViewModel, useInitialBoundingBox: false, drawBackFacesOnly: false, out modelviewMatrix, out projMatrix);
            }
          }

          // Finish runs on both outcomes and waits for the depth pass to complete before the
          // viewport is read and the helper samples.
          GL.Finish();

          if (wasPainted)
          {
            var viewPort = new int[4];
            GL.GetInteger(GetPName.Viewport, viewPort);

            var openGLContextState = new OpenGLContextState();
            openGLContextState.SetViewPort(viewPort);
            openGLContextState.ModelviewMatrix = ManagedConverters.ConvertToOpenGL(modelviewMatrix);
            openGLContextState.ProjectionMatrix = ManagedConverters.ConvertToOpenGL(projMatrix);

            const int zErrorFactor = 3;
            var boundingBoxHelper = new OpenGLBoundingBoxHelper(openGLContextState, zErrorFactor);
            boundingBoxHelper.SpiralFieldIteration(viewPort[0], viewPort[1], viewPort[2], viewPort[3], zErrorFactor);
            boundingBox = boundingBoxHelper.GetBoundingBox();
            // Worked number: a maximum error of 4.243 divided by 3 times the square root of 2
            // gives a spacing of 1.0.
            distanceBetweenPixels = boundingBoxHelper.GetMaxError() / (zErrorFactor * (float)Math.Sqrt(2));
          }
          GL.PopAttrib();
          openGLContextAutoRestore.Dispose();
        }

        return boundingBox != null ?
          new BoundingBoxFromOpenGL { BoundingBox = boundingBox, StockDistanceBetweenPixels = distanceBetweenPixels }
          : null;
      }
    }

    protected override BoundingBoxf GetSimulationBoundingBox(SimulationBoundingBoxType bboxType)
    {
      return m_simulation.GetBoundingBox(bboxType);
    }

    public override TransformationMatrixManaged GetStockTransform(StockId? stockId)
    {
      var simulationState = m_simulation.GetState();

      // With no stock id, the first mounted stock with a cached visual matrix is returned
      // uncached; the result is null if none qualifies or the state is null.
      if (stockId == null)
      {
        if (simulationState != null)
        {
          foreach (var stock in simulationState.Stocks.Values)
          {
            if (stock.IsMounted && stock.GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix globalVisualMatrix))
            {
              return (TransformationMatrixManaged)globalVisualMatrix;
            }
          }
        }

        return null;
      }

      // The cache updates only when the stock is mounted and its visual matrix is available;
      // otherwise the previous cached transform for the id, or null, is returned.
      if (simulationState != null && simulationState.Stocks.TryGetValue(stockId.Value, out var stockState) &&
        stockState.IsMounted
        && stockState.GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix matrix))
      {
        TransformationMatrixManaged stockTransformForToolpath;
        // A threading-move matrix takes priority over the visual matrix and, since no offset is
        // applied here, is stored as it is.
        if (stockState.StockToolpathMatrixForThreadingMove != null)
        {
          stockTransformForToolpath = stockState.StockToolpathMatrixForThreadingMove;
        }
        else {
          stockTransformForToolpath = (TransformationMatrixManaged)matrix;
        }
        // Cache the transform that was used to paint during this frame
        m_cachedStockTransforms[stockId.Value] = stockTransformForToolpath;
      }

      return DictionaryExtensions.GetValueOrDefault(m_cachedStockTransforms, stockId.Value);
    }

    protected override TransformationMatrixManaged GetToolFocusTransform()
    {
      if (m_simulation.IsInitialized)
      {
        // Don't dispose the simulation state, it belongs to the generic simulation.
        var simulationState = m_simulation.GetState();
        // Only the first tool in the state is used.
        if (simulationState.Tools.Any() && simulationState.Tools.First().Value
          .GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix matrix))

        {
          // Worked: the Wcs matrix multiplied by the inverse of the tool's visual matrix gives
          // identity when the tool sits exactly at the Wcs placement.
          m_cachedToolTransform =  SimulationData.Wcs.Cast() * (TransformationMatrixManaged)matrix.Inverted();
        }
      }
      return m_cachedToolTransform;
    }

    protected override TransformationMatrixManaged GetStockFocusTransform(StockId? stockId)
    {
      var stockTransform = GetStockTransform(stockId);
      if (stockTransform != null)
      {
        // Bring back the calculated transform to WorkingCoordinate system 
        return SimulationData.Wcs.Cast() * stockTransform.Inverted();
      }
      // Null when the stock has neither a live nor a cached transform.
      return null;
    }

    protected override TransformationMatrixManaged GetMultiWorkpieceFocusTransform()
    {
      // reset any other transformation. Screen will bring models to WCS and focus from there.
      // The transformation below here is independent of the machine's and the workpiece's placements.
      return SimulationData.Wcs.Cast();
    }

    protected override BoundingBoxf GetWireframeBoundingBox(bool visibleOnly)
    {
      var bbox = base.GetWireframeBoundingBox(visibleOnly);

      // Uses the first mounted stock's live matrix, as GetStockTransform does for a null id.
      var stockTransform = GetStockTransform(null);

      // The box is left untransformed when no mounted stock has a matrix.
      if (bbox != null && stockTransform != null)
      {
        var transform = GetAdditionalGeometriesTransform(stockTransform);
        bbox.LowerLeft.TransformPoint(transform);
        bbox.UpperRight.TransformPoint(transform);
      }

      return bbox;
    }

    protected override BoundingBoxf GetToolpathBoundingBox(bool visibleOnly)
    {
      // Hidden toolpaths give null when only visible parts count.
      if (visibleOnly && SimulationParameters.GetToolpathVis() == ComponentVisibility.Hide)
      {
        return null;
      }

      var bboxCalculator = new BoundingBoxCalculator();

      // Don't dispose the simulation state, it belongs to the generic simulation.
      var simulationState = m_simulation.GetState();
      if (simulationState != null)
      {
        foreach (var backplotter in m_backplotters)
        {
          // Only mounted stocks with a cached visual matrix contribute, using that live matrix
          // rather than a threading-move matrix from GetStockTransform.
          if (simulationState.Stocks.TryGetValue(backplotter.Key.StockId, out var stock) && stock.IsMounted
            && stock.GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix tempStockTransform))
          {
            var toolpathBB = backplotter.Value.GetBoundingBox(visibleOnly);
            if (toolpathBB != null)
            {
              // Only the two corner points are transformed, and the new box is built from the
              // results.
              toolpathBB = new BoundingBoxf(
                toolpathBB.LowerLeft.TransformedPoint((TransformationMatrixManaged)tempStockTransform),
                toolpathBB.UpperRight.TransformedPoint((TransformationMatrixManaged)tempStockTransform));

              bboxCalculator.Add(toolpathBB);
            }
          }
        }
      }
      return bboxCalculator.BoundingBox;
    }

    /// <summary>
    /// Gives the workpiece transform relative to the default stock position: when the workpiece
    /// sits exactly at DefaultStockPosition, the product with its inverse is identity and the
    /// wireframe stays where it was modelled.
    /// </summary>
    private TransformationMatrixManaged GetAdditionalGeometriesTransform(TransformationMatrixManaged workpieceTransformMatrix)
    {
      var defaultStockTransformOnMachine = m_simulation.SimulationData.DefaultStockPosition.Cast();
      return workpieceTransformMatrix * defaultStockTransformOnMachine.Inverted();
    }
  }
}
