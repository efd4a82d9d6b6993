/*
 * Draws wire vectors for a verification operation. Each move with move data and no lathe matrix,
 * unless it is a hidden rapid move, gives a line from its start to its end position. Where cutter
 * compensation is on, a short arrow is added at the start position, pointing sideways and flipped
 * for left compensation. The arrow direction comes from the directions to the neighbouring moves,
 * skipping coinciding predecessors, crossed with the wire holder axis. The bounding box takes both
 * positions of each verify move it visits.
 */
using System;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

namespace MeldeRix.Rendering.Toolpath
{
    public class ToolpathSliceWireVectorRenderer : ToolpathSliceVectorRenderer
    {
        public ToolpathSliceWireVectorRenderer(SlicingToolpathRenderer container, int firstIndex, int lastIndex)
            : base(container, firstIndex, lastIndex)
        {
        }

        /// <inheritdoc />
        public override void GenerateRenderData(int firstIndex, int lastIndex, IRenderDataHandler vertexData,
                                                IRenderDataHandler colorData)
        {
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
            var r = color.R / 255.0f;
            var g = color.G / 255.0f;
            var b = color.B / 255.0f;
            var vectorLength = (float) this.Container.Parameters.GetToolVectorLength();

            // The cast requires the container's operation to be a VerifyOperation; any other type
            // throws InvalidCastException here.
            var wireOperation = (VerifyOperation) this.Container.Operation;

            for (int i = firstIndex; i <= lastIndex; i++)
            {
                var move = wireOperation[i];
                // Such moves draw nothing at all, not even the start-to-end line.
                if (!move.MoveData.HasValue || move.LatheMatrix != null)
                {
                    continue;
                }

                if (!this.Container.Parameters.GetshowRapidMoves() && move.Flags.HasFlag(MoveFlags.Rapid))
                {
                    continue;
                }

                var startPos = ToolpathGeometry.GetPosition(move, this.Container.Operation.OperationInfo, false);
                var endPos = ToolpathGeometry.GetPosition(move, this.Container.Operation.OperationInfo, true);

                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(startPos.X, startPos.Y, startPos.Z);
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(endPos.X, endPos.Y, endPos.Z);

                // With compensation off only the path line above is drawn, and no arrow follows.
                var compDir = move.MoveInfo.Value.ccDir;
                if (compDir == CutterCompensationDir.Off)
                {
                    continue;
                }

                // nextMoveIdx holds the preceding index i - 1 and prevMoveIdx the following index
                // i + 1, as the lookups below use them; both neighbours must lie in the range, so
                // the first and last moves of the range get no arrow.
                var nextMoveIdx = i - 1;
                var prevMoveIdx = i + 1;
                if (nextMoveIdx < firstIndex || prevMoveIdx > lastIndex)
                {
                    continue;
                }

                var nextMove = wireOperation[prevMoveIdx];
                // A zero-length step to the following move gives no usable direction, so the arrow
                // is skipped.
                if (MathUtil.IsEq(ToolpathGeometry.GetLength(move, nextMove, wireOperation.OperationInfo, false), 0.0f))
                {
                    continue;
                }

                var prevMove = wireOperation[nextMoveIdx];
                // Walks backwards past predecessors that coincide with this move until one has
                // length, stopping at firstIndex even if that one is still zero length; e.g. for i
                // = 10 with move 9 at the same position, move 8 is tried.
                while (MathUtil.IsEq(ToolpathGeometry.GetLength(prevMove, move, wireOperation.OperationInfo, false),
                                     0.0f))
                {
                    if (nextMoveIdx == firstIndex)
                    {
                        break;
                    }

                    prevMove = wireOperation[--nextMoveIdx];
                }

                var startArrow = startPos;
                var zAxis = new Vectorf(move.MoveData.Value.WireHolderAxis);
                var prevMoveDir = ToolpathGeometry.GetDirection(prevMove, move, true, false);
                var nextMoveDir = ToolpathGeometry.GetDirection(move, nextMove, false, false);
                var directionToArrowHead = this.CalculateWireArrowDirection(prevMoveDir, nextMoveDir, zAxis);
                // The arrow is a tenth of the tool vector length; e.g. length 5 gives an arrow of
                // 0.5.
                directionToArrowHead.MultiplyThis(vectorLength / 10);
                if (compDir == CutterCompensationDir.Left)
                {
                    // If the compensation is left along the given direction we need to draw our arrow head in the
                    // opposite direction
                    directionToArrowHead.MultiplyThis(-1.0f);
                }

                var endArrow = startArrow + directionToArrowHead;

                // Item1 and Item2 are the two wing tips; each is joined to the arrow's end, giving
                // three lines per arrow.
                var arrowHeadVectors = this.CalculateArrowHead(startArrow, endArrow, zAxis);

                // Arrow body
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(startArrow.X, startArrow.Y, startArrow.Z);
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(endArrow.X, endArrow.Y, endArrow.Z);

                // Arrow head left line
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(endArrow.X, endArrow.Y, endArrow.Z);
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(arrowHeadVectors.Item1.X, arrowHeadVectors.Item1.Y,
                                            arrowHeadVectors.Item1.Z);

                // Arrow head right line
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(endArrow.X, endArrow.Y, endArrow.Z);
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(arrowHeadVectors.Item2.X, arrowHeadVectors.Item2.Y,
                                            arrowHeadVectors.Item2.Z);
            }
        }

