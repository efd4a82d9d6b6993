/*
 * Base for slices that draw vectors as pairs of GL line vertices: subclasses produce the data in
 * GenerateRenderData, and this class draws it either from the prepared position and color buffers
 * or by sending it straight to OpenGL. UpdateOptions reports whether rapid-move visibility, vector
 * length or color changed since its last call, which the base Draw uses to decide on rebuilding
 * buffers. A slice is drawn only while tool vectors are shown.
 */
using MeldeRix.OpenGl;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Drawing;
using System.Linq;

namespace MeldeRix.Rendering.Toolpath
{
    public abstract class ToolpathSliceVectorRenderer : ToolpathSliceRenderer
    {
        private bool lastShowRapidMoves;
        private double lastVectorLength;
        private Color lastColor;

        public ToolpathSliceVectorRenderer(SlicingToolpathRenderer container, int firstIndex, int lastIndex)
            : base(container, firstIndex, lastIndex, false)
        {
        }

        /// <inheritdoc />
        public override bool UpdateOptions()
        {
            // The comparison uses the stored values before they are overwritten; the first call
            // compares against default field values, so it reports a change unless the parameters
            // equal those defaults.
            var changed = this.lastShowRapidMoves != this.Container.Parameters.GetshowRapidMoves() ||
                          this.lastVectorLength != this.Container.Parameters.GetToolVectorLength() ||
                          this.lastColor != this.Container.Parameters.GetToolVectorColor();

            this.lastShowRapidMoves = this.Container.Parameters.GetshowRapidMoves();
            this.lastVectorLength = this.Container.Parameters.GetToolVectorLength();
            this.lastColor = this.Container.Parameters.GetToolVectorColor();

            return changed;
        }

        /// <inheritdoc />
        protected override bool InternalShouldDraw()
        {
            return this.Container.Parameters.GetshowToolVectors();
        }

        /// <inheritdoc />
        protected override void DrawVbo()
        {
            GL.PushAttrib(AttribMask.AllAttribBits);
            // Line width is the tool vector width times the global scale; e.g. 2 and 1.5 give 3.
            GL.LineWidth((float) (this.Container.Parameters.GettoolVectorLineWidth() *
                                       this.Container.Parameters.GetLineWidthScale()));
            GL.EnableClientState(ArrayCap.VertexArray);
            GL.EnableClientState(ArrayCap.ColorArray);
            GL.DisableClientState(ArrayCap.NormalArray);

            // Draw position VBO
            GL.BindBuffer(BufferTarget.ArrayBuffer, GlPositionVbo);
            GL.VertexPointer(3, VertexPointerType.Float, 0, 0);

            // Draw color VBO
            GL.BindBuffer(BufferTarget.ArrayBuffer, GlColorVbo);
            GL.ColorPointer(3, ColorPointerType.Float, 0, 0);

            // Lines takes vertices in pairs, matching the start and end vertex GenerateRenderData
            // emits for each segment.
            GL.DrawArrays(PrimitiveType.Lines, 0, this.VertexCount);

            // Client array state is not saved by PushAttrib, so the buffer binding and enabled
            // arrays are reset here explicitly.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            GL.DisableClientState(ArrayCap.VertexArray);
            GL.DisableClientState(ArrayCap.ColorArray);

            GL.PopAttrib();
        }

        /// <inheritdoc />
        protected override void DrawPlainData()
        {
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.LineWidth((float) (this.Container.Parameters.GettoolVectorLineWidth() *
                                       this.Container.Parameters.GetLineWidthScale()));
            GL.Begin(PrimitiveType.Lines);

            // The range is clamped to the visible window so only visible moves are sent; e.g.
            // slice 100..199 with window 150..400 draws 150..199.
            this.GenerateRenderData(Math.Max(this.Container.PositionToStartFrom, this.FirstIndex),
                                    Math.Min(this.LastIndex, this.Container.PositionToStopAfter),
                                    new RenderDataHandlerToGLVertex(), new RenderDataHandlerToGLColor());

            GL.End();
            GL.PopAttrib();
        }
    }
}
