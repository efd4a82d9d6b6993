using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using OpenTK.Graphics.OpenGL;
using MeldeRix.OpenGl;

namespace MeldeRix.Rendering.Toolpath
{
    /// <summary>
    /// Base for renderers that draw the moves FirstIndex..LastIndex (both inclusive) of the
    /// container's operation. It caches the result in VBOs when they are available, otherwise in a
    /// display list, and otherwise draws directly each frame.
    /// </summary>
    public abstract class ToolpathSliceRenderer
    {
        private bool vbosPrepared;
        private bool displayListPrepared;
        private readonly bool useColor;

        /// <summary>
        /// Zero means no display list has been allocated, because GL.GenLists returns zero on
        /// failure.
        /// </summary>
        private int displayListId;

        /// <summary>
        /// Minus one marks a buffer that has not been generated yet. Draw and Release test for that
        /// value.
        /// </summary>
        private int positionVboId;
        private int colorVboId;

        /// <summary>
        /// Keyed by (first, last, visibleOnly), so only a repeated query with the same clamped
        /// range reuses the stored box.
        /// </summary>
        private readonly ObjectCache<BoundingBoxf, Tuple<int, int, bool>> boundingBoxCache;

        public ToolpathSliceRenderer(SlicingToolpathRenderer container, int firstIndex, int lastIndex, bool useColor)
        {
            Container = container;
            FirstIndex = firstIndex;
            LastIndex = lastIndex;
            vbosPrepared = false;
            displayListPrepared = false;
            displayListId = 0;
            positionVboId = -1;
            colorVboId = -1;
            this.useColor = useColor;
            this.boundingBoxCache = new ObjectCache<BoundingBoxf, Tuple<int, int, bool>>();
        }

        public SlicingToolpathRenderer Container { get; }

        protected int GlPositionVbo => positionVboId;
        protected int GlColorVbo => colorVboId;
        protected int VertexCount { get; private set; }

        /// <summary>
        /// Checks whether this slice should be rendered.
        /// </summary>
        /// <returns><code>true</code> if this slice should be rendered; otherwise <code>false</code>.</returns>
        protected bool ShouldDraw()
        {
            // Skip the slice when it lies wholly outside the playback window. Partial overlap is
            // still drawn and clipped later.
            if (this.LastIndex < this.Container.PositionToStartFrom ||
                this.FirstIndex > this.Container.PositionToStopAfter)
            {
                return false;
            }

            return this.InternalShouldDraw();
        }

        /// <summary>
        /// Checks whether a vertex buffer should be used.
        /// </summary>
        /// <param name="isInitialBufferCreated">Specifies whether this is the first time a buffer is created to tell
        /// subclasses they can calculate and cache expensive values.</param>
        /// <returns><c>true</c> if a vertex buffer should be used to render this slice; otherwise <c>false</c>.</returns>
        protected virtual bool CanUseBuffer(bool isInitialBufferCreated)
        {
            // A slice can be cached only once every move up to LastIndex exists. Otherwise a
            // buffer built now would miss moves that arrive later.
            var operationFullyProcessed = this.Container.Operation.IsComplete ||
                                          this.Container.Operation.Count > this.LastIndex;

            // Only slices wholly inside the playback window get cached. A partly visible slice is
            // redrawn directly with its clamped range each frame.
            return FirstIndex >= Container.PositionToStartFrom &&
                   LastIndex <= Container.PositionToStopAfter &&
                   operationFullyProcessed;
        }

        /// <summary>
        /// Draws this slice.
        /// </summary>
        public void Draw()
        {
            if (!this.ShouldDraw())
            {
                return;
            }

            // Tells the subclass whether a buffer already exists before CanUseBuffer is asked.
            var isBufferCreated = this.vbosPrepared || this.displayListPrepared;
            var canUseBuffer = this.CanUseBuffer(isBufferCreated);
            if (canUseBuffer)
            {
                // UpdateOptions also stores the current options, so it has to run on every
                // buffered draw, even when no rebuild follows.
                var optionsUpdated = this.UpdateOptions();
                if (!isBufferCreated || optionsUpdated)
                {
                    var bufferCreated = false;

                    // bufferCreated is always false here, so only the capability flag decides.
                    if (!bufferCreated && OpenGLCapabilitiyChecker.CanUseVBOs)
                    {
                        // Prepare VBOs
                        bool isSuccess = true;
                        // A position buffer is only generated when none exists yet, so a rebuild
                        // refills the buffer that positionVboId already holds.
                        if (isSuccess && this.positionVboId == -1)
                        {
                            this.positionVboId = GL.GenBuffer();
                            isSuccess = this.positionVboId >= 0;
                        }

                        // The colour buffer is only generated when the slice was built with
                        // useColor set, and only if none exists yet.
                        if (isSuccess && this.useColor && this.colorVboId == -1)
                        {
                            this.colorVboId = GL.GenBuffer();
                            isSuccess = this.colorVboId >= 0;
                        }

                        if (isSuccess)
                        {
                            this.PrepareVbos();
                            this.vbosPrepared = bufferCreated = true;
                        }
                    }

                    // Reached when VBOs are unsupported or buffer generation failed. The display
                    // list is compiled from the same direct drawing path.
                    if (!bufferCreated && OpenGLCapabilitiyChecker.CanUseDisplayLists)
                    {
                        // Fallback to Display Lists
                        bool isSuccess = true;
                        // Reuse an existing list id, so a rebuild after an option change
                        // recompiles the list in place.
                        if (this.displayListId == 0)
                        {
                            this.displayListId = GL.GenLists(1);
                            isSuccess = this.displayListId != 0;
                        }

                        if (isSuccess)
                        {
                            GL.NewList(this.displayListId, ListMode.Compile);
                            this.DrawPlainData();
                            GL.EndList();

                            this.displayListPrepared = true;
                        }
                    }
                }
            }

            // Every path below draws between the push and pop, so edge offset and matrix stack
            // stay balanced.
            OglEdgeOffset.PushOffset();
            if (canUseBuffer)
            {
                // VBOs take priority over a display list when both flags happen to be set.
                if (this.vbosPrepared)
                {
                    // Draw VBOs
                    DrawVbo();
                }
                else if (this.displayListPrepared)
                {
                    // Draw Display Lists
                    GL.CallList(this.displayListId);
                }
                else
                {
                    // Fallback
                    this.DrawPlainData();
                }
            }
            else
            {
                // Fallback
                this.DrawPlainData();
            }

            OglEdgeOffset.PopOffset();
        }

