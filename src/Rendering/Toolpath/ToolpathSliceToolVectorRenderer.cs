/*
 * Produces tool-vector line segments for one toolpath slice from per-move points and orientations.
 * Each present entry gives a line from the point to the point plus the orientation, normalized and
 * scaled to the configured vector length, with both ends in the configured color. The array is
 * indexed relative to the slice start, so entry zero belongs to FirstIndex. Rapid moves are
 * skipped while rapid moves are hidden, and the bounding box takes both ends of each vector it
 * visits.
 */
using System;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

namespace MeldeRix.Rendering.Toolpath
{
    public class ToolpathSliceToolVectorRenderer : ToolpathSliceVectorRenderer
    {
        private readonly Optional<(Vectorf, Vectorf)>[] pointsAndOrientations;

        public ToolpathSliceToolVectorRenderer(
            SlicingToolpathRenderer container,
            Optional<(Vectorf, Vectorf)>[] pointsAndOrientations,
            int firstIndex,
            int lastIndex)
            : base(container, firstIndex, lastIndex)
        {
            this.pointsAndOrientations = pointsAndOrientations;
        }

        /// <inheritdoc />
        public override void GenerateRenderData(int firstIndex, int lastIndex, IRenderDataHandler vertexData,
                                                IRenderDataHandler colorData)
        {
            // Indices outside the slice's own range would read outside pointsAndOrientations, so
            // they are rejected before any data is emitted.
            if (firstIndex < this.FirstIndex || firstIndex > this.LastIndex)
            {
                var msg = "Can only draw within initial range.";
                throw new ArgumentOutOfRangeException(nameof(firstIndex), msg);
            }

            if (lastIndex < this.FirstIndex || lastIndex > LastIndex)
            {
                var msg = "Can only draw within initial range.";
                throw new ArgumentOutOfRangeException(nameof(lastIndex), msg);
            }

            var color = this.Container.Parameters.GetToolVectorColor();
            // Color channels from 0 to 255 become floats from 0 to 1; e.g. R = 255 gives 1.0 and R
            // = 128 about 0.502.
            var r = color.R / 255.0f;
            var g = color.G / 255.0f;
            var b = color.B / 255.0f;
            var length = (float) this.Container.Parameters.GetToolVectorLength();

            // The loop includes lastIndex; for a slice starting at 100, index 104 reads array
            // entry 4.
            for (int i = firstIndex; i <= lastIndex; i++)
            {
                var pointAndVector = this.pointsAndOrientations[i - this.FirstIndex];
                // Moves without a stored point and orientation emit no vertices, so the vertex
                // count is not a fixed multiple of the range length.
                if (!pointAndVector.HasValue)
                {
                    continue;
                }

                if (!this.Container.Parameters.GetshowRapidMoves() &&
                    this.Container.Operation[i].Flags.HasFlag(MoveFlags.Rapid))
                {
                    continue;
                }

                var point = pointAndVector.Value.Item1;
                // Each color is pushed right before its vertex so the n-th color matches the n-th
                // vertex.
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(point.X, point.Y, point.Z);

                // Construct via
                var via = pointAndVector.Value.Item2;
                // Normalizing before scaling makes the drawn length equal the configured length
                // whatever the stored magnitude; e.g. orientation (0, 0, 2) with length 10 puts
                // the tip at point + (0, 0, 10).
                via.Normalize();
                via.MultiplyThis(length);
                var vector = point + via;
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(vector.X, vector.Y, vector.Z);
            }
        }

        /// <inheritdoc />
        protected override BoundingBoxf CalculateBoundingBox(int firstIndex, int lastIndex)
        {
            var calculator = new BoundingBoxCalculator();

            for (int i = firstIndex; i < lastIndex; i++)
            {
                var pointAndVector = this.pointsAndOrientations[i - this.FirstIndex];
                if (pointAndVector.HasValue)
                {
                    var point = pointAndVector.Value.Item1;
                    calculator.Add(point);
                    // Adds the tip of the drawn tool vector, the point plus the scaled orientation.
                    var via = pointAndVector.Value.Item2;
                    via.Normalize();
                    via.MultiplyThis((float) this.Container.Parameters.GetToolVectorLength());
                    calculator.Add(point + via);
                }
            }

            return calculator.BoundingBox;
        }
    }
}
