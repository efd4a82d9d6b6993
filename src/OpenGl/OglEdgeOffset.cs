using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.OpenGl
{
    /// <summary>
    /// Provides a way to reduce high z fighting by a certain offset.
    /// </summary>
    public class OglEdgeOffset
    {
        /// <summary>
        /// Static state, shared by every caller in the process.
        /// </summary>
        private static readonly float[] offset3d = new float[3];
        private static readonly float[] lastModelViewMatrix = new float[16];
        private static float lastProjScale;

        /// <summary>
        /// Translates the position matrix by a certain offset. Must always be called together
        /// with <seealso cref="OglEdgeOffset.PopOffset"/>.
        /// </summary>
        public static void PushOffset()
        {
            InitOffset();
            GL.PushMatrix();
            // Shifts geometry against the view direction so that overlays win the depth test
            // against coplanar surfaces.
            GL.Translate(-offset3d[0], -offset3d[1], -offset3d[2]);
        }

        /// <summary>
        /// Pops the matrix translation that was done using <seealso cref="OglEdgeOffset.PushOffset"/>.
        /// </summary>
        public static void PopOffset()
        {
            GL.PopMatrix();
        }

        /// <summary>
        /// Calculates the offset using the current context's view direction and projection matrix.
        /// </summary>
        private static void InitOffset()
        {
            var currModelViewMatrix = new float[16];
            GL.GetFloat(GetPName.ModelviewMatrix, currModelViewMatrix);

            bool isModelViewMatrixDifferent = false;
            // Only the first nine floats, in row-major index order, are compared. Changes
            // elsewhere in the matrix, such as translation, do not trigger a recalculation.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    var idx = i * 3 + j;

                    if (currModelViewMatrix[idx] != lastModelViewMatrix[idx])
                    {
                        isModelViewMatrixDifferent = true;
                        lastModelViewMatrix[idx] = currModelViewMatrix[idx];
                    }
                }
            }

            Matrix4 projMat;
            GL.GetFloat(GetPName.ProjectionMatrix, out projMat);
            if (projMat[0, 0] != lastProjScale)
            {
                isModelViewMatrixDifferent = true;
                lastProjScale = projMat[0, 0];
            }

            if (isModelViewMatrixDifferent)
            {
                // Scales the offset with zoom. A smaller projMat[0,0], which means a wider view,
                // gives a larger offset.
                var zoomFactor = 2.0f / projMat[0, 0];

                var viewDirection = OpenGLUtilities.GetInstance().GetViewDirection() * zoomFactor * .002f;
                offset3d[0] = viewDirection.X;
                offset3d[1] = viewDirection.Y;
                offset3d[2] = viewDirection.Z;
            }
        }
    }
}
