/*
 * Fans each draw, visibility and delete call out to a list of other renderers, so several
 * renderers can be driven as one. The constructor copies the given sequence into its own list, so
 * later changes to the caller's collection do not reach it, while Add and Remove change that list
 * directly. Renderers are called in list order, and an exception from one ends the loop before
 * later renderers are reached.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix.AbstractRendering
{
    public class MultiplexAbstractRendererImpl : InteropIndexedAbstractRenderer
    {
        private readonly List<InteropIndexedAbstractRenderer> renderers;

        public MultiplexAbstractRendererImpl(IEnumerable<InteropIndexedAbstractRenderer> renderers)
        {
            this.renderers = new List<InteropIndexedAbstractRenderer>(renderers);
        }

        /// <summary>
        /// Duplicates are not checked, so a renderer added twice receives every forwarded call
        /// twice.
        /// </summary>
        public void Add(InteropIndexedAbstractRenderer renderer)
        {
            renderers.Add(renderer);
        }

        public void Remove(InteropIndexedAbstractRenderer renderer)
        {
            // List.Remove drops only the first matching entry, and changing the list from inside a
            // forwarded call makes the running foreach throw InvalidOperationException.
            renderers.Remove(renderer);
        }

        /// <summary>
        /// The same pointers go to every renderer, so the memory behind them must stay valid until
        /// the last renderer returns.
        /// </summary>
        public override void DrawTriangles(int groupId, IntPtr pTriangleVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount, IntPtr pAttributes)
        {
            foreach (var renderer in renderers)
            {
                renderer.DrawTriangles(groupId, pTriangleVertices, vertexCount, indicesValid, pIndices, indexCount, pAttributes);
            }
        }

        public override void DrawLines(int groupId, IntPtr pLineVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount)
        {
            foreach (var renderer in renderers)
            {
                renderer.DrawLines(groupId, pLineVertices, vertexCount, indicesValid, pIndices, indexCount);
            }
        }

        public override void SetGroupVisibility(int groupId, bool visible)
        {
            foreach (var renderer in renderers)
            {
                renderer.SetGroupVisibility(groupId, visible);
            }
        }

        public override void DeleteGroup(int groupId)
        {
            foreach (var renderer in renderers)
            {
                renderer.DeleteGroup(groupId);
            }
        }
    }
}
