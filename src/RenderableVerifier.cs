/*
 * Renders the stock of a verification at its machine position for the current simulation move,
 * along with its section plane caps and labels. The constructor caches the stock's local centre
 * and registers the verifier's renderer with the broadcaster. Each Draw positions the stock,
 * pushes section plane changes to the verifier, draws the stock with optional capping and picking
 * colour, and draws the labels. GetPosition falls back to the default stock position when no
 * simulation position is set.
 */
using System;
using System.Drawing;
using MeldeRix.Simulations;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using OpenTK.Graphics.OpenGL;
using OpenTK;
using Color = System.Drawing.Color;
using MeldeRix.SimulationSettings;

namespace MeldeRix
{
  /// <summary>
  /// This class encapsulates the drawing of the stock geometry (i.e. wireframe and/or
  /// shade mode) and sectionplane caps in combination with the call of the corresponding 
  /// drawing functions.
  /// </summary>
  public class RenderableVerifier : RenderableItem
  {
    /// <summary>
    /// Stock component whose machine position places the verifier and whose id selects section
    /// planes.
    /// </summary>
    readonly LatheComponents aStockComponent;
    readonly Vectorf centerPoint;
    readonly WelrivikVerification verifier; // Verifier to be drawn.
    bool wasDrawAlreadyCalled = false; // Indicates if draw has been called already.
    /// <summary>
    /// Clone of the last primary plane sent to the verifier, compared by Equals to detect changes.
    /// </summary>
    SectionPlaneDefinition cachedPrimarySectionPlane = null; // For determining changed section plane settings.
    SectionPlaneDefinition cachedSecondarySectionPlane = null; // For determining changed section plane settings.
    PickableVerifier pickableVerifier;
    readonly PickableLabelHandler pickingObjectVerifierLabel;
    private readonly IVerifyLabelHandler m_labelHandler;
    private readonly ISectionPlaneMap m_sectionPlaneMap;

    public RenderableVerifier(DataProvider dataProvider, IRendering rendering, 
                              WelrivikVerification verifier, LatheComponents aStockComponent,
                              IVerifyLabelHandler labelHandler, ISectionPlaneMap sectionPlaneMap) :
      base(dataProvider, rendering)
    {
      this.verifier = verifier;
      this.aStockComponent = aStockComponent;
      this.m_labelHandler = labelHandler;
      this.m_sectionPlaneMap = sectionPlaneMap;

      if (verifier.HasStock())
        centerPoint = verifier.GetOriginalStockMesh().BoundingBox.Center;
      else
        centerPoint = new Vectorf();

      // for picking
      pickingObjectVerifierLabel = new PickableLabelHandler()
      {
        labelHandler = labelHandler
      };

      // Registration happens once, in construction.
      rendering.Broadcaster.Register(verifier.myAbstractRenderer);
    }

    public override Util.ComponentVisibility GetVisibility()
    {
      return rendering.m_paramAdapter.GetStockVis();
    }

    public override Vectorf GetCenterPoint()
    {
      // Local centre moved by the current stock position, so it follows the simulation.
      return centerPoint.TransformedPoint(GetPosition());
    }

    public override void Draw(RenderingOptions renderingOptions)
    {
      // Picking colours are used only when picking and object identification are both requested.
      bool isPicking = renderingOptions.IsPicking && renderingOptions.IdentifyObject;

      GL.PushMatrix();

      // position the object in world space
      // glLoadMatrixf expects a column major (inverse of row major) 4x4 matrix, so we have to transpose it
      Matrix4 matrix = GetPosition().ConvertToOpenGL();
      GL.MultMatrix(ref matrix);

      GL.PushAttrib(AttribMask.LightingBit);
      GL.LightModel(LightModelParameter.LightModelTwoSide, 0.0f);

      // The pickable is created lazily on the first Draw and reused afterwards.
      if (!wasDrawAlreadyCalled)
      {
        // pickable
        pickableVerifier = new PickableVerifier();

        wasDrawAlreadyCalled = true;
      }

      // Stock id and position are refreshed every frame, so a pick resolves to the current move.
      pickableVerifier.StockId = new StockId(aStockComponent);
      pickableVerifier.simulationPosition = SimulationPosition;

      PlanePair sectionPlanes = m_sectionPlaneMap.GetSectionPlanes(new StockId(aStockComponent));
      bool cappingEnabled = false;
      if (null != sectionPlanes)
      {
        // A recreated renderer has lost its planes, so both planes are resent even if unchanged.
        bool bSectionPlaneRendererRecreated = verifier.myAbstractRenderer.RecreateSectionPlaneRendererIfRequired();
        if (!sectionPlanes.First.Equals(cachedPrimarySectionPlane) || bSectionPlaneRendererRecreated)
        {
          // A clone is cached, so later changes to the shared definition still fail Equals and are
          // resent.
          cachedPrimarySectionPlane = sectionPlanes.First.Clone();
          sectionPlanes.First.SetPrimarySectionPlane(verifier);
          sectionPlanes.First.SetPrimarySectionPlaneForLegacyImpl(verifier);
        }
        if (!sectionPlanes.Second.Equals(cachedSecondarySectionPlane) || bSectionPlaneRendererRecreated)
        {
          cachedSecondarySectionPlane = sectionPlanes.Second.Clone();
          sectionPlanes.Second.SetSecondarySectionPlane(verifier);
          sectionPlanes.Second.SetSecondarySectionPlaneForLegacyImpl(verifier);
        }
        // Capping is requested if at least one plane is enabled; with no plane pair it stays off.
        if (sectionPlanes.First.Enabled || sectionPlanes.Second.Enabled)
        {
          cappingEnabled = true;
        }
      }

      // Color.Empty is passed when not picking.
      Color pickingColor = isPicking ? rendering.PickingIdTable.GetPickingColor(pickableVerifier) : Color.Empty;
      verifier.myAbstractRenderer.Draw(pickingColor, cappingEnabled);

      Color? pickingColor2 = null;
      if (isPicking)
      {
        pickingColor2 = rendering.PickingIdTable.GetPickingColor(pickingObjectVerifierLabel);
      }

      var generalRenderingSettings = dataProvider.Settings.Instance.RenderingSettings;
      // Scale and margins are reapplied each frame from the current rendering settings.
      verifier.myLabelHandler.SetScale((float)generalRenderingSettings.LineWidthScale);
      verifier.myLabelHandler.SetMargins(
        (int)generalRenderingSettings.ViewportTopMarginForLabels,
        (int)generalRenderingSettings.ViewportRightMarginForLabels,
        (int)generalRenderingSettings.ViewportBottomMarginForLabels,
        (int)generalRenderingSettings.ViewportLeftMarginForLabels);

      // Labels get their own picking colour, or null when not picking.
      m_labelHandler.Draw(pickingColor2);

      // Pops run in reverse order of the pushes at the start of Draw.
      GL.PopAttrib();
      GL.PopMatrix();
    }

    private TransformationMatrixManaged GetPosition()
    {
      if (SimulationPosition != null)
      {
        var simulationMove = VerifyMoveUtil.GetMove(dataProvider.VerifyOperations, SimulationPosition);
        // Stock transform taken from the machine position of the current move.
        return simulationMove.MachinePosition[aStockComponent];
      }
      else
      {
        return dataProvider.DefaultStockPosition.Cast();
      }
    }
  }
}
