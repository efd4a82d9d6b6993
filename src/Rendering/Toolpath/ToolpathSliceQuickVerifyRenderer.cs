/*
 * Builds a quick-verify picture of the area a tool sweeps, as flat triangles in the tool vector
 * color. For each pair of consecutive moves it sweeps a milling tool's disc, the disc of each
 * active block drill at its offset, or a wire's quad between its upper and lower positions. Arc
 * moves are first split by the interpolator using the arc tolerance; each milling step adds a
 * rectangle for the swept width plus a disc at its start, and a disc closes the final position.
 * The tool must be a ToolWithMetaData and the container's operation a VerifyOperation, since both
 * are cast directly.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using OpenTK.Graphics.OpenGL;
namespace MeldeRix.Rendering.Toolpath
{
    public class ToolpathSliceQuickVerifyRenderer : ToolpathSliceRenderer
    {
        /// <summary>
        /// Cast once in the constructor; an ITool of another type throws InvalidCastException
        /// there.
        /// </summary>
        private readonly ToolWithMetaData tool;

        public ToolpathSliceQuickVerifyRenderer(SlicingToolpathRenderer container, ITool tool, int firstIndex, int lastIndex) // so, really firstMoveIndex, lastMoveIndex
            : base(container, firstIndex, lastIndex, useColor: false)
        {
            this.tool = (ToolWithMetaData)tool;
        }

        private bool lastShowRapidMoves;
        /// <summary>
        /// True when the show-rapid-moves setting changed since the previous call; the stored value
        /// starts false.
        /// </summary>
        public override bool UpdateOptions()
        {
            var result = !(lastShowRapidMoves == Container.Parameters.GetshowRapidMoves());
            lastShowRapidMoves = Container.Parameters.GetshowRapidMoves();
            return result;
        }

        protected override bool InternalShouldDraw()
        {
            return Container.Parameters.GetshowQuickVerify();
        }

        protected override void DrawVbo()
        {
            //Open GL -> Attribute Stack.
            GL.PushAttrib(AttribMask.AllAttribBits);

            // Culling is turned off so the triangles show from either side, as the winding of
            // discs and rectangles depends on the tool axis and move direction.
            GL.Disable(EnableCap.CullFace);
            GL.EnableClientState(ArrayCap.VertexArray);
            GL.DisableClientState(ArrayCap.ColorArray);
            GL.DisableClientState(ArrayCap.NormalArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, GlPositionVbo);
            GL.VertexPointer(3, VertexPointerType.Float, 0, 0);

            // A single color serves every triangle, so no color array is bound.
            var m = Container.Parameters.GetToolVectorColor();
            GL.Color3(m.R, m.G, m.B);
            GL.DrawArrays(BeginMode.Triangles, 0, VertexCount);

            //unbind.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            GL.PopAttrib();
        }

        protected override void DrawPlainData()
        {
            //Open GL -> Attribute Stack.
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.Disable(EnableCap.CullFace);

            GL.Begin(BeginMode.Triangles);
            var m = Container.Parameters.GetToolVectorColor();
            GL.Color3(m.R, m.G, m.B);
            // No color handler is passed, since GenerateRenderData never writes colors and the
            // color is set once above.
            GenerateRenderData(Math.Max(Container.PositionToStartFrom, FirstIndex), Math.Min(LastIndex, Container.PositionToStopAfter), new RenderDataHandlerToGLVertex(), null);
            GL.End();

            GL.PopAttrib();
        }


        public override void GenerateRenderData(int firstIndex, int lastIndex, IRenderDataHandler vertexData, IRenderDataHandler colorData)
        {
            if (firstIndex < FirstIndex || firstIndex > LastIndex)
                throw new ArgumentOutOfRangeException("firstIndex", "Can only draw within initial range.");
            if (lastIndex < FirstIndex || lastIndex > LastIndex)
                throw new ArgumentOutOfRangeException("lastIndex", "Can only draw within initial range.");

            var vOp = (VerifyOperation)Container.Operation;
            // Each step draws from move moveIdx to moveIdx + 1, so the last move read is
            // lastIndex; e.g. the range 4..6 draws 4 to 5 and 5 to 6, and equal indices draw
            // nothing.
            for (var moveIdx = firstIndex; moveIdx < lastIndex; moveIdx++)
            {
                var from = vOp[moveIdx];
                var to = vOp[moveIdx + 1];

                if (!from.MoveData.HasValue)
                    continue;

                if (!to.MoveData.HasValue)
                    continue;

                // Only the destination move's rapid flag is checked here; DrawMillingPath also
                // returns for rapid destinations whatever this setting is.
                if (to.Flags.HasFlag(MoveFlags.Rapid) && !Container.Parameters.GetshowRapidMoves())
                    continue;

                if (tool.Type == UBVSToolType.Milling)
                    DrawMillingPath(from, to, tool.aTool, new Point2d<float>(), vertexData, false);
                else if (tool.Type == UBVSToolType.BlockDrill)
                {
                    // Only drills listed as active on the start move are drawn, each shifted by
                    // its own offset.
                    foreach (KeyValuePair<int, BlockDrillTool> aBlockDrill in tool.BlockDrillTools)
                        if (from.ActiveBlockDrills.Contains(aBlockDrill.Key))
                            DrawMillingPath(from, to, aBlockDrill.Value.Tool, aBlockDrill.Value.Offset, vertexData, false);
                }
                else if (tool.Type == UBVSToolType.Wire)
                    DrawWirePath(from, to, vertexData, false);
            }
        }

        protected override BoundingBoxf CalculateBoundingBox(int firstIndex, int lastIndex)
        {
            // Returns an empty box for every range.
            return new BoundingBoxf();
        }

        /// <summary>
        /// Only revolved tools get a radius, half their largest diameter; other tools, or a failed
        /// extraction, keep 0, which gives a single disc segment and zero-width rectangles.
        /// </summary>
        private void DrawMillingPath(VerifyMove from, VerifyMove to, Tool tool, Point2d<float> offset, IRenderDataHandler vertexData, bool sameMove)
        {
            if (to.Flags.HasFlag(MoveFlags.Rapid))
                return;

            float toolRadius = 0;
            var revtool = tool as RevolvedTool;
            if (revtool != null)
            {
                try
                {
                    toolRadius = (float)(MaxToolDiameterExtractor.Extract(revtool) * 0.5);
                }
                catch (Exception)
                {
                    DebugWin.WriteLine("Cannot compute radius for tool");
                }
            }
            float arcTol = Container.Parameters.GetArcInterpolationTolerance();
            // Each segment spans acos(1 - tol / r) radians, and the count is rounded up; e.g. r =
            // 5 and tol = 0.01 give acos(0.998) ≈ 0.0633 rad and 2π / 0.0633 ≈ 99.3, so 100
            // segments.
            int numSegments = (MathUtil.IsGt(toolRadius, 0)) ? (int)Math.Abs(Math.Ceiling(2 * Math.PI / Math.Acos(1.0 - arcTol / toolRadius))) : 1;
            OperationInfo operationInfo = Container.Operation.OperationInfo;
            VerifyMoveInterpolator moveInterpolator = new VerifyMoveInterpolator(from, to, sameMove);
            int arcSegments = 1;
            // Straight moves use one step; arcs are split into as many steps as the tolerance
            // needs.
            if (to.Flags.HasFlag(MoveFlags.Arc))
                arcSegments = moveInterpolator.GetNumArcSegments(Container.Parameters.GetArcInterpolationTolerance(), false);
            List<VerifyMove> interpolatedMoves = moveInterpolator.GetInterpolatedMoves(arcSegments);

            //draw interpolated points
            var prev = from;
            foreach (VerifyMove newMove in interpolatedMoves)
            {
                Vectorf p1 = ToolpathGeometry.GetBlockDrillPosition(prev, offset, 0, operationInfo);
                Vectorf o1 = ToolpathGeometry.GetOrientation(prev, false);
                Vectorf p2 = ToolpathGeometry.GetBlockDrillPosition(newMove, offset, 0, operationInfo);
                Vectorf o2 = ToolpathGeometry.GetOrientation(newMove, false);

                var length = p2 - p1;
                bool isStableMove = length.LengthSq > 0 && o1.Equals(o2) && MathUtil.IsEq(o1 * length, 0, 1e-3f); // move must not be too short (or heightdifference-only) for the line projection, and orientation must not change.

                // Rotary moves are tried even when not stable; the start disc is added only if the
                // rectangle was drawn, so a step along the tool axis leaves neither.
                if ((isStableMove || newMove.MoveData.Value.RotaryData.HasValue && newMove.MoveData.Value.RotaryData.Value.IsInsideRotaryMove) && DrawMillingArea(p1, p2, o1, toolRadius, vertexData))
                    DrawMillingCircle(p1, o1, toolRadius, numSegments, vertexData);

                prev = newMove;
            }

            // draw endpoint
            Vectorf p = ToolpathGeometry.GetBlockDrillPosition(to, offset, 0, operationInfo);
            Vectorf o = ToolpathGeometry.GetOrientation(to, false);
            // The final position always gets a disc, so a plunge along the tool axis still leaves
            // a circle at its end.
            DrawMillingCircle(p, o, toolRadius, numSegments, vertexData);
        }

        /// <summary>
        /// Adds two triangles per interpolated step, (upper1, upper2, lower1) and (upper2, lower2,
        /// lower1), which together fill the quad between the upper and lower positions at the
        /// step's start and end.
        /// </summary>
        private void DrawWirePath(VerifyMove from, VerifyMove to, IRenderDataHandler vertexData, bool sameMove)
        {
            VerifyMoveInterpolator moveInterpolator = new VerifyMoveInterpolator(from, to, sameMove);
            int arcSegments = 1;
            if (to.Flags.HasFlag(MoveFlags.Arc))
                arcSegments = moveInterpolator.GetNumArcSegments(Container.Parameters.GetArcInterpolationTolerance(), false);
            List<VerifyMove> interpolatedMoves = moveInterpolator.GetInterpolatedMoves(arcSegments);

            //draw interpolated points
            var prev = from;
            foreach (VerifyMove newMove in interpolatedMoves)
            {
                OperationInfo operationInfo = Container.Operation.OperationInfo;
                var upper1 = ToolpathGeometry.GetPosition(prev, operationInfo, false);
                var lower1 = ToolpathGeometry.GetPosition(prev, operationInfo, true);
                var upper2 = ToolpathGeometry.GetPosition(newMove, operationInfo, false);
                var lower2 = ToolpathGeometry.GetPosition(newMove, operationInfo, true);

                vertexData.HandleRenderData(upper1.X, upper1.Y, upper1.Z);
                vertexData.HandleRenderData(upper2.X, upper2.Y, upper2.Z);
                vertexData.HandleRenderData(lower1.X, lower1.Y, lower1.Z);
                vertexData.HandleRenderData(upper2.X, upper2.Y, upper2.Z);
                vertexData.HandleRenderData(lower2.X, lower2.Y, lower2.Z);
                vertexData.HandleRenderData(lower1.X, lower1.Y, lower1.Z);

                prev = newMove;
            }
        }

        /// <summary>
        /// Emits the disc as numSegments separate triangles that share the center, each with two
        /// neighboring rim points; e.g. numSegments 4 gives 90° steps, four triangles and twelve
        /// vertices.
        /// </summary>
        private void DrawMillingCircle(Vectorf circleCenter, Vectorf circleNormal, float toolRadius, int numSegments, IRenderDataHandler vertexLineData)
        {
            Vectorf toolStart;
            // The first rim direction is (ny, -nx, 0) normalized, which lies in the XY plane and
            // is perpendicular to the normal; when the normal points along Z that length is zero,
            // so the X axis is used instead.
            float toolNormalLateralLen = circleNormal.Y * circleNormal.Y + circleNormal.X * circleNormal.X;
            if (MathUtil.IsEq(toolNormalLateralLen, 0))
                toolStart = new Vectorf(1, 0, 0);
            else
            {
                var toolNormalLateralLenSqrt = (float)Math.Sqrt(toolNormalLateralLen);
                toolStart = new Vectorf(circleNormal.Y / toolNormalLateralLenSqrt, -circleNormal.X / toolNormalLateralLenSqrt, 0);
            }

            toolStart.MultiplyThis(toolRadius);
            var rot = new TransformationMatrixManaged();
            // Rotation by one segment angle about the normal through the center, applied again on
            // each pass to walk round the rim.
            TransformationMatrixManaged.Create3dRotation(rot, circleNormal, circleCenter, 2 * (float)Math.PI / numSegments, AngleUnit.Rad);
            Vectorf lineStart = circleCenter;
            Vectorf lineEnd = circleCenter + toolStart;  // cirlelCenter + toolStart
            Vectorf rotatedPos = new Vectorf(lineEnd);
            for (var i = 0; i != numSegments; ++i)
            {
                rotatedPos.TransformPoint(rot);
                vertexLineData.HandleRenderData(lineStart.X, lineStart.Y, lineStart.Z);
                vertexLineData.HandleRenderData(lineEnd.X, lineEnd.Y, lineEnd.Z);
                vertexLineData.HandleRenderData(rotatedPos.X, rotatedPos.Y, rotatedPos.Z);

                // The new rim point becomes the first rim vertex of the next triangle.
                lineEnd.X = rotatedPos.X;
                lineEnd.Y = rotatedPos.Y;
                lineEnd.Z = rotatedPos.Z;
            }
        }

        /// <summary>
        /// Adds a rectangle of width 2 * toolRadius centered on the segment, its sides offset
        /// perpendicular to both the segment and the tool axis, as triangles (c1, c2, c3) and (c1,
        /// c3, c4). Returns false and adds nothing when the segment runs nearly parallel to the
        /// axis.
        /// </summary>
        private bool DrawMillingArea(Vectorf firstPoint, Vectorf secondPoint, Vectorf toolOrientation, float toolRadius, IRenderDataHandler vertexLineData)
        {
            // Compute vector strecthing between first and second point
            Vectorf line = secondPoint - firstPoint;
            line.Normalize();

            // Compute cross product for line and tool axis
            Vectorf offset = Vectorf.CrossProduct(toolOrientation, line);
            // For a unit tool axis the squared cross product length is sin² of the angle to the
            // segment, so values under 0.001, about 1.8°, count as parallel.
            if (MathUtil.IsEq(offset.LengthSq, 0, 0.001f))
                return false;

            offset.Normalize();
            offset.MultiplyThis(toolRadius);

            // Construct cornerpoints
            var corner1 = firstPoint + offset;
            var corner2 = firstPoint - offset;
            var corner3 = secondPoint - offset;
            var corner4 = secondPoint + offset;

            // Draw line
            vertexLineData.HandleRenderData(corner1.X, corner1.Y, corner1.Z);
            vertexLineData.HandleRenderData(corner2.X, corner2.Y, corner2.Z);
            vertexLineData.HandleRenderData(corner3.X, corner3.Y, corner3.Z);
            vertexLineData.HandleRenderData(corner1.X, corner1.Y, corner1.Z);
            vertexLineData.HandleRenderData(corner3.X, corner3.Y, corner3.Z);
            vertexLineData.HandleRenderData(corner4.X, corner4.Y, corner4.Z);
            return true;

        }
    }
}
