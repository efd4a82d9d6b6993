using System;
using OpenTK.Graphics.OpenGL;
#pragma warning disable CA1824 // In dieser Assembly können keine Zeichenfolgenliterale vereinigt werden
namespace MeldeRix
{
    /// <summary>
    /// Wraps <see cref="GL.PushAttrib(AttribMask)"/>, <see cref="GL.PushMatrix"/>, and <see cref="GL.MatrixMode(MatrixMode)"/> + <see cref="GL.Viewport(int, int, int, int)"/>.
    /// </summary>
    public class OpenGLContextAutoRestore : IDisposable
    {
        /// <summary>
        /// Holds the mode as the raw integer read from GL; it is cast back to MatrixMode on
        /// restore.
        /// </summary>
        private readonly int matrixMode;
        private bool disposed;
        /// <summary>
        /// The caller's viewport as x, y, width, height, captured before the state's viewport
        /// replaces it.
        /// </summary>
        private readonly int[] m_viewport = new int[4];

        /// <summary>
        /// Pushes the whole GL Context, MatrixMode, Viewport, ProjectionMatrix and ModelviewMatrix.
        /// Call <see cref="Dispose()"/> to restore the GL context.
        /// </summary>
        /// <param name="state"></param>
        public OpenGLContextAutoRestore(OpenGLContextState state)
        {
            // Only checked in debug builds; in release a null state fails at GetViewport.
            System.Diagnostics.Debug.Assert(state != null);

            // Push the whole GL Context
            GL.PushAttrib(AttribMask.AllAttribBits);

            // Push Viewport
            GL.GetInteger(GetPName.Viewport, m_viewport);
            GL.Viewport(state.GetViewport()[0], state.GetViewport()[1], state.GetViewport()[2], state.GetViewport()[3]);

            // Push ProjectionMatrix
            GL.GetInteger(GetPName.MatrixMode, out matrixMode);
            // Each matrix stack gets exactly one push here, matched by exactly one pop per stack
            // in Dispose.
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            GL.LoadMatrix(ref state.ProjectionMatrix);

            // Push ModelviewMatrix
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadMatrix(ref state.ModelviewMatrix);
        }

        /// <summary>
        /// Destructor called when ResourceManager fails to do so.
        /// </summary>
        ~OpenGLContextAutoRestore()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (disposed) return;

            // GL state is restored only on an explicit Dispose, because the finalizer thread has
            // no current GL context.
            if (disposing)
            {
                // Pop Viewport
                GL.Viewport(m_viewport[0], m_viewport[1], m_viewport[2], m_viewport[3]);

                GL.MatrixMode(MatrixMode.Projection);
                GL.PopMatrix();
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PopMatrix();
                // Pop MatrixMode, too.
                GL.MatrixMode((MatrixMode)matrixMode);

                // Popped last to pair with the attribute push that came first.
                GL.PopAttrib();
            }
            disposed = true;
        }

        /// <summary>
        /// Restores Matrix and Attributes of the GL context.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
#pragma warning restore CA1824 // In dieser Assembly können keine Zeichenfolgenliterale vereinigt werden
