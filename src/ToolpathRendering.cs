/*
 * Draws the backplotted toolpath when toolpath or tool contact point display is not hidden, or
 * always when ignoreVisibility is set. It asks the main rendering for another redraw when the
 * backplotter reports that one is needed.
 */
using MeldeRix.CNCSimVisualization;
using System.Collections.Generic;

namespace MeldeRix
{
    public class ToolpathRendering : RenderingComponent
    {
        readonly BackPlotter backplotter;
        /// <summary>
        /// When true, Draw ignores both visibility settings and always calls the backplotter.
        /// </summary>
        readonly bool ignoreVisibility;

        public ToolpathRendering(DataProvider data, ISimStreamParameterAdapter parameters,
                                 IRendering mainRender, BackPlotter backplotter, bool ignoreVisibility)
            : base(data, parameters, mainRender)
        {
            this.ignoreVisibility = ignoreVisibility;
            this.backplotter = backplotter;
        }

        public override void Draw(RenderingOptions renderingOptions, ICollection<RenderableItem> transparentItems, 
                                  ICollection<IOverlayDrawCallback> overlays)
        {
            if (ignoreVisibility || (SimulationParameters.GetToolpathVis() != MeldeRix.Util.ComponentVisibility.Hide) ||
                (SimulationParameters.GetToolContactPointVis() != MeldeRix.Util.ComponentVisibility.Hide)) {
                    bool redrawRequired = backplotter.Draw(renderingOptions);
                    // A true result from the backplotter makes the broadcaster trigger a redraw,
                    // so another frame follows.
                    if (redrawRequired) {
                        MainRendering.Broadcaster.TriggerRedrawRequired();
                    }
            }
        }
    }
}
