/*
 * Draws one GL point per move in a range, all in a fixed cyan, from a per-move array of optional
 * positions. Points appear only while the container's show-points setting is on and are sized by
 * the backplot point width times the line width scale. Buffered and immediate drawing both get
 * their data from GenerateRenderData, which drops moves without a position and hidden rapid moves.
 */
using System;
using System.Linq;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Rendering.Toolpath
{
    public class ToolpathSlicePointsRenderer : ToolpathSliceRenderer
    {
        /// <summary>
        /// RGB components in 0..1, giving cyan for every point.
        /// </summary>
        public static readonly float[] PointColor = new float[] { 0f, 1f, 1f };
        /// <summary>
        /// Indexed by move index minus FirstIndex; an empty entry means the move has no point.
        /// </summary>
        private readonly Optional<Vectorf>[] points;

        public ToolpathSlicePointsRenderer(SlicingToolpathRenderer container, Optional<Vectorf>[] points, int firstIndex, int lastIndex) // so, really firstMoveIndex, lastMoveIndex
            : base(container, firstIndex, lastIndex, useColor: false)
        {
            this.points = points;
        }

        private bool lastShowRapidMoves;
        /// <summary>
        /// Reports true when the show-rapid-moves setting differs from the value stored on the
        /// previous call, then stores the current value; the stored value starts false.
        /// </summary>
        public override bool UpdateOptions()
        {
            var result = !(lastShowRapidMoves == Container.Parameters.GetshowRapidMoves());
            lastShowRapidMoves = Container.Parameters.GetshowRapidMoves();
            return result;
        }

        protected override bool InternalShouldDraw()
        {
            return Container.Parameters.GetshowPoints();
        }

        protected override void DrawVbo()
        {
            //Open GL -> Attribute Stack.
            GL.PushAttrib(AttribMask.AllAttribBits);

            GL.EnableClientState(ArrayCap.VertexArray);
            GL.EnableClientState(ArrayCap.ColorArray);
            GL.DisableClientState(ArrayCap.NormalArray);

            GL.PointSize(Container.Parameters.GetBackplotPointWidth() * Container.Parameters.GetLineWidthScale());

            GL.BindBuffer(BufferTarget.ArrayBuffer, GlPositionVbo);
            GL.VertexPointer(3, VertexPointerType.Float, 0, 0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, GlColorVbo);
            GL.ColorPointer(3, ColorPointerType.Float, 0, 0);

            GL.DrawArrays(BeginMode.Points, 0, VertexCount);

            //unbind.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            // Both client arrays are switched off explicitly because PushAttrib does not save
            // client array state.
            GL.DisableClientState(ArrayCap.VertexArray);
            GL.DisableClientState(ArrayCap.ColorArray);

            GL.PopAttrib();
        }

        protected override void DrawPlainData()
        {
            //Open GL -> Attribute Stack.
            GL.PushAttrib(AttribMask.AllAttribBits);

            GL.PointSize(Container.Parameters.GetBackplotPointWidth() * Container.Parameters.GetLineWidthScale());

            GL.Begin(BeginMode.Points);
            // The range is clipped to the container's start and stop positions before the points
            // are emitted inside Begin and End.
            GenerateRenderData(Math.Max(Container.PositionToStartFrom, FirstIndex), Math.Min(LastIndex, Container.PositionToStopAfter), new RenderDataHandlerToGLVertex(), new RenderDataHandlerToGLColor());
            GL.End();

            GL.PopAttrib();
        }

        public override void GenerateRenderData(int firstIndex, int lastIndex, IRenderDataHandler vertexData, IRenderDataHandler colorData)
        {
            if (firstIndex < FirstIndex || firstIndex > LastIndex)
                throw new ArgumentOutOfRangeException("firstIndex", "Can only draw within initial range.");
            if (lastIndex < FirstIndex || lastIndex > LastIndex)
                throw new ArgumentOutOfRangeException("lastIndex", "Can only draw within initial range.");


            // The range is inclusive and move FirstIndex reads entry 0; e.g. FirstIndex 10 and the
            // range 10..12 read entries 0, 1 and 2.
            for (var iMove = firstIndex; iMove <= lastIndex; ++iMove)
            {
                IMove move = Container.Operation[iMove];
                Optional<Vectorf> point = points[iMove - FirstIndex];
                if (point.HasValue)
                {
                    if (move.Flags.HasFlag(MoveFlags.Rapid) && !Container.Parameters.GetshowRapidMoves())
                        continue;

                    Vectorf vertex = point.Value;
                    // Color goes before the vertex so immediate mode applies it to that point.
                    colorData.HandleRenderData(PointColor[0], PointColor[1], PointColor[2]);
                    vertexData.HandleRenderData(vertex.X, vertex.Y, vertex.Z);
                }
            }
        }

        protected override BoundingBoxf CalculateBoundingBox(int firstIndex, int lastIndex)
        {
            BoundingBoxCalculator boundingBoxCalculator = new BoundingBoxCalculator();
            // Covers positions firstIndex up to lastIndex - 1; an empty entry adds the default
            // Vectorf rather than being skipped.
            for (var position = firstIndex; position < lastIndex; ++position)
                boundingBoxCalculator.Add(points[position - FirstIndex].GetValueOrDefault());
            return boundingBoxCalculator.BoundingBox;
        }
    }
}
