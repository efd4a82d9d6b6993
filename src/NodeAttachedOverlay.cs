/*
 * Draws a per-node indicator (a tool or geometry gnomon, or a rotation or translation axis
 * indication) as an overlay at a machine tree node's current visual position. Synchronizie must
 * run first, since it sets visibility and records axis data; m_visible starts false, so nothing is
 * drawn until then. DrawOverlay builds the node's global matrix, adjusts it for axis nodes, and
 * swaps in temporary OpenGL projection and modelview matrices. It then calls the shared graphics
 * resource that matches the node type and restores both matrix stacks.
 */
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;
using OpenTK.Graphics.OpenGL;
using OpenTK;

namespace MeldeRix
{
  ///<summary>Class to draw information in overlay for a specific node in machine tool</summary>
  public class NodeAttachedOverlay : IOverlayDrawCallback
  {
    /// <summary>
    /// Simulation node that supplies the global matrix and whose runtime type picks the indicator
    /// and axis data.
    /// </summary>
    private readonly CNCSim.MachineItemNode m_node;
    /// <summary>
    /// Streaming tree counterpart, used only to query selection and highlight state.
    /// </summary>
    private readonly Streaming.Model.MachineTree.Node m_ubvsNode;
    private readonly MachineTreeViewModel m_viewModel;
    private readonly ISharedGraphicsResources m_sharedGraphicsResources;
    private bool m_visible;
    private Point3d<float> m_rotationPoint;
    private Vectorf m_axis;

    public NodeAttachedOverlay(CNCSim.MachineItemNode node, Streaming.Model.MachineTree.Node ubvsNode,
      MachineTreeViewModel viewModel, ISharedGraphicsResources sharedGraphicsResources)
    {
      m_node = node;
      m_ubvsNode = ubvsNode;
      m_viewModel = viewModel;
      m_sharedGraphicsResources = sharedGraphicsResources;
    }

    #region IOverlayDrawCallBack implementation

    /// <summary>
    /// No scene node or context is exposed; this callback only draws through DrawOverlay.
    /// </summary>
    public override Node RenderableRootNode { get { return null; } }

    public override Context Context { get { return null; } }

    public override void DrawOverlay(TransformationMatrixManaged screenCoordinatesMatrix)
    {
      if (!m_visible)
        return;

      TransformationMatrix globalMat;
      m_viewModel.GetCachedGlobalVisualMatrix(m_node, out globalMat);

      // m_axis is non-null only after Synchronizie saw an AxisNode, so other nodes skip axis
      // alignment.
      if (m_axis != null)
      {
        // Post-multiplies a rotation built from the node axis, the X unit vector and the recorded
        // rotation point, so the X-based indicator is oriented by the axis.
        globalMat = globalMat * (TransformationMatrixManaged)TransformationMatrix.Create3dRotation(m_axis, new Vectorf(1, 0, 0), m_rotationPoint);
        var tanslationNode = m_node as CNCSim.TranslationAxisNode;
        if (tanslationNode != null)
        {
          var boundingBoxCalculator = new BoundingBoxCalculator();
          // Only geometry in this machine is measured; sub-machines below are skipped.
          foreach (var geometryNodeBelow in m_node.FindAllBelow<CNCSim.GeometryNode>(CNCSim.SubtreeSearchType.SkipSubMachines))
            boundingBoxCalculator.Add(geometryNodeBelow.GetLocalBoundingBox());
          // With no geometry below, the box stays null and the indicator is not re-centred.
          if (boundingBoxCalculator.BoundingBox != null)
          {
            var centerMatrix = TransformationMatrix.Create3dTranslation((Point3d<float>)boundingBoxCalculator.BoundingBox.Center);
            // Pre-multiplying moves the indicator to the centre of the geometry's local bounding
            // box.
            globalMat = centerMatrix * globalMat;
          }
        }
      }

      Matrix4 projectionMatrix, modelviewMatrix;
      // Reads the live matrices before they are replaced below, so the world projection can be
      // related to screen coordinates.
      GL.GetFloat(GetPName.ProjectionMatrix, out projectionMatrix);
      GL.GetFloat(GetPName.ModelviewMatrix, out modelviewMatrix);
      // Per-axis factors that map world projection units into the screen-coordinate frame loaded
      // below.
      var angularScaleFactor = (projectionMatrix * screenCoordinatesMatrix.Inverted()).TransformVector(new Vectorf(1, 1, 1));

      GL.MatrixMode(MatrixMode.Projection);
      GL.PushMatrix();
      var screenCoordMat = screenCoordinatesMatrix.ConvertToOpenGL();
      GL.LoadMatrix(ref screenCoordMat);

      GL.MatrixMode(MatrixMode.Modelview);
      GL.PushMatrix();

      // Only the translation column is scaled, so the position is carried into screen-coordinate
      // units while the rotation part is left as is.
      var transform = modelviewMatrix * (TransformationMatrixManaged)globalMat;
      transform[0, 3] *= angularScaleFactor.X;
      transform[1, 3] *= angularScaleFactor.Y;
      transform[2, 3] *= angularScaleFactor.Z;
      var modelviewTransformationMatrix = (transform).ConvertToOpenGL();
      GL.LoadMatrix(ref modelviewTransformationMatrix);

      // The first matching type wins; a node of none of these types draws nothing, but the stacks
      // are still restored.
      if (m_node is CNCSim.ToolNode)
      {
        m_sharedGraphicsResources.UVWGnomon.DrawOverlay(screenCoordinatesMatrix);
      }
      else if (m_node is CNCSim.GeometryNode)
      {
        m_sharedGraphicsResources.XYZGnomon.DrawOverlay(screenCoordinatesMatrix);
      }
      else if (m_node is CNCSim.RotationAxisNode)
      {
        m_sharedGraphicsResources.RotationAxisIndication.DrawOverlay(screenCoordinatesMatrix);
      }
      else if (m_node is CNCSim.TranslationAxisNode)
      {
        m_sharedGraphicsResources.TranslationAxisIndication.DrawOverlay(screenCoordinatesMatrix);
      }

      // Pops must pair with both pushes above, or later rendering inherits the overlay matrices.
      GL.MatrixMode(MatrixMode.Projection);
      GL.PopMatrix();

      GL.MatrixMode(MatrixMode.Modelview);
      GL.PopMatrix();
    }

    public void Synchronizie(MeldeRix.IMachineDisplayAttributes machineDisplayAttributes)
    {
      // Shown when the global flag is set, or when the node is both selected and highlighted.
      m_visible = UbvsIniParams.AlwaysShowNodeGnomon_Enabled ||
        (machineDisplayAttributes.GetIsNodeSelected(m_ubvsNode) && machineDisplayAttributes.GetHighlightStatus(m_ubvsNode) == NodeHighlightStatus.Highlighted);
      var axisNode = m_node as CNCSim.AxisNode;
      if (axisNode != null)
      {
        m_axis = axisNode.Axis;
        // Non-rotation axis nodes get a default-constructed point.
        m_rotationPoint = (axisNode as CNCSim.RotationAxisNode) != null ? ((CNCSim.RotationAxisNode)axisNode).RotationPoint : new Point3d<float>();
      }
      else
      {
        m_axis = null;
        m_rotationPoint = null;
      }
    }

    #endregion
  }
}
