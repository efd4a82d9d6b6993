/*
 * Supplies the lathe parts of tool rendering. The abstract base admits only lathe tools and uses
 * the lathe alpha setting. The holder and inserter classes each add their own visibility flag, a
 * color and a mesh. Both the color and the mesh choice first check for a visual 3D tool, then fall
 * back to the parameter adapter or the tool's own data.
 */
using System.Drawing;
using MeldeRix.Streaming.Model.Enums;

namespace MeldeRix
{
  public class RenderableLatheToolHolderMesh : RenderableLatheToolPartMesh
  {
    public RenderableLatheToolHolderMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) : base(
      dataProvider,
      rendering,
      tool)
    {
    }

    public override bool ShowToolPart()
    {
      return base.ShowToolPart() && rendering.m_paramAdapter.GetHolderTurningVis();
    }

    /// <summary>
    /// The highlight color wins when a visual 3D tool exists, highlighting is on and 3D visual
    /// tools are not disabled. Next comes the configured lathe holder color, unless received colors
    /// are in use, in which case the holder color sent in the tool info is used.
    /// </summary>
    protected override Color GetColor()
    {
      if (m_tool.visual3DTool.HasValue && UbvsIniParams.Highlight_3DVisualTools &&
          !UbvsIniParams.Disable_3DVisualTools)
      {
        return Color.Aqua;
      }

      if (!rendering.m_paramAdapter.ShouldUseReceivedColors())
      {
        return rendering.m_paramAdapter.GetLatheHolderColor();
      }

      return m_tool.ToolInfo.HolderColor;
    }

    /// <summary>
    /// A present visual 3D tool selects the mesh even when highlighting is off, unless 3D visual
    /// tools are disabled; otherwise the mesh is looked up by aTool.
    /// </summary>
    protected override MeshRenderer GetMeshRenderer()
    {
      if (m_tool.visual3DTool.HasValue && !UbvsIniParams.Disable_3DVisualTools)
      {
        return rendering.ToolMeshContainer.GetHolderMeshVBO(m_tool.visual3DTool.Value);
      }

      return rendering.ToolMeshContainer.GetHolderMeshVBO(m_tool.aTool);
    }
  }

  public class RenderableLatheToolInserterMesh : RenderableLatheToolPartMesh
  {
    public RenderableLatheToolInserterMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) :
      base(dataProvider, rendering, tool)
    {
    }

    public override bool ShowToolPart()
    {
      return base.ShowToolPart() && rendering.m_paramAdapter.GetInserterVis();
    }

    /// <summary>
    /// Follows the same order as the holder, ending with the received cutting part color.
    /// </summary>
    protected override Color GetColor()
    {
      if (m_tool.visual3DTool.HasValue && UbvsIniParams.Highlight_3DVisualTools &&
          !UbvsIniParams.Disable_3DVisualTools)
      {
        return Color.SaddleBrown;
      }

      if (!rendering.m_paramAdapter.ShouldUseReceivedColors())
      {
        return rendering.m_paramAdapter.GetLatheInserterColor();
      }

      return m_tool.ToolInfo.CuttingPartColor;
    }

    protected override MeshRenderer GetMeshRenderer()
    {
      // The inserter reuses the container's flute mesh, keyed the same way as the holder mesh.
      if (m_tool.visual3DTool.HasValue && !UbvsIniParams.Disable_3DVisualTools)
      {
        return rendering.ToolMeshContainer.GetFluteMeshVBO(m_tool.visual3DTool.Value);
      }

      return rendering.ToolMeshContainer.GetFluteMeshVBO(m_tool.aTool);
    }

    public override void Draw(RenderingOptions renderingOptions)
    {
      base.Draw(renderingOptions);
    }
  }

  public abstract class RenderableLatheToolPartMesh : RenderableToolPartMesh
  {
    public RenderableLatheToolPartMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData tool) : base(
      dataProvider,
      rendering,
      tool)
    {
    }

    public override bool ShowToolPart()
    {
      return m_tool.Type == UBVSToolType.Lathe;
    }

    protected override float GetAlpha()
    {
      return rendering.m_paramAdapter.GetLatheToolAlpha();
    }
  }
}
