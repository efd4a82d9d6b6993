/*
 * Supplies the milling parts of tool rendering. The abstract base admits only milling tools and
 * takes opacity from the milling alpha setting. Each concrete class adds its own visibility flag,
 * its configured or received color, and its mesh from the tool mesh container keyed by aTool.
 * Colors come from the parameter adapter unless received colors are in use, in which case the tool
 * info supplies them. Flute and shaft treat additive tools separately and show them only while the
 * current simulated move is not rapid.
 */
namespace MeldeRix
{
  public class RenderableMillingToolArborMesh : RenderableMillingToolPartMesh
  {
    public RenderableMillingToolArborMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) : base(
      dataProvider,
      rendering,
      tool)
    {
    }

    public override bool ShowToolPart()
    {
      return base.ShowToolPart() && rendering.m_paramAdapter.GetArborVis();
    }

    protected override System.Drawing.Color GetColor()
    {
      if (!rendering.m_paramAdapter.ShouldUseReceivedColors())
      {
        return rendering.m_paramAdapter.GetMillingArborColor();
      }

      return m_tool.ToolInfo.ArborColor;
    }

    protected override MeshRenderer GetMeshRenderer()
    {
      return rendering.ToolMeshContainer.GetArborMeshVBO(m_tool.aTool);
    }
  }

  public class RenderableMillingToolFluteMesh : RenderableMillingToolPartMesh
  {
    public RenderableMillingToolFluteMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) :
      base(dataProvider, rendering, tool)
    {
    }

    /// <summary>
    /// For additive tools, a cleared flute flag hides the part outright. Otherwise, when there is a
    /// simulation position, its operation has a tool and that move has move data, the part shows
    /// only for non-rapid moves, and this result skips the milling type check. For example, an
    /// additive tool is hidden on a rapid move and shown on a feed move. OperationIndex and
    /// MoveIndex must be in range for VerifyOperations.
    /// </summary>
    public override bool ShowToolPart()
    {
      if (m_tool.ToolInfo.IsAdditive)
      {
        if (!rendering.m_paramAdapter.GetFluteVis())
        {
          return false;
        }

        var operations = dataProvider.VerifyOperations;
        var position = this.SimulationPosition;
        if (position != null && operations[position.OperationIndex].Tool.HasValue)
        {
          var moveData = operations[position.OperationIndex][position.MoveIndex].MoveData;
          if (moveData.HasValue)
          {
            return !moveData.Value.CNCData.IsRapid;
          }
        }
      }

      // Non-additive tools reach this line, and so do additive ones whose position, operation tool
      // or move data is missing.
      return base.ShowToolPart() && rendering.m_paramAdapter.GetFluteVis();
    }

    protected override System.Drawing.Color GetColor()
    {
      if (!rendering.m_paramAdapter.ShouldUseReceivedColors())
      {
        return rendering.m_paramAdapter.GetMillingFluteColor();
      }

      return m_tool.ToolInfo.CuttingPartColor;
    }

    protected override MeshRenderer GetMeshRenderer()
    {
      // The flute mesh is looked up by aTool only; no visual 3D tool is consulted here, unlike the
      // lathe parts.
      return rendering.ToolMeshContainer.GetFluteMeshVBO(m_tool.aTool);
    }
  }

  public class RenderableMillingToolHolderMesh : RenderableMillingToolPartMesh
  {
    public RenderableMillingToolHolderMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) :
      base(dataProvider, rendering, tool)
    {
    }

    public override bool ShowToolPart()
    {
      return base.ShowToolPart() && rendering.m_paramAdapter.GetHolderVis();
    }

    protected override System.Drawing.Color GetColor()
    {
      if (!rendering.m_paramAdapter.ShouldUseReceivedColors())
      {
        return rendering.m_paramAdapter.GetMillingHolderColor();
      }

      return m_tool.ToolInfo.HolderColor;
    }

    protected override MeshRenderer GetMeshRenderer()
    {
      return rendering.ToolMeshContainer.GetHolderMeshVBO(m_tool.aTool);
    }
  }

  public abstract class RenderableMillingToolPartMesh : RenderableToolPartMesh
  {
    public RenderableMillingToolPartMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) : base(
      dataProvider,
      rendering,
      tool)
    {
    }

    public override bool ShowToolPart()
    {
      return m_tool.Type == MeldeRix.Streaming.Model.Enums.UBVSToolType.Milling;
    }

    protected override float GetAlpha()
    {
      return rendering.m_paramAdapter.GetMillingToolAlpha();
    }
  }

  public class RenderableMillingToolShaftMesh : RenderableMillingToolPartMesh
  {
    public RenderableMillingToolShaftMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) :
      base(dataProvider, rendering, tool)
    {
    }

    /// <summary>
    /// Mirrors the flute logic using the shaft flag. Additive tools are shown only outside rapid
    /// moves when move data is available, and otherwise they fall through to the milling type
    /// check.
    /// </summary>
    public override bool ShowToolPart()
    {
      if (m_tool.ToolInfo.IsAdditive)
      {
        if (!rendering.m_paramAdapter.GetShaftVis())
        {
          return false;
        }

        var operations = dataProvider.VerifyOperations;
        var position = this.SimulationPosition;
        if (position != null && operations[position.OperationIndex].Tool.HasValue)
        {
          var moveData = operations[position.OperationIndex][position.MoveIndex].MoveData;
          if (moveData.HasValue)
          {
            return !moveData.Value.CNCData.IsRapid;
          }
        }
      }

      return base.ShowToolPart() && rendering.m_paramAdapter.GetShaftVis();
    }

    protected override System.Drawing.Color GetColor()
    {
      if (!rendering.m_paramAdapter.ShouldUseReceivedColors())
      {
        return rendering.m_paramAdapter.GetMillingShaftColor();
      }

      return m_tool.ToolInfo.ShaftColor;
    }

    protected override MeshRenderer GetMeshRenderer()
    {
      return rendering.ToolMeshContainer.GetShaftMeshVBO(m_tool.aTool);
    }
  }
}
