/*
 * Pairs vertex structs with an index array and a modification count; the arrays are kept as
 * passed, not copied, and only ModCount can be reassigned later.
 */
namespace MeldeRix.AbstractRendering
{
    public class RenderableGroup<T> where T : struct
    {
        public int ModCount;
        public T[] VertexData { get; }
        public int[] IndexData { get; }
        public RenderableGroup(T[] vertexData, int[] indexData, int modCount)
        {
            this.VertexData = vertexData;
            this.IndexData = indexData;
            this.ModCount = modCount;
        }
    }
}
