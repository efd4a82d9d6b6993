/*
 * Draws the shaft of one drill on a block drill tool, shown only when the shaft visibility setting
 * is on, colored from the received shaft color or the milling shaft setting, with its mesh looked
 * up by the drill's tool.
 */
namespace MeldeRix
{
    using System.Drawing;

    public class RenderableBlockDrillShaftMesh : RenderableBlockDrillToolPartMesh
    {
        public RenderableBlockDrillShaftMesh(DataProvider dataProvider, IRendering rendering, ToolWithMetaData parent, BlockDrillTool drill, int drillIndex)
            : base(dataProvider, rendering, parent, drill, drillIndex)
        {
        }

        public override bool ShowToolPart()
        {
            // The base ShowToolPart returns true, so only the shaft setting decides here.
            return base.ShowToolPart() && rendering.m_paramAdapter.GetShaftVis();
        }

        protected override Color GetColor()
        {
            return rendering.m_paramAdapter.ShouldUseReceivedColors() ? m_tool.ToolInfo.ShaftColor : rendering.m_paramAdapter.GetMillingShaftColor();
        }

        protected override MeshRenderer GetMeshRenderer()
        {
            return rendering.ToolMeshContainer.GetShaftMeshVBO(Drill.Tool);
        }
    }
}
