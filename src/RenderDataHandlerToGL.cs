using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// Passes each 3D vector straight to OpenGL as a vertex, for drawing between GL.Begin and
    /// GL.End without a buffer.
    /// </summary>
    public class RenderDataHandlerToGLVertex : IRenderDataHandler
    {
        public void HandleRenderData(float x, float y, float z)
        {
            GL.Vertex3(x, y, z);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Passes each value triple straight to OpenGL as the current colour (red, green, blue from 0
    /// to 1), for drawing between GL.Begin and GL.End without a buffer.
    /// </summary>
    public class RenderDataHandlerToGLColor : IRenderDataHandler
    {
        public void HandleRenderData(float r, float g, float b)
        {
            GL.Color3(r, g, b);
        }

        public void Dispose()
        {
        }
    }
}
