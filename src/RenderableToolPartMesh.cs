/*
 * Abstract mesh renderable for a tool part whose visibility and placement follow the current
 * simulation move. Subclasses decide through ShowToolPart whether their part is shown; position
 * comes from the tool matrix of the move.
 */
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
  /// <summary>
  /// A renderable for a ToolPartMesh instance
  /// </summary>
  public abstract class RenderableToolPartMesh : RenderableMesh
  {
    /// <summary>
    /// Tool with metadata, stored for subclasses.
    /// </summary>
    protected ToolWithMetaData m_tool;

    /// <summary>
    /// A predicate which only returns true if the tool part should be rendered
    /// </summary>
    public abstract bool ShowToolPart();

    /// <summary>
    /// Constructs a RenderableToolPartMesh which draws the given ToolPartMesh
    /// </summary>
    public RenderableToolPartMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool)
      : base(dataProvider, rendering)
    {
      m_tool = tool;
    }

    public override Util.ComponentVisibility GetVisibility()
    {
      OperationList<VerifyOperation, VerifyMove> verifyOperations = dataProvider.VerifyOperations;
      // Hidden when there is no position, the operation has no tool, the move has no move data, or
      // the subclass rejects the part; otherwise the user's tool visibility applies.
      if (SimulationPosition == null || 
        !verifyOperations[SimulationPosition.OperationIndex].Tool.HasValue || 
        !verifyOperations[SimulationPosition.OperationIndex][SimulationPosition.MoveIndex].MoveData.HasValue || 
        !ShowToolPart())
        return Util.ComponentVisibility.Hide;

      return rendering.m_paramAdapter.GetTool();
    }

    public override void Draw(RenderingOptions renderingOptions)
    {
      // Two-sided lighting is switched off for the mesh, and PopAttrib restores the previous
      // lighting state.
      GL.PushAttrib(AttribMask.LightingBit);
      GL.LightModel(LightModelParameter.LightModelTwoSide, 0.0f);

      base.Draw(renderingOptions);

      GL.PopAttrib();
    }

    protected override Util.Optional<TransformationMatrixManaged> GetTransformAt(SimulationPosition simulationPosition)
    {
      var simulationMove = VerifyMoveUtil.GetMove(dataProvider.VerifyOperations, simulationPosition);
      // Moves without move data give no transform instead of a tool matrix.
      if (simulationMove.MoveData.HasValue)
        return rendering.NativeVerifyMoveFunctions.GetToolMatrix(simulationMove);
      return Util.Optional.None<TransformationMatrixManaged>();
    }
  }
}
