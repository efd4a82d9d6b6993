/*
 * Renders a simulation in which each stock gets its own toolpath display, on top of what the base
 * class draws. The constructor builds one BackPlotter and one ToolpathRendering for each stock and
 * arm-or-turret group, both stored under the same ArmOrTurretStockPair key. Draw, FreeResources,
 * GetToolpath and GetToolpathBoundingBox walk the backplotters and find the matching renderer by
 * that key. GetStockTransform reads the live stock matrix from the simulation state and caches it
 * per stock; Draw and the focus methods read through it, so a stock whose matrix can't be read
 * this frame keeps its last cached placement. Bounding boxes come from the simulation, from
 * backplotter boxes moved into stock placement, or from a depth-only OpenGL pass.
 */
using MeldeRix.CNCSimVisualization;
using MeldeRix.Interop.Managed.Scene;
using MeldeRix.Scene;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
  public class IOFSimulationRendering : CNCSimSimulationRendering
  {
    private readonly IOFSimulation m_simulation;

    /// <summary>
    /// Filled once in the constructor from a local dictionary and only read afterwards; it stays
    /// empty for jog-machine simulations, so the loops in Draw, GetToolpath and the bounding box
    /// code then do nothing.
    /// </summary>
    private readonly IReadOnlyDictionary<ArmOrTurretStockPair, BackPlotter> m_backplotters;
    /// <summary>
    /// Holds one renderer per backplotter under the same key, so Draw can index it directly with a
    /// backplotter key.
    /// </summary>
    private readonly Dictionary<ArmOrTurretStockPair, ToolpathRendering> m_toolpathComponents;
    /// <summary>
    /// Last transform GetStockTransform computed for each stock; it is returned when the stock's
    /// live matrix can't be read, for example while the stock is not mounted.
    /// </summary>
    private readonly Dictionary<StockId, TransformationMatrixManaged> m_cachedStockTransforms;
    /// <summary>
    /// Starts as a new TransformationMatrixManaged and is replaced only when a tool that targets a
    /// stock has a cached visual matrix.
    /// </summary>
    private TransformationMatrixManaged m_cachedToolTransform;

    public IOFSimulationRendering(
      IOFSimulation simulation,
      IRendering rendering,
      IMachineDisplayAttributes machineRenderAdapter,
      IOptional<IToolpathAnalysisChangedNotifier> toolpathAnalysisChangedNotifier)
    : base(simulation, simulation.SimulationData, simulation.SimulationParameters, rendering, machineRenderAdapter)
    {
      m_simulation = simulation;
      m_backplotters = new Dictionary<ArmOrTurretStockPair, BackPlotter>();
      m_toolpathComponents = new Dictionary<ArmOrTurretStockPair, ToolpathRendering>();
      m_cachedStockTransforms = new Dictionary<MeldeRix.Simulations.StockId, TransformationMatrixManaged>();
      m_cachedToolTransform = new TransformationMatrixManaged();

      var backplotters = new Dictionary<ArmOrTurretStockPair, BackPlotter>();

      // Jog-machine simulations get no backplotters and no toolpath renderers at all.
      if (simulation.SimType != SimulationType.JogMachine) // exclude jog machine simulation
      {
        foreach (var stockId in SimulationData.IOFData.Stocks.Keys)
        {
          foreach (var armOrTurret in SimulationData.ArmOrTurretAxisGroups)
          {
            // Every stock is paired with every arm or turret group: two stocks and three groups
            // give six pairs, each with its own BackPlotter whose five creators all come from
            // GetIOFTPCreator for that pair.
            var pair = new ArmOrTurretStockPair(armOrTurret.GroupName, stockId);
            var backplotter = new BackPlotter(m_simulation.Operations, m_simulation.SimulationData.Settings,
              m_simulation.SimulationParameters, MainRendering.PickingIdTable, MainRendering.Broadcaster, toolpathAnalysisChangedNotifier.Value,
              Optional.Some(armOrTurret), Optional.None<ITool>())
            {
              LineCreator = MainRendering.TPCreatorProvider.GetIOFTPCreator(pair),
              PointCreator = MainRendering.TPCreatorProvider.GetIOFTPCreator(pair),
              QuickVerifyCreator = MainRendering.TPCreatorProvider.GetIOFTPCreator(pair),
              VectorCreator = MainRendering.TPCreatorProvider.GetIOFTPCreator(pair),
              WireVectorCreator = MainRendering.TPCreatorProvider.GetIOFTPCreator(pair),
            };

            backplotters.Add(pair, backplotter);

            // The last argument is true only for Backplot simulations.
            var toolpathRender = new ToolpathRendering(SimulationData, SimulationParameters, MainRendering, backplotter, m_simulation.SimType == SimulationType.Backplot);
            m_toolpathComponents.Add(pair, toolpathRender);
          }
        }
      }

      // Assigned after the loops because the field is a readonly IReadOnlyDictionary that the
      // loops can't add to.
      m_backplotters = backplotters;
    }

    public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays)
    {
      base.Draw(renderingOptions, transparentItems, overlays);

      // Each backplotter draws inside its own pushed matrix, so one stock's placement is popped
      // before the next pair and before the section planes and smart measure drawn afterwards.
      foreach (var backPlotterGroup in m_backplotters)
      {
        var stockTransform = GetStockTransform(new StockId(backPlotterGroup.Key.Stock));
        // A stock with neither a live nor a cached transform is still drawn, with a new
        // TransformationMatrixManaged in place of its placement.
        if (stockTransform == null)
        {
          stockTransform = new TransformationMatrixManaged();
        }

        var glTransformMatrix = ManagedConverters.ConvertToOpenGL(stockTransform);
        GL.PushMatrix();
        GL.MultMatrix(ref glTransformMatrix);
        // The backplotter gets the current simulation position and end flag just before its
        // ToolpathRendering draws it.
        backPlotterGroup.Value.SetSimulationPosition(SimulationPosition, MainRendering.IsAtEnd);
        m_toolpathComponents[backPlotterGroup.Key].Draw(renderingOptions, transparentItems, overlays);
        GL.PopMatrix();
      }

      DrawSectionPlanes(renderingOptions, transparentItems, overlays);
      DrawSmartMeasure(renderingOptions, transparentItems, overlays);
    }

    public override void FreeResources()
    {
      base.FreeResources();

      // Renderers are freed before the backplotters they were built on.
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
      // Stays null unless the requested stock is actually drawn, and a null box makes the method
      // return null.
      BoundingBoxf boundingBox = null;
      float distanceBetweenPixels = 0.0f;

      // Don't dispose the simulation state, it belongs to the generic simulation.
      if (OpenGLContextState.IsInitialized && m_simulation.GetState() is IOFSimulationState simulationState)
      {
        // The using block disposes the restorer on every exit path, including an exception thrown
        // by a GL call.
        using (new OpenGLContextAutoRestore(OpenGLContextState))
        {
          // All attribute state changed below is undone by the matching PopAttrib.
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

          // Only the requested stock is drawn, and only when it exists in the state and is not
          // empty; the matrices the draw call hands back are reused below to set up the helper's
          // context state.
          if (simulationState.Stocks.TryGetValue(stockId, out var stockState) && !stockState.IsEmpty &&
              stockState.DrawStockForBoundingBoxDetection(ViewModel, excludeIPW: false, useOffset: false, out double[] modelviewMatrix, out double[] projMatrix))
          {
            // GL.Finish waits for the depth draw to complete before the viewport is queried and
            // the helper samples the result.
            GL.Finish();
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
            // Worked number: a maximum error of 8.485 divided by 3 times the square root of 2
            // (about 4.243) gives a spacing of 2.0.
            distanceBetweenPixels = boundingBoxHelper.GetMaxError() / (zErrorFactor * (float)Math.Sqrt(2));
          }
          else
          {
            GL.Finish();
          }

          GL.PopAttrib();
        }
      }

      // Callers get null rather than an empty box when nothing was measured, including when the
      // context is not initialized or the state is not an IOFSimulationState.
      return boundingBox != null ?
        new BoundingBoxFromOpenGL { BoundingBox = boundingBox, StockDistanceBetweenPixels = distanceBetweenPixels }
        : null;
    }

    protected override BoundingBoxf GetSimulationBoundingBox(SimulationBoundingBoxType bboxType)
    {
      return m_simulation.GetBoundingBox(bboxType);
    }

    public override IEnumerable<BackPlotter> BackPlotters => m_backplotters.Values;

    /// <summary>
    /// Returns every backplotter's pictures with their polyline points moved by that pair's export
    /// transform from IOFData.ToolpathExportTransforms; a pair with no entry uses a new
    /// TransformationMatrixManaged instead. Each picture's Geometry is reassigned to a newly built
    /// polyline.
    /// </summary>
    public override IEnumerable<Geometry3dView> GetToolpath()
    {
      var toolpath = new List<Geometry3dView>();
      foreach (var backPlotterGroup in m_backplotters)
      {
        TransformationMatrixManaged stockTransform;
        if (SimulationData.IOFData.ToolpathExportTransforms.ContainsKey(backPlotterGroup.Key))
          stockTransform = SimulationData.IOFData.ToolpathExportTransforms[backPlotterGroup.Key];
        else
          stockTransform = new TransformationMatrixManaged();

        // Cast converts the matrix for TransformationMatrixManagedD.TransformPoint, which is
        // applied to each point below.
        var stockTransformD = stockTransform.Cast();

        var backplotterPictures = backPlotterGroup.Value.GetToolpath();
        foreach (var picture in backplotterPictures)
        {
          if (picture.Geometry is MeldeRix.Polyline3dd polyline)
          {
            var points = polyline.Points;
            var transformedPolyline = new MeldeRix.Polyline3dd();
            foreach (var point in points)
            {
              transformedPolyline.AddPoint(TransformationMatrixManagedD.TransformPoint(stockTransformD, point));
            }

            picture.Geometry = transformedPolyline;
          }
          else throw new NotImplementedException();
          toolpath.Add(picture);
        }
      }

      return toolpath;
    }

    public override TransformationMatrixManaged GetStockTransform(StockId? stockId)
    {
      var simulationState = m_simulation.GetState();

      // With no stock id, the first mounted stock that has a cached visual matrix is returned
      // directly and not cached; the result is null if none qualifies or the state is null.
      if (stockId == null)
      {
        if (simulationState != null)
        {
          foreach (var stockState in simulationState.Stocks.Values)
          {
            if (stockState.IsMounted && stockState.GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix globalVisualMatrix))
            {
              // This is a valid stock transform. Do not cache it, it's just a transform to the last mounted stock.
              return (TransformationMatrixManaged)globalVisualMatrix;
            }
          }
        }

        return null;
      }

      // The cache is refreshed only when the stock exists, is mounted and has a cached visual
      // matrix; otherwise the last cached value for the id, or null, is returned.
      if (simulationState != null && simulationState.Stocks.TryGetValue(stockId.Value, out var stock) && stock.IsMounted 
        && stock.GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix matrix))
      {
        TransformationMatrixManaged stockTransformForToolpath;
        // A threading-move matrix, when present, takes priority over the visual matrix and is
        // cloned before the offset below edits element [0,3].
        if (stock.StockToolpathMatrixForThreadingMove != null)
        {
          stockTransformForToolpath = stock.StockToolpathMatrixForThreadingMove.Clone();
        }
        else
        {
          stockTransformForToolpath = (TransformationMatrixManaged)matrix;
        }

        // Worked number: a translation of 100 in X with a ToolpathOffsetData of 20 leaves 80 in
        // element [0,3].
        if (stock.UseOffset)
        {
          // In Simulation we may want to offset the stock to leave enough room for user rotation, stock stealing etc
          // Since for SmartSetup we only use A and C axis, changing in X is fine
          // For IPW this stock transform will be used
          stockTransformForToolpath[0, 3] -= stock.ToolpathOffsetData;
        }

        // Cache the transform that was used to paint during this frame
        m_cachedStockTransforms[stockId.Value] = stockTransformForToolpath;
      }

      return DictionaryExtensions.GetValueOrDefault(m_cachedStockTransforms, stockId.Value);
    }

    protected override TransformationMatrixManaged GetToolFocusTransform()
    {
      if (SimulationPosition != null)
      {
        // The first tool with a TargetStockId is used, and the inverse of its visual matrix is
        // stored; if there is no such tool or it has no cached matrix, the previous cached tool
        // transform is returned.
        var iofToolState = m_simulation.GetState().Tools.Values.FirstOrDefault(x => x.TargetStockId != null);
        // Tool is a special case = it follows workpiece in IOF (use cached transform and proceed as with machine simulation)
        if (iofToolState != null && iofToolState.GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix matrix))

        {
          m_cachedToolTransform = (TransformationMatrixManaged)matrix.Inverted();
        }
      }
      return m_cachedToolTransform;
    }

    protected override TransformationMatrixManaged GetStockFocusTransform(StockId? stockId)
    {
      // A null from GetStockTransform passes through as null instead of being inverted.
      return GetStockTransform(stockId)?.Inverted();
    }

    protected override TransformationMatrixManaged GetMultiWorkpieceFocusTransform()
    {
      return new TransformationMatrixManaged();
    }

    protected override BoundingBoxf GetToolpathBoundingBox(bool visibleOnly)
    {
      // A hidden toolpath contributes no box when only visible parts are asked for.
      if (visibleOnly && SimulationParameters.GetToolpathVis() == ComponentVisibility.Hide)
      {
        return null;
      }

      var bboxCalculator = new BoundingBoxCalculator();

      // Don't dispose the simulation state, it belongs to the generic simulation.
      if (m_simulation.GetState() is IOFSimulationState simulationState)
      {
        foreach (var backplotter in m_backplotters)
        {
          // Only mounted stocks with a cached visual matrix contribute, using that live matrix
          // rather than the threading-move or offset transform that GetStockTransform builds.
          if (simulationState.Stocks.TryGetValue(new StockId(backplotter.Key.Stock), out var stock) && stock.IsMounted
            && stock.GetCachedGlobalVisualMatrix(ViewModel, out TransformationMatrix tempStockTransform))
          {
            var toolpathBB = backplotter.Value.GetBoundingBox(visibleOnly);
            if (toolpathBB != null)
            {
              // Only the two corner points are transformed, and the new box is built from the two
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
  }
}
