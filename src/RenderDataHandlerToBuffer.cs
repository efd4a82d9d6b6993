using System;
using System.Collections.Generic;

namespace MeldeRix
{
    /// <summary>
    /// Renderer which stores the 3D-vectors into a buffer as float values in the following order: X1, Y1, Z1, X2, Y2, Z2...
    /// </summary>
    public class RenderDataHandlerToBuffer : IRenderDataHandler, IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Buffer exposes this same list, not a copy; after Dispose it is null and HandleRenderData
        /// throws.
        /// </summary>
        private List<float> buffer;

        /// <summary>
        /// Renderer which stores the 3D-vectors into a buffer as float values in the following order: X1, Y1, Z1, X2, Y2, Z2...
        /// </summary>
        /// <param name="bufferCapacity">Number of vectors.</param>
        public RenderDataHandlerToBuffer(int bufferCapacity = 0)
        {
            buffer = new(bufferCapacity);
        }

        /// <summary>
        /// Protects ResourceManager
        /// </summary>
        ~RenderDataHandlerToBuffer()
        {
            // From the finalizer only the flag is set; the list is left to the collector.
            Dispose(false);
        }

        /// <summary>
        /// Protects ResourceManager
        /// </summary>
        /// <param name="disposing"></param>
        protected void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                buffer = null;
            }

            disposed = true;
        }

        /// <summary>
        /// Protects ResourceManager
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public void HandleRenderData(float arg1, float arg2, float arg3)
        {
            // Vector i occupies indices 3i to 3i+2, e.g. the second vector's Z is at index 5.
            buffer.Add(arg1);
            buffer.Add(arg2);
            buffer.Add(arg3);
        }

        /// <inheritdoc />
        public IReadOnlyList<float> Buffer => buffer;
    }
}
