/*
 * Draws one connecting line between two fixed points through the base class's line emitter. Its
 * range is pinned to 0..0, so the only call GenerateRenderData accepts is with both indices 0, and
 * move 0 of the container's operation decides whether the link hides as a rapid move and which id
 * it gets when picking moves.
 */
using System;
using System.Linq;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Util;

namespace MeldeRix.Rendering.Toolpath
{
    public class ToolpathSliceLinkRenderer : ToolpathSliceLinesRendererBase
    {
        private readonly Vectorf from;
        private readonly Vectorf to;


        public ToolpathSliceLinkRenderer(SlicingToolpathRenderer container, Vectorf from, Vectorf to, Streaming.Model.LineDisplayAttributes lineDisplay) // so, really firstMoveIndex, lastMoveIndex
            : base(container, 0, 0, lineDisplay)
        {
            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// The box holds just the two end points, whatever range is passed.
        /// </summary>
        protected override BoundingBoxf CalculateBoundingBox(int firstIndex, int lastIndex)
        {
            BoundingBoxCalculator boundingBoxCalculator = new BoundingBoxCalculator();
            boundingBoxCalculator.Add(from);
            boundingBoxCalculator.Add(to);
            return boundingBoxCalculator.BoundingBox;
        }

        public override void GenerateRenderData(int firstIndex, int lastIndex, IRenderDataHandler vertexData, IRenderDataHandler colorData)
        {
            if (firstIndex < FirstIndex || firstIndex > LastIndex)
                throw new ArgumentOutOfRangeException("firstIndex", "Can only draw within initial range.");
            if (lastIndex < FirstIndex || lastIndex > LastIndex)
                throw new ArgumentOutOfRangeException("lastIndex", "Can only draw within initial range.");
            // A two-point sequence gives exactly one segment from 'from' to 'to'.
            InternalGenerateRenderData(new[] { from, to }, Container.Operation[0], 0, vertexData, colorData);
        }
    }
}
