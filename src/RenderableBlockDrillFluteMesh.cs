/*
 * Draws the flute of one drill on a block drill tool, shown only when the flute visibility setting
 * is on, colored from the received cutting part color or the milling flute setting, with its mesh
 * looked up by the drill's tool.
 */
namespace MeldeRix
{
    using System.Drawing;

    public class RenderableBlockDrillFluteMesh : RenderableBlockDrillToolPartMesh
    {
        public RenderableBlockDrillFluteMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData parent, BlockDrillTool drill, int drillIndex)
            : base(dataProvider, rendering, parent, drill, drillIndex)
        {
        }

        public override bool ShowToolPart()
        {
            // The base ShowToolPart returns true, so only the flute setting decides here.
            return base.ShowToolPart() && rendering.m_paramAdapter.GetFluteVis();
        }

        protected override Color GetColor()
        {
            return rendering.m_paramAdapter.ShouldUseReceivedColors() ? m_tool.ToolInfo.CuttingPartColor : rendering.m_paramAdapter.GetMillingFluteColor();
        }

        protected override MeshRenderer GetMeshRenderer()
        {
            return rendering.ToolMeshContainer.GetFluteMeshVBO(Drill.Tool);
        }
    }
}
