// Stand-in for the maker's interop renderer interface (the engines hand their triangulation to
// it): plain stand-in written from the project's calls.
using System;

namespace MeldeRix
{
    /// <summary>
    /// Receiver of an engine's render output.
    /// </summary>
    public abstract class InteropAbstractRendererBase : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Receives geometry in groups: each call replaces, hides or deletes one group. The vertex
    /// buffers are native: triangle vertices are 10 floats (RGBA, position, normal), line
    /// vertices 7 floats (RGBA, position); indices are ints.
    /// </summary>
    public abstract class InteropIndexedAbstractRenderer : InteropAbstractRendererBase
    {
        internal const int TriangleVertexSize = 40;
        internal const int LineVertexSize = 28;

        public abstract void DrawTriangles(int groupId, IntPtr pTriangleVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount, IntPtr pAttributes);

        public abstract void DrawLines(int groupId, IntPtr pLineVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount);

        public abstract void SetGroupVisibility(int groupId, bool visible);

        public abstract void DeleteGroup(int groupId);
    }
}
