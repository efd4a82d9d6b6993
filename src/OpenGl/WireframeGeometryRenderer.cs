/*
 * Draws a wireframe geometry's polylines as OpenGL points or line strips, using the geometry's
 * color and width and shifted by OglEdgeOffset. When display lists are supported,
 * InternalUpdateContext compiles the drawing into one list that each render replays; otherwise
 * every render sends the vertices directly. A change to the geometry's collection triggers a
 * context update, which deletes the old list and compiles a new one. The collection subscription
 * taken in the constructor is removed on disposal.
 */
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix.OpenGl
{
    /// <summary>
    /// Renderer for a <see cref="MeldeRix.Streaming.Model.WireframeGeometry"/>.
    /// </summary>
    public class WireframeGeometryRenderer : Renderer
    {
        private bool disposed;
        private readonly ISimStreamParameterAdapter paramAdapter;
        private readonly WireframeGeometry geometry;

        /// <summary>
        /// Display list handle; zero means no list is compiled, and rendering then falls back to
        /// sending vertices one by one.
        /// </summary>
        private int glList = 0;

        public WireframeGeometryRenderer(WireframeGeometry wireframeGeometries, ISimStreamParameterAdapter paramAdapter)
        {
            this.geometry = wireframeGeometries;
            this.paramAdapter = paramAdapter;

            // Dispose removes this handler again; while it stays attached, the geometry keeps a
            // reference to this renderer.
            this.geometry.CollectionChanged += this.OnCollectionChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls unsubscribe only once, while base disposal
            // still runs on every call.
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.geometry.CollectionChanged -= this.OnCollectionChanged;
                }

                this.disposed = true;
            }

            base.Dispose(disposing);
        }

        #region Renderer implementation

        protected override void InternalDoRendering()
        {
            if (this.geometry == null)
            {
                return;
            }

            // Saving all attributes lets PopAttrib at the end undo the lighting, color, point size
            // and line width changes made below.
            GL.PushAttrib(AttribMask.AllAttribBits);

            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.ColorMaterial);

            // The geometry color is applied only when the base class allows state changes;
            // otherwise the color already current in the context is used.
            if (this.CanChangeState)
            {
                var color = this.geometry.Color;
                GL.Color3(color.R, color.G, color.B);
            }

            OglEdgeOffset.PushOffset();

            // Point size and line width get the same value because single-point polylines are
            // drawn as points; e.g. width 2 with scale 1.5 gives 3.
            GL.PointSize(this.geometry.Width * this.paramAdapter.GetLineWidthScale());
            GL.LineWidth(this.geometry.Width * this.paramAdapter.GetLineWidthScale());

            if (this.glList != 0)
            {
                GL.CallList(this.glList);
            }
            else
            {
                this.DrawUsingGlVertex();
            }

            OglEdgeOffset.PopOffset();

            GL.PopAttrib();
        }

        protected override Task InternalPreprocessObjectAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected override void InternalFreeResources()
        {
            OpenGLUtilities.SafeDeleteDisplayList(ref this.glList);
        }

        protected override void InternalUpdateContext()
        {
            if (this.geometry == null)
            {
                return;
            }

            // The previous display list is deleted first so a rebuild after a collection change
            // does not leave the old list allocated.
            this.InternalFreeResources();

            // Setup display lists
            if (OpenGLCapabilitiyChecker.CanUseDisplayLists)
            {
                OpenGLUtilities.SafeCreateDisplayList(ref this.glList);
                GL.NewList(this.glList, ListMode.Compile);
                this.DrawUsingGlVertex();
                GL.EndList();
            }
        }

        #endregion Renderer implementation

        #region Helpers

        private void OnCollectionChanged(object sender, EventArgs args)
        {
            this.TriggerUpdateContext();
        }

        private void DrawUsingGlVertex()
        {
            GL.PushAttrib(AttribMask.AllAttribBits);

            foreach (var line in this.geometry.PolyLines)
            {
                var points = line.Value.Points;

                // A single point cannot form a strip, so it is drawn as a point; every other
                // count, including zero, begins a line strip.
                if (line.Value.PointCount == 1)
                {
                    GL.Begin(PrimitiveType.Points);
                }
                else
                {
                    GL.Begin(PrimitiveType.LineStrip);
                }

                foreach (var pnt in points)
                {
                    GL.Vertex3(pnt.X, pnt.Y, pnt.Z);
                }

                GL.End();
            }

            GL.PopAttrib();
        }

        #endregion Helpers
    }
}
