// Stand-in for the maker's visualisation framework (frame cache of a simulation's render output):
// plain stand-in written from the project's calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MeldeRix
{
    /// <summary>
    /// Records the group calls it receives into numbered capture frames and replays the state of a
    /// chosen frame into another renderer.
    /// </summary>
    public class Simulation4d : InteropIndexedAbstractRenderer
    {
        private class Group
        {
            public byte[] Triangles;
            public int TriangleVertexCount;
            public int[] TriangleIndices;
            public byte[] Lines;
            public int LineVertexCount;
            public int[] LineIndices;
            public bool Visible = true;
        }

        private readonly object sync = new object();
        // Group states as they were after each frame; frames before firstFrame were consolidated
        // into baseState.
        private readonly List<Dictionary<int, Group>> frames = new List<Dictionary<int, Group>>();
        private Dictionary<int, Group> baseState = new Dictionary<int, Group>();
        private Dictionary<int, Group> capturing = new Dictionary<int, Group>();
        private int firstFrame;
        private HashSet<int> lastRenderedGroups = new HashSet<int>();

        public bool AutoKeyFramingEnabled { get; set; }

        public int KeyFrameStride { get; set; }

        public int CurrentCaptureFrameIndex
        {
            get
            {
                lock (sync)
                {
                    return firstFrame + frames.Count;
                }
            }
        }

        public int CurrentRenderFrame { get; set; }

        /// <summary>
        /// Closes the frame being captured; the next calls go into a new frame that starts from its
        /// state.
        /// </summary>
        public void AdvanceCurrentCaptureFrame()
        {
            lock (sync)
            {
                frames.Add(capturing);
                capturing = new Dictionary<int, Group>(capturing);
            }
        }

        /// <summary>
        /// The next Render sends every group again instead of only the changes.
        /// </summary>
        public void ForceRedraw()
        {
            lock (sync)
            {
                lastRenderedGroups.Clear();
            }
        }

        public void ResetCache()
        {
            lock (sync)
            {
                frames.Clear();
                baseState = new Dictionary<int, Group>();
                capturing = new Dictionary<int, Group>();
                firstFrame = 0;
                lastRenderedGroups.Clear();
            }
        }

        /// <summary>
        /// Frames before the given one are dropped; their state stays as the base of the rest.
        /// </summary>
        public void ConsolidateAndClearFramesBefore(int frameIndex)
        {
            lock (sync)
            {
                int count = Math.Min(frames.Count, Math.Max(0, frameIndex - firstFrame));
                if (count > 0)
                {
                    baseState = frames[count - 1];
                    frames.RemoveRange(0, count);
                    firstFrame += count;
                }
            }
        }

        /// <summary>
        /// Sends the groups of CurrentRenderFrame to the renderer and deletes those it got before
        /// that the frame does not have.
        /// </summary>
        public void Render(InteropIndexedAbstractRenderer renderer)
        {
            Dictionary<int, Group> state;
            HashSet<int> previous;
            lock (sync)
            {
                int index = CurrentRenderFrame - firstFrame;
                if (index < 0)
                {
                    state = baseState;
                }
                else if (index < frames.Count)
                {
                    state = frames[index];
                }
                else
                {
                    state = capturing;
                }
                previous = lastRenderedGroups;
                lastRenderedGroups = new HashSet<int>(state.Keys);
            }

            foreach (int groupId in previous)
            {
                if (!state.ContainsKey(groupId))
                {
                    renderer.DeleteGroup(groupId);
                }
            }
            foreach (var entry in state)
            {
                Group group = entry.Value;
                if (group.Triangles != null)
                {
                    Send(group.Triangles, group.TriangleIndices, (pv, pi) =>
                        renderer.DrawTriangles(entry.Key, pv, group.TriangleVertexCount, group.TriangleIndices != null, pi, group.TriangleIndices?.Length ?? 0, IntPtr.Zero));
                }
                if (group.Lines != null)
                {
                    Send(group.Lines, group.LineIndices, (pv, pi) =>
                        renderer.DrawLines(entry.Key, pv, group.LineVertexCount, group.LineIndices != null, pi, group.LineIndices?.Length ?? 0));
                }
                renderer.SetGroupVisibility(entry.Key, group.Visible);
            }
        }

        public override void DrawTriangles(int groupId, IntPtr pTriangleVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount, IntPtr pAttributes)
        {
            byte[] vertices = Copy(pTriangleVertices, vertexCount * TriangleVertexSize);
            int[] indices = indicesValid ? CopyIndices(pIndices, indexCount) : null;
            lock (sync)
            {
                Group group = Change(groupId);
                group.Triangles = vertices;
                group.TriangleVertexCount = vertexCount;
                group.TriangleIndices = indices;
                group.Visible = true;
            }
        }

        public override void DrawLines(int groupId, IntPtr pLineVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount)
        {
            byte[] vertices = Copy(pLineVertices, vertexCount * LineVertexSize);
            int[] indices = indicesValid ? CopyIndices(pIndices, indexCount) : null;
            lock (sync)
            {
                Group group = Change(groupId);
                group.Lines = vertices;
                group.LineVertexCount = vertexCount;
                group.LineIndices = indices;
                group.Visible = true;
            }
        }

        public override void SetGroupVisibility(int groupId, bool visible)
        {
            lock (sync)
            {
                Change(groupId).Visible = visible;
            }
        }

        public override void DeleteGroup(int groupId)
        {
            lock (sync)
            {
                capturing.Remove(groupId);
            }
        }

        /// <summary>
        /// Groups are shared between frames, so a changed group is copied into the capture frame.
        /// </summary>
        private Group Change(int groupId)
        {
            Group old;
            capturing.TryGetValue(groupId, out old);
            var group = new Group();
            if (old != null)
            {
                group.Triangles = old.Triangles;
                group.TriangleVertexCount = old.TriangleVertexCount;
                group.TriangleIndices = old.TriangleIndices;
                group.Lines = old.Lines;
                group.LineVertexCount = old.LineVertexCount;
                group.LineIndices = old.LineIndices;
                group.Visible = old.Visible;
            }
            capturing[groupId] = group;
            return group;
        }

        private static byte[] Copy(IntPtr source, int length)
        {
            var data = new byte[length];
            if (length > 0)
            {
                Marshal.Copy(source, data, 0, length);
            }
            return data;
        }

        private static int[] CopyIndices(IntPtr source, int count)
        {
            var data = new int[count];
            if (count > 0)
            {
                Marshal.Copy(source, data, 0, count);
            }
            return data;
        }

        private static void Send(byte[] vertices, int[] indices, Action<IntPtr, IntPtr> call)
        {
            GCHandle vertexHandle = GCHandle.Alloc(vertices, GCHandleType.Pinned);
            GCHandle indexHandle = indices != null ? GCHandle.Alloc(indices, GCHandleType.Pinned) : default(GCHandle);
            try
            {
                call(vertexHandle.AddrOfPinnedObject(), indices != null ? indexHandle.AddrOfPinnedObject() : IntPtr.Zero);
            }
            finally
            {
                vertexHandle.Free();
                if (indices != null)
                {
                    indexHandle.Free();
                }
            }
        }
    }
}
