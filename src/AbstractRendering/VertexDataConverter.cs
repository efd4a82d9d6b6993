using System;

namespace MeldeRix.AbstractRendering
{
    /// <summary>
    /// Copies the vertex buffers a native renderer hands over into managed arrays. The native
    /// layout is the packed layout of <see cref="TriangleVertexData"/> and <see cref="LineVertexData"/>.
    /// </summary>
    public class VertexDataConverter : IVertexDataConverter
    {
        public TriangleVertexData[] ConvertTriangles(IntPtr data, int count)
        {
            var vertices = new TriangleVertexData[Math.Max(0, count)];
            Copy(data, vertices);
            return vertices;
        }

        public LineVertexData[] ConvertLines(IntPtr data, int count)
        {
            var vertices = new LineVertexData[Math.Max(0, count)];
            Copy(data, vertices);
            return vertices;
        }

        private static unsafe void Copy<T>(IntPtr data, T[] target) where T : unmanaged
        {
            if (target.Length == 0)
                return;
            if (data == IntPtr.Zero)
                throw new ArgumentNullException(nameof(data));

            long bytes = (long)target.Length * sizeof(T);
            fixed (T* destination = target)
            {
                Buffer.MemoryCopy((void*)data, destination, bytes, bytes);
            }
        }
    }
}
