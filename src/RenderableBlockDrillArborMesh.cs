/*
 * Draws the arbor of one drill on a block drill tool, shown only when the arbor visibility setting
 * is on, colored from the received tool data or the milling arbor setting, with its mesh looked up
 * by the drill's tool.
 */
namespace MeldeRix
{
    using System.Drawing;

    internal class RenderableBlockDrillArborMesh : RenderableBlockDrillToolPartMesh
    {
        public RenderableBlockDrillArborMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData parent, BlockDrillTool drill, int drillIndex)
            : base(dataProvider, rendering, parent, drill, drillIndex)
        {
        }

        public override bool ShowToolPart()
        {
            // The base ShowToolPart returns true, so only the arbor setting decides here.
            return base.ShowToolPart() && rendering.m_paramAdapter.GetArborVis();
        }

        protected override Color GetColor()
        {
            return rendering.m_paramAdapter.ShouldUseReceivedColors() ? m_tool.ToolInfo.ArborColor : rendering.m_paramAdapter.GetMillingArborColor();
        }

        protected override MeshRenderer GetMeshRenderer()
        {
            return rendering.ToolMeshContainer.GetArborMeshVBO(Drill.Tool);
        }
    }
}
