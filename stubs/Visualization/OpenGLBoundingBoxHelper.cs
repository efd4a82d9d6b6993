// Stand-in for the maker's visualisation framework (bounding box from the depth buffer): plain
// stand-in written from the project's calls.
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// Reads the depth buffer of the current context in a grid over a viewport area and unprojects
    /// every covered sample with the matrices of an <see cref="OpenGLContextState"/>. The result is
    /// the world-space box of what was drawn, and the largest world distance between neighbouring
    /// samples (scaled by the number of segments) as its error.
    /// </summary>
    public class OpenGLBoundingBoxHelper
    {
        private readonly OpenGLContextState state;
        private readonly int numSegments;
        private readonly bool fastVersion;
        private BoundingBoxf boundingBox;
        private float maxError;

        public OpenGLBoundingBoxHelper(OpenGLContextState state, int numSegments, bool fastVersion = false)
        {
            this.state = state;
            this.numSegments = Math.Max(1, numSegments);
            this.fastVersion = fastVersion;
        }

        /// <summary>
        /// Samples the area; each iteration halves the sample spacing, starting from a coarse grid
        /// (the fast version stops after the first).
        /// </summary>
        public void SpiralFieldIteration(int x, int y, int width, int height, int iterations)
        {
            boundingBox = null;
            maxError = 0;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var depth = new float[width * height];
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
            GL.ReadPixels(x, y, width, height, PixelFormat.DepthComponent, PixelType.Float, depth);

            Matrix4 viewProjection = state.ModelviewMatrix * state.ProjectionMatrix;
            Matrix4 inverse;
            try
            {
                inverse = Matrix4.Invert(viewProjection);
            }
            catch (InvalidOperationException)
            {
                return;
            }

            int passes = fastVersion ? 1 : Math.Max(1, iterations);
            int step = Math.Max(1, Math.Max(width, height) / 64);
            for (int pass = 1; pass < passes && step > 1; pass++)
            {
                step /= 2;
            }

            for (int row = 0; row < height; row += step)
            {
                for (int col = 0; col < width; col += step)
                {
                    float z = depth[row * width + col];
                    if (z >= 1.0f)
                    {
                        continue;
                    }
                    Vector3 p = Unproject(ref inverse, col, row, z, width, height);
                    Add(p);
                    // The world size of one sample step at this depth gives the error.
                    Vector3 q = Unproject(ref inverse, col + step, row + step, z, width, height);
                    maxError = Math.Max(maxError, (q - p).Length * numSegments / step);
                }
            }
        }

        public BoundingBoxf GetBoundingBox()
        {
            return boundingBox;
        }

        public float GetMaxError()
        {
            return maxError;
        }

        private void Add(Vector3 p)
        {
            if (boundingBox == null)
            {
                boundingBox = new BoundingBoxf(new Vectorf(p.X, p.Y, p.Z), new Vectorf(p.X, p.Y, p.Z));
                return;
            }
            boundingBox = new BoundingBoxf(
                new Vectorf(Math.Min(boundingBox.LowerLeft.X, p.X), Math.Min(boundingBox.LowerLeft.Y, p.Y), Math.Min(boundingBox.LowerLeft.Z, p.Z)),
                new Vectorf(Math.Max(boundingBox.UpperRight.X, p.X), Math.Max(boundingBox.UpperRight.Y, p.Y), Math.Max(boundingBox.UpperRight.Z, p.Z)));
        }

        private static Vector3 Unproject(ref Matrix4 inverse, float col, float row, float z, int width, int height)
        {
            var ndc = new Vector4(2 * (col + 0.5f) / width - 1, 2 * (row + 0.5f) / height - 1, 2 * z - 1, 1);
            Vector4 world = Vector4.Transform(ndc, inverse);
            return new Vector3(world.X / world.W, world.Y / world.W, world.Z / world.W);
        }
    }
}
