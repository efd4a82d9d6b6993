/*
 * Common base for slice renderers that draw toolpath geometry as colored GL lines, either from
 * vertex buffers or in immediate mode, and that take part in picking. The picking pass, read from
 * the container's options, decides the color of every emitted vertex: the display color normally,
 * one slice color when identifying slices, or a per-move id color when identifying moves.
 * Subclasses supply their polylines through GenerateRenderData, which funnels into
 * InternalGenerateRenderData. Line width and stipple come from the display attributes and are
 * forced wide and solid while picking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Rendering.Toolpath
{
    public abstract class ToolpathSliceLinesRendererBase : ToolpathSliceRenderer, IPickableToolpathSegment
    {
        public ToolpathSliceLinesRendererBase(SlicingToolpathRenderer container, int firstIndex, int lastIndex, Streaming.Model.LineDisplayAttributes lineDisplay) // so, really firstMoveIndex, lastMoveIndex
            : base(container, firstIndex, lastIndex, useColor: true)
        {
            DisplayAttributes = lineDisplay;
        }

        /// <summary>
        /// Move identification wins over slice identification when both are requested; outside
        /// picking, or without object identification, the pass is None.
        /// </summary>
        public ToolpathLinePickingPass PickingPass
        {
            get
            {
                if (Container.Options.IsPicking && Container.Options.IdentifyObject)
                {
                    if (Container.Options.IdentifyToolpathPosition)
                        return ToolpathLinePickingPass.IdentifyMove;
                    else
                        return ToolpathLinePickingPass.IdentifySlice;
                }
                else
                    return ToolpathLinePickingPass.None;
            }
        }

        public Streaming.Model.LineDisplayAttributes DisplayAttributes { get; private set; }

        /// <summary>
        /// A buffer is first built only in a normal pass, so its stored colors are display colors;
        /// once built it serves the normal and slice passes, but move identification always falls
        /// back to immediate drawing, which is why DrawVbo refuses that pass.
        /// </summary>
        protected override bool CanUseBuffer(bool isInitialBufferCreated)
        {
            return base.CanUseBuffer(isInitialBufferCreated) &&
                (!isInitialBufferCreated && PickingPass == ToolpathLinePickingPass.None ||
                isInitialBufferCreated && PickingPass != ToolpathLinePickingPass.IdentifyMove);
        }


        protected override bool InternalShouldDraw()
        {
            return true;
        }

        /// <summary>
        /// Starts false and holds the rapid-move setting seen by the previous UpdateOptions call.
        /// </summary>
        private bool lastShowRapidMoves;
        /// <summary>
        /// Returns true exactly when the show-rapid-moves setting changed since the previous call,
        /// e.g. true on the very first call if rapids are shown.
        /// </summary>
        public override bool UpdateOptions()
        {
            var curLastShowRapidMoves = Container.Parameters.GetshowRapidMoves();
            var result = !(lastShowRapidMoves == curLastShowRapidMoves);

            lastShowRapidMoves = curLastShowRapidMoves;
            return result;
        }

        /// <summary>
        /// Draws the stored buffer with the display width and stipple; PushAttrib and PopAttrib put
        /// the previous line width and stipple state back afterwards.
        /// </summary>
        protected override void DrawVbo()
        {
            //Open GL -> Attribute Stack.
            GL.PushAttrib(AttribMask.AllAttribBits);

            GL.LineWidth(GetLineWidth());
            var stipple = GetLineStipple();
            GL.Enable(EnableCap.LineStipple);
            GL.LineStipple(stipple.Item1, stipple.Item2);

            GL.EnableClientState(ArrayCap.VertexArray);
            GL.DisableClientState(ArrayCap.NormalArray);

            // In the slice pass the buffered per-vertex colors are ignored and a single picking
            // color for this whole renderer is set instead.
            switch (PickingPass)
            {
                case ToolpathLinePickingPass.None:
                    GL.EnableClientState(ArrayCap.ColorArray);
                    break;
                case ToolpathLinePickingPass.IdentifySlice:
                    GL.DisableClientState(ArrayCap.ColorArray);
                    var color = Container.PickingColorTable.GetPickingColor(this);
                    GL.Color3(color.R, color.G, color.B);
                    break;
                case ToolpathLinePickingPass.IdentifyMove:
                    throw new InvalidOperationException();
                default:
                    throw new InvalidOperationException();
            }

            GL.BindBuffer(BufferTarget.ArrayBuffer, GlPositionVbo);
            GL.VertexPointer(3, VertexPointerType.Float, 0, 0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, GlColorVbo);
            GL.ColorPointer(3, ColorPointerType.Float, 0, 0);

            GL.DrawArrays(BeginMode.Lines, 0, VertexCount);

            //unbind.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            // PushAttrib saves server state only, not client array state, so the color array
            // turned on for a normal pass is turned off again by hand.
            if (PickingPass == ToolpathLinePickingPass.None)
                GL.DisableClientState(ArrayCap.ColorArray);

            GL.PopAttrib();
        }

        protected override void DrawPlainData()
        {
            //Open GL -> Attribute Stack.
            GL.PushAttrib(AttribMask.AllAttribBits);

            GL.LineWidth(GetLineWidth());

            var stipple = GetLineStipple();
            GL.Enable(EnableCap.LineStipple);
            GL.LineStipple(stipple.Item1, stipple.Item2);

            GL.Begin(BeginMode.Lines);
            // The range is clipped to the container's start and stop positions, and vertices and
            // colors go straight to GL between Begin and End.
            GenerateRenderData(Math.Max(Container.PositionToStartFrom, FirstIndex), Math.Min(LastIndex, Container.PositionToStopAfter), new RenderDataHandlerToGLVertex(), new RenderDataHandlerToGLColor());
            GL.End();

            GL.PopAttrib();
        }

        /// <summary>
        /// Emits one GL line pair per consecutive pair of vertices, each vertex preceded by its
        /// color so immediate mode applies it; e.g. three vertices give two segments and four
        /// vertex entries. The sequence needs at least one point, since First() throws on an empty
        /// one. Hidden rapid moves emit nothing.
        /// </summary>
        protected void InternalGenerateRenderData(IEnumerable<Vectorf> vertices, IMove move, int moveIdx, IRenderDataHandler vertexData, IRenderDataHandler colorData)
        {
            if (move.Flags.HasFlag(MoveFlags.Rapid) && !Container.Parameters.GetshowRapidMoves())
                return;

            Color color;
            switch (PickingPass)
            {
                case ToolpathLinePickingPass.None:
                    color = GetLineColor();
                    break;
                case ToolpathLinePickingPass.IdentifySlice:
                    color = Container.PickingColorTable.GetPickingColor(this);
                    break;
                case ToolpathLinePickingPass.IdentifyMove:
                    // Encodes 1001 plus the container's offset plus the move index as a color, so
                    // a pixel read back in this pass can be mapped to a move.
                    color = OpenGLUtilities.IdToColor(1001 + Container.MoveIdxOffset + moveIdx);
                    break;
                default:
                    throw new InvalidOperationException();
            }

            var prev = vertices.First();
            foreach (var vertex in vertices.Skip(1))
            {
                // Channels are scaled from 0..255 bytes to 0..1 floats, e.g. 128 becomes about
                // 0.502.
                float r = (float)color.R / 255f;
                float g = (float)color.G / 255f;
                float b = (float)color.B / 255f;

                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(prev.X, prev.Y, prev.Z);
                colorData.HandleRenderData(r, g, b);
                vertexData.HandleRenderData(vertex.X, vertex.Y, vertex.Z);

                prev = vertex;
            }
        }

        private Color GetLineColor()
        {
            return DisplayAttributes.Color;
        }

        private float GetLineWidth()
        {
            // Display width times the global scale, e.g. 1.5 * 2 = 3; in any picking pass 3 is
            // raised to 20, while 25 would stay 25.
            float lineWidth = DisplayAttributes.LineWidth * Container.Parameters.GetLineWidthScale();
            if (PickingPass != ToolpathLinePickingPass.None)
                return Math.Max(lineWidth, 20); //1024 Pixels is usually the maximum line width. And using less than 20 would result in less than 2 pixels.

            return lineWidth;
        }

        // calculates line stipple factor and pattern from InpLineStyle
        private Tuple<int, ushort> GetLineStipple()
        {
            // Picking always uses a solid pattern so the id color covers the whole line.
            if (PickingPass != ToolpathLinePickingPass.None)
                return Tuple.Create(1, unchecked((ushort)~0));

            var lineStyle = DisplayAttributes.LineStyle;
            switch (lineStyle)
            {
                // Stipple bits are read from the low bit first, so 255 at factor 1 draws 8 pixels
                // then skips 8; factor 2 doubles every bit of the two patterns below, and any
                // other style is solid.
                case LineStyle.Dashed:
                    return Tuple.Create(1, unchecked((ushort)255));
                case LineStyle.DashDot:
                    return Tuple.Create(2, unchecked((ushort)13311)); // 0011 0011 1111 1111
                case LineStyle.DashDotDot:
                    return Tuple.Create(2, unchecked((ushort)13119)); // 0011 0011 0011 1111
                default:
                    return Tuple.Create(1, unchecked((ushort)~0));
            }
        }
    }
}