        /// <inheritdoc />
        protected override BoundingBoxf CalculateBoundingBox(int firstIndex, int lastIndex)
        {
            var calculator = new BoundingBoxCalculator();

            // Only entries that are VerifyMove contribute, each with both of its positions.
            for (int i = firstIndex; i < lastIndex; i++)
            {
                if (this.Container.Operation[i] is VerifyMove move)
                {
                    calculator.Add(move.GetPosition(true));
                    calculator.Add(move.GetPosition(false));
                }
            }

            return calculator.BoundingBox;
        }

        private Tuple<Vectorf, Vectorf> CalculateArrowHead(Vectorf basePos, Vectorf headPos, Vectorf zAxis)
        {
            // Both wing tips lie at 90% of the arrow length from the base, moved sideways by 5% of
            // it along the cross product of arrow and axis; e.g. a length-1 arrow along x with z
            // up gives base + (0.9, -0.05, 0) and base + (0.9, 0.05, 0).
            var armDirection = headPos - basePos;
            var wingDirection = Vectorf.CrossProduct(armDirection, zAxis);
            var armLength = armDirection.Length;
            wingDirection.Normalize();
            wingDirection.MultiplyThis(armLength * 0.05f);
            armDirection.Normalize();
            armDirection.MultiplyThis(armLength * 0.9f);
            var endWing2 = basePos + armDirection + wingDirection;
            var endWing1 = basePos + armDirection - wingDirection;
            return Tuple.Create(endWing2, endWing1);
        }

        private Vectorf CalculateWireArrowDirection(Vectorf prevMoveDir, Vectorf nextMoveDir, Vectorf zAxis)
        {
            Vectorf vec;
            // Opposite directions sum to zero, which cannot be normalized, so the previous
            // direction alone is crossed with the axis; otherwise the sum is used, e.g. prev (1,
            // 0, 0), next (0, 1, 0), axis (0, 0, 1) give (1, -1, 0), about (0.707, -0.707, 0)
            // after normalizing.
            if (MathUtil.IsEq(prevMoveDir, -nextMoveDir))
            {
                vec = Vectorf.CrossProduct(prevMoveDir, zAxis);
            }
            else
            {
                vec = Vectorf.CrossProduct(nextMoveDir + prevMoveDir, zAxis);
            }

            vec.Normalize();

            return vec;
        }
    }
}
