/*
 * Draws the tool of the current operation: when a simulation position is set, it looks up the
 * verify operation at that position's operation index and, if that operation has a tool, renders
 * its parts.
 */
using System.Collections.Generic;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Util;

namespace MeldeRix
{
    public class ToolRendering : RenderingComponent
    {
        public ToolRendering(DataProvider data, ISimStreamParameterAdapter parameters, IRendering mainRender)
            : base(data, parameters, mainRender)
        { }

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays)
        {
            // Without a position no operation is known, so nothing is drawn.
            if (SimulationPosition != null)
            {
                VerifyOperation op = SimulationData.VerifyOperations[SimulationPosition.OperationIndex];
                if (op.Tool.HasValue)
                {
                    RenderItems(RenderableItemFactory.CreateRenderableTool(op.Tool.Value, MainRendering), transparentItems, renderingOptions);
                }
            }
        }
    }
}