        /// <summary>
        /// Releases this slice's internal resources (i.e. VBOs, render data).
        /// </summary>
        public void Release()
        {
            // Only releases what was prepared. Later draws regenerate the buffers because both
            // flags are cleared.
            if (this.vbosPrepared)
            {
                OpenGLUtilities.SafeDeleteVertexBufferObject(ref this.positionVboId);
                OpenGLUtilities.SafeDeleteVertexBufferObject(ref this.colorVboId);
                this.vbosPrepared = false;
            }

            if (this.displayListPrepared)
            {
                OpenGLUtilities.SafeDeleteDisplayList(ref this.displayListId);
                this.displayListPrepared = false;
            }
        }

        private void PrepareVbos()
        {
            // Starting capacity only. For example, with moves 10..20 it is (20-10)*6 = 60 floats,
            // which is one line (two xyz vertices) per move.
            int bufferInitialSize = (this.LastIndex - this.FirstIndex) * 6;
            var vertexDataHandler = new RenderDataHandlerToBuffer(bufferInitialSize);
            var colorDataHandler = new RenderDataHandlerToBuffer(bufferInitialSize);
            this.GenerateRenderData(this.FirstIndex, this.LastIndex, vertexDataHandler, colorDataHandler);

            // Three floats per vertex, so 60 floats give 20 vertices for DrawArrays.
            this.VertexCount = vertexDataHandler.Buffer.Count() / 3;

            OpenGLUtilities.SafeUpdateVertexBufferObjectArrayBuffer(ref this.positionVboId,
                                                                    vertexDataHandler.Buffer.ToArray());
            vertexDataHandler.Dispose();

            OpenGLUtilities.SafeUpdateVertexBufferObjectArrayBuffer(ref this.colorVboId,
                                                                    colorDataHandler.Buffer.ToArray());
            colorDataHandler.Dispose();

            // Unbind, so later client-side array calls are not read from this buffer.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
        }

        public abstract bool UpdateOptions();

        /// <summary>
        /// Checks whether this slice should be rendered. This is called after the verification operation is taken into
        /// account. This method can be used to check whether some state items such as the tool vectors are hidden or
        /// not without having to manually do a check when the <seealso cref="Draw"/> method is called.
        /// </summary>
        /// <returns><code>true</code> if this slice should be rendered; otherwise <code>false</code>.</returns>
        protected abstract bool InternalShouldDraw();

        /// <summary>
        /// Draws the vertex buffers that have been prepared using the latest options.
        /// </summary>
        protected abstract void DrawVbo();

        /// <summary>
        /// Draws plain old data by directly calling the OpenGL commands.
        /// </summary>
        protected abstract void DrawPlainData();

        //--- Cache stuff
        /// <summary>
        /// Calculates the bounding box for this slice.
        /// </summary>
        /// <param name="firstIndex">The index of the first operation to consider when calculating the bounding
        /// box.</param>
        /// <param name="lastIndex">The index of the last operation to consider when calculating the bounding
        /// box.</param>
        /// <returns>A bounding box.</returns>
        protected abstract BoundingBoxf CalculateBoundingBox(int firstIndex, int lastIndex);

        public abstract void GenerateRenderData(int firstIndex, int lastIndex, IRenderDataHandler vertexData, IRenderDataHandler colorData);

        /// <summary>
        /// Gets the index of the first move in this slice.
        /// </summary>
        public int FirstIndex { get; }

        /// <summary>
        /// Gets the index of the last move in this slice.
        /// </summary>
        public int LastIndex { get; }

        //--- Cache stuff

        /// <summary>
        /// Calculates the bounding box of this slice. If a bounding box has been calculated before with the same indices
        /// and visibility filter, the value is retrieved from the cache.
        /// </summary>
        /// <param name="visibleOnly">Indicates whether only visible moves should be considered.</param>
        /// <returns>Null, if there's no moves in this slice; otherwise the bounding box.</returns>
        public BoundingBoxf GetBoundingBox(bool visibleOnly)
        {
            // With visibleOnly, clamp the range to the playback window. For example, a slice 0..99
            // with the window 20..50 gives 20..50.
            var nonNegativeFirst = visibleOnly ? Math.Max(this.FirstIndex, this.Container.PositionToStartFrom)
                : this.FirstIndex;
            var nonOverflowingLast = visibleOnly ? Math.Min(this.LastIndex, this.Container.PositionToStopAfter)
                : this.LastIndex;
            var tuple = Tuple.Create(nonNegativeFirst, nonOverflowingLast, visibleOnly);

            if (!this.boundingBoxCache.HasValueForState(tuple))
            {
                // The calculator is only called on a cache miss for this exact state.
                this.boundingBoxCache.SetValue(this.CalculateBoundingBox(nonNegativeFirst, nonOverflowingLast), tuple);
            }

            return this.boundingBoxCache.GetValueOrDefault();
        }
    }
}
