using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MeldeRix.Graphics.OpenGL;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.AbstractRendering
{
    /// <summary>
    /// Loading the triangulation the native renderer handed over into GL objects: one GlData per
    /// group, rebuilt only when the group's modification count changed.
    /// </summary>
    public partial class SimStreamAbstractRenderer
    {
        /// <summary>
        /// Brings the GL objects in line with the groups: changed and new groups are (re)loaded,
        /// groups that are gone or deleted (the renderer keeps a deleted group as null) are deleted,
        /// and the draw list is refilled. With VBOs the vertex array goes into one buffer in its
        /// native layout (as DrawDisplayListData reads it) and the indices, if any, into an index
        /// buffer; otherwise two display lists are recorded, with and without the vertex colours.
        /// </summary>
        private void UpdateGlDataSet<TVertexData>(Dictionary<int, RenderableGroup<TVertexData>> groups,
            Dictionary<int, GlData> glDataByGroups,
            List<GlData> glDataList,
            bool isLines,
            bool useVbos)
            where TVertexData : struct
        {
            var removedGroups = new List<int>();
            foreach (var entry in glDataByGroups) {
                if (!groups.TryGetValue(entry.Key, out var group) || group == null) {
                    this.FreeGroup(entry.Value);
                    removedGroups.Add(entry.Key);
                }
            }
            foreach (var groupId in removedGroups) {
                glDataByGroups.Remove(groupId);
            }

            foreach (var entry in groups) {
                RenderableGroup<TVertexData> group = entry.Value;
                if (group == null) {
                    continue;
                }
                GlData glData;
                bool isNew = !glDataByGroups.TryGetValue(entry.Key, out glData);
                if (isNew) {
                    glData = new GlData { GroupId = entry.Key };
                    glDataByGroups.Add(entry.Key, glData);
                }
                else if (glData.ModCount == group.ModCount) {
                    continue;
                }

                this.FreeGroup(glData);
                glData.ModCount = group.ModCount;
                glData.VertexDataLength = group.VertexData?.Length ?? 0;
                glData.IndexDataLength = group.IndexData?.Length ?? 0;
                glData.Center = GetCenter(group);

                if (useVbos) {
                    LoadVbos(glData, group);
                }
                else {
                    var primitive = isLines ? PrimitiveType.Lines : PrimitiveType.Triangles;
                    OpenGLUtilities.SafeCreateDisplayList(ref glData.DisplayListId);
                    GL.NewList(glData.DisplayListId, ListMode.Compile);
                    GL.Begin(primitive);
                    this.DrawDataUsingGlVertex(group, true);
                    GL.End();
                    GL.EndList();

                    OpenGLUtilities.SafeCreateDisplayList(ref glData.DisplayListIdNoColorData);
                    GL.NewList(glData.DisplayListIdNoColorData, ListMode.Compile);
                    GL.Begin(primitive);
                    this.DrawDataUsingGlVertex(group, false);
                    GL.End();
                    GL.EndList();
                }
            }

            glDataList.Clear();
            glDataList.AddRange(glDataByGroups.Values);
        }

        private static void LoadVbos<TVertexData>(GlData glData, RenderableGroup<TVertexData> group)
            where TVertexData : struct
        {
            if (glData.VertexDataLength > 0) {
                GL.GenBuffers(1, out glData.DataVbo);
                GL.BindBuffer(BufferTarget.ArrayBuffer, glData.DataVbo);
                GL.BufferData(BufferTarget.ArrayBuffer,
                    new IntPtr(glData.VertexDataLength * Marshal.SizeOf(typeof(TVertexData))),
                    group.VertexData,
                    BufferUsageHint.StaticDraw);
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            }

            if (group.IndexData != null) {
                GL.GenBuffers(1, out glData.IndexVbo);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, glData.IndexVbo);
                GL.BufferData(BufferTarget.ElementArrayBuffer,
                    new IntPtr(glData.IndexDataLength * sizeof(int)),
                    group.IndexData,
                    BufferUsageHint.StaticDraw);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
            }
        }

        /// <summary>
        /// The mean of the group's vertex positions, which orders transparent groups by depth.
        /// </summary>
        private static Vectorf GetCenter<TVertexData>(RenderableGroup<TVertexData> group)
            where TVertexData : struct
        {
            double x = 0, y = 0, z = 0;
            int count = 0;
            if (group is RenderableGroup<TriangleVertexData> triangles && triangles.VertexData != null) {
                foreach (var vertex in triangles.VertexData) {
                    x += vertex.PositionX;
                    y += vertex.PositionY;
                    z += vertex.PositionZ;
                }
                count = triangles.VertexData.Length;
            }
            else if (group is RenderableGroup<LineVertexData> lines && lines.VertexData != null) {
                foreach (var vertex in lines.VertexData) {
                    x += vertex.PositionX;
                    y += vertex.PositionY;
                    z += vertex.PositionZ;
                }
                count = lines.VertexData.Length;
            }

            return count == 0 ? new Vectorf() : new Vectorf((float)(x / count), (float)(y / count), (float)(z / count));
        }
    }
}
