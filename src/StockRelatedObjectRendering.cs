/*
 * Draws each kinematic node of the simulation data by handing a renderable for it to RenderItem,
 * together with the transparent item collection and the rendering options.
 */
using System.Collections.Generic;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Util;

namespace MeldeRix
{
    public class StockRelatedObjectRendering : RenderingComponent
    {
        public StockRelatedObjectRendering(DataProvider data, ISimStreamParameterAdapter parameters, IRendering mainRender)
            : base(data, parameters, mainRender)
        { }

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, ICollection<IOverlayDrawCallback> overlays)
        {
            foreach (var mNode in SimulationData.Kinematics.Items)
            {
                // A new renderable is created for each node on every Draw call; none is kept
                // between frames.
                RenderItem(RenderableItemFactory.CreateRenderableKinematicNode(this.MainRendering, mNode), transparentItems, renderingOptions);
            }
        }
    }
}
