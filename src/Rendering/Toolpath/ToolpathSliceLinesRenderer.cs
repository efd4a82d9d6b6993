/*
 * Draws a run of toolpath moves as line segments from a per-move array of optional polylines,
 * passing each move's points to the base class's line emitter and bounding the same array for the
 * renderer's box.
 */
using System;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Rendering.Toolpath
{
    public class ToolpathSliceLinesRenderer : ToolpathSliceLinesRendererBase
    {
        /// <summary>
        /// One optional polyline per move; an empty entry means that move has no line to draw.
        /// </summary>
        private readonly Optional<Vectorf[]>[] lineVertices;

        public ToolpathSliceLinesRenderer(SlicingToolpathRenderer container, Optional<Vectorf[]>[] lineVertices, int firstIndex, int lastIndex, Streaming.Model.LineDisplayAttributes lineDisplay) // so, really firstMoveIndex, lastMoveIndex
            : base(container, firstIndex, lastIndex, lineDisplay)
        {
            this.lineVertices = lineVertices;
        }

        public override void GenerateRenderData(int firstIndex, int lastIndex, IRenderDataHandler vertexData, IRenderDataHandler colorData)
        {
            if (firstIndex < FirstIndex || firstIndex > LastIndex)
                throw new ArgumentOutOfRangeException("firstIndex", "Can only draw within initial range.");
            if (lastIndex < FirstIndex || lastIndex > LastIndex)
                throw new ArgumentOutOfRangeException("lastIndex", "Can only draw within initial range.");


            // The entry for move iMove sits at iMove - FirstIndex - 1, so the move at FirstIndex
            // itself gets no line; e.g. with FirstIndex 10 and the range 10..13, moves 11, 12 and
            // 13 read entries 0, 1 and 2.
            for (var iMove = firstIndex + 1; iMove <= lastIndex; ++iMove)
            {
                IMove move = Container.Operation[iMove];
                Optional<Vectorf[]> vertices = lineVertices[iMove - FirstIndex - 1];
                if (vertices.HasValue)
                    InternalGenerateRenderData(vertices.Value, move, iMove, vertexData, colorData);

            }
        }

        protected override BoundingBoxf CalculateBoundingBox(int firstIndex, int lastIndex)
        {
            BoundingBoxCalculator boundingBoxCalculator = new BoundingBoxCalculator();

            // Reads entries at position - FirstIndex for firstIndex up to lastIndex - 1 and skips
            // empty ones; when none hold points, the calculator's initial box is returned.
            for (int position = firstIndex; position < lastIndex; ++position)
            {
                Optional<Vectorf[]> vertices = lineVertices[position - FirstIndex];
                if (vertices.HasValue)
                    foreach (Vectorf vertex in vertices.Value)
                        boundingBoxCalculator.Add(vertex);
            }

            return boundingBoxCalculator.BoundingBox;
        }
    }
}
