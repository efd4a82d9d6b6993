// Stand-in for the maker's visualisation framework (OpenGL context snapshot): plain stand-in
// written from the project's calls.
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// Viewport, projection and modelview matrix of a draw, kept so that later passes (bounding-box
    /// detection, OpenGLContextAutoRestore) can draw with the same camera.
    /// </summary>
    public class OpenGLContextState
    {
        private readonly int[] viewport = new int[4];

        public Matrix4 ModelviewMatrix;
        public Matrix4 ProjectionMatrix;

        public OpenGLContextState()
        {
            ModelviewMatrix = Matrix4.Identity;
            ProjectionMatrix = Matrix4.Identity;
        }

        /// <summary>
        /// True once Save or SetViewPort has stored a state.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Reads viewport and both matrices from the current GL context.
        /// </summary>
        public void Save()
        {
            GL.GetInteger(GetPName.Viewport, viewport);
            GL.GetFloat(GetPName.ModelviewMatrix, out ModelviewMatrix);
            GL.GetFloat(GetPName.ProjectionMatrix, out ProjectionMatrix);
            IsInitialized = true;
        }

        public void SetViewPort(int[] newViewport)
        {
            System.Array.Copy(newViewport, viewport, 4);
            IsInitialized = true;
        }

        /// <summary>
        /// x, y, width, height.
        /// </summary>
        public int[] GetViewport()
        {
            return (int[])viewport.Clone();
        }
    }
}
