/*
 * Builds renderable items for tools, kinematic nodes and the verifier, always passing the
 * rendering's DataProvider together with the rendering itself. A tool becomes a list of part
 * meshes: block drills get one holder plus three meshes per drill, and other tools get one mesh of
 * every milling, lathe and wire part.
 */
namespace MeldeRix
{
    using System.Collections.Generic;
    using MeldeRix.Streaming.Model.Enums;

    public static class RenderableItemFactory
    {
        public static IList<RenderableItem> CreateRenderableTool(ToolWithMetaData tool, IRendering rendering)
        {
            var items = new List<RenderableItem>();
            // A block drill with two drills yields 1 + 2 × 3 = 7 items: the holder, then arbor,
            // shaft and flute for each drill.
            if (tool.Type == UBVSToolType.BlockDrill)
            {
                items.Add(new RenderableMillingToolHolderMesh(rendering.DataProvider, rendering, tool));
                // Each entry's key becomes the drill index that the per-drill transform is
                // computed for.
                foreach (var drill in tool.BlockDrillTools)
                {
                    items.Add(new RenderableBlockDrillArborMesh(rendering.DataProvider, rendering, tool, drill.Value, drill.Key));
                    items.Add(new RenderableBlockDrillShaftMesh(rendering.DataProvider, rendering, tool, drill.Value, drill.Key));
                    items.Add(new RenderableBlockDrillFluteMesh(rendering.DataProvider, rendering, tool, drill.Value, drill.Key));
                }
            }
            else
            {
                // All nine part meshes are created for every other tool type; no filtering by tool
                // type happens here.
                items.Add(new RenderableMillingToolHolderMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableMillingToolArborMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableMillingToolShaftMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableMillingToolFluteMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableLatheToolHolderMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableLatheToolInserterMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableWireToolLowerHolderMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableWireToolUpperHolderMesh(rendering.DataProvider, rendering, tool));
                items.Add(new RenderableWireToolFluteMesh(rendering.DataProvider, rendering, tool));
            }
            return items;
        }

        public static RenderableItem CreateRenderableKinematicNode(IRendering rendering, KinematicNode node)
        {
            return new RenderableKinematicNode(rendering.DataProvider, rendering, node);
        }

        /// <summary>
        /// Wraps the verifier for one lathe component together with its label handler and section
        /// plane map.
        /// </summary>
        public static RenderableItem CreateRenderableVerifer(IRendering rendering, WelrivikVerification verifier, LatheComponents comp, IVerifyLabelHandler labelHandler, ISectionPlaneMap sectionPlaneMap)
        {
            return new RenderableVerifier(rendering.DataProvider, rendering, verifier, comp, labelHandler, sectionPlaneMap);
        }
    }
}
