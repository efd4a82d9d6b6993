using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;

namespace MeldeRix.AbstractRendering {
    /// <summary>
    /// Implementation that stores all rendered or cleared triangle and lines data based on a group id until we switch to a particular mode.
    /// </summary>
    public class SimStreamAbstractRendererImpl : InteropIndexedAbstractRenderer {
        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SimStreamAbstractRendererImpl"/> class.
        /// </summary>
        /// <param name="displayIntermediateTriangulation">The m_b display intermediate triangulation.</param>
        /// <param name="converter">The converter.</param>
        public SimStreamAbstractRendererImpl(bool displayIntermediateTriangulation, IVertexDataConverter converter) {
            m_pIncomingData = null;
            m_uiModCount = 0;
            m_uiArCallCounterLast = 0;
            m_uiArCallCounter = 0;
            m_bIsTriangulating = false;
            m_bDisplayIntermediateTriangulation = displayIntermediateTriangulation;
            m_outputData = new TriangulationSet();
            m_converter = converter;
        }

        #endregion

        /// <summary>
        /// Converts and copies the native buffers before taking the lock, so the lock is held only
        /// for the counts and the dictionary updates.
        /// </summary>
        public override void DrawTriangles(int groupId, IntPtr pTriangleVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount, IntPtr pAttributes) {
            TriangleVertexData[] vertices = m_converter.ConvertTriangles(pTriangleVertices, vertexCount);
            int[] indices = null;
            // When indicesValid is false the group keeps null indices; indexCount is not read.
            if (indicesValid) {
                indices = new int[indexCount];
                Marshal.Copy(pIndices, indices, 0, indexCount);
            }
            lock (m_sync) {
                // Counted under the lock, so concurrent draw calls get distinct counts in the
                // order their groups are stored.
                RenderableGroup<TriangleVertexData> geoGroup = new RenderableGroup<TriangleVertexData>(vertices, indices, ++m_uiModCount);
                // Every renderer call bumps this counter; GetOutputData compares it with the value
                // saved at EndTriangulation to tell whether a pass is still in flight.
                m_uiArCallCounter++;
                TriangulationSet data = GetIncomingData();
                // Assigning by key replaces any earlier group with the same id, and drawing a
                // group always makes it visible.
                data.Triangles[groupId] = geoGroup;
                data.Visibility[groupId] = true;
            }
        }

        /// <summary>
        /// Mirrors DrawTriangles, but stores into the line dictionary; a group id may hold both
        /// triangles and lines.
        /// </summary>
        public override void DrawLines(int groupId, IntPtr pLineVertices, int vertexCount, bool indicesValid, IntPtr pIndices, int indexCount) {
            LineVertexData[] vertices = m_converter.ConvertLines(pLineVertices, vertexCount);
            int[] indices = null;
            if (indicesValid) {
                indices = new int[indexCount];
                Marshal.Copy(pIndices, indices, 0, indexCount);
            }
            lock (m_sync) {
                RenderableGroup<LineVertexData> geoGroup = new RenderableGroup<LineVertexData>(vertices, indices, ++m_uiModCount);
                m_uiArCallCounter++;
                TriangulationSet data = GetIncomingData();
                data.Lines[groupId] = geoGroup;
                data.Visibility[groupId] = true;
            }
        }

        /// <summary>
        /// Counts as a modification even though no geometry changes, so a visibility change alone
        /// also marks the data as changed.
        /// </summary>
        public override void SetGroupVisibility(int groupId, bool isVisible) {
            lock (m_sync) {
                m_uiArCallCounter++;
                TriangulationSet data = GetIncomingData();
                data.Visibility[groupId] = isVisible;
            }
        }

        /// <summary>
        /// Deletion stores null entries rather than removing keys, so a merge carries the deletion
        /// into the output; consumers must skip null groups.
        /// </summary>
        public override void DeleteGroup(int groupId) {
            lock (m_sync) {
                m_uiArCallCounter++;
                TriangulationSet data = GetIncomingData();
                data.Triangles[groupId] = null;
                data.Lines[groupId] = null;
                data.Visibility[groupId] = false;
            }
        }

        /// <summary>
        /// Starts the triangulation.
        /// </summary>
        public void StartTriangulation() {
            lock (m_sync) {
                m_bIsTriangulating = true;
            }
        }

        /// <summary>
        /// Ends the triangulation.
        /// </summary>
        public void EndTriangulation() {
            // Snapshotting the counter here marks the current state as complete; any later
            // renderer call makes the data count as changed again.
            lock (m_sync) {
                m_uiArCallCounterLast = m_uiArCallCounter;
                m_bIsTriangulating = false;
            }
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear() {
            // Clears only the output set; pending incoming data is kept and is merged again on the
            // next unchanged read.
            lock (m_sync) {
                m_outputData.Lines.Clear();
                m_outputData.Triangles.Clear();
                m_outputData.Visibility.Clear();
            }
        }

        /// <summary>
        /// Gets the data to render.
        /// </summary>
        /// <param name="bDisplayOutdatedData">if set to <c>true</c> [b display outdated data].</param>
        /// <param name="modificationCount">The m_ui mod count.</param>
        /// <returns></returns>
        public TriangulationSet GetOutputData(out bool bDisplayOutdatedData, out int modificationCount) {
            // The lock stays held on return so the caller can read the output set without it
            // changing; every call must be paired with ReleaseOutputData on the same thread.
            Monitor.Enter(m_sync);
            bDisplayOutdatedData = false;
            modificationCount = m_uiArCallCounter;
            // Example: counter 42 with last 40 means two calls arrived after the last completed
            // pass, so the set is not a full triangulation.
            bool dataChanged = m_uiArCallCounter != m_uiArCallCounterLast;
            bool isModification = m_bIsTriangulating;
            if (dataChanged) {
                if (m_bDisplayIntermediateTriangulation) {
                    Util.DebugWin.WriteLine("Display intermediate triangulation data");
                } else {
                    Util.DebugWin.WriteLine("Display outdated triangulation data");
                    // The incoming data is held back and the previous output is shown, flagged as
                    // outdated.
                    bDisplayOutdatedData = true;
                }
            } else {
                if (isModification) {
                    Util.DebugWin.WriteLine("Cutsim is triangulating . triangulation still valid");
                }
                // Merging only when no calls arrived since the last completed pass means the
                // display switches to a complete set at once.
                MergeInputOutputData();
            }
            return m_outputData;
        }

        /// <summary>
        /// Releases the output data.
        /// </summary>
        public void ReleaseOutputData() {
            // Must run on the thread that called GetOutputData, as Monitor.Exit throws if the lock
            // is not held by the caller.
            Monitor.Exit(m_sync);
        }

        /// <summary>
        /// Gets the input data, for the current triangulation.
        /// </summary>
        /// <returns></returns>
        private TriangulationSet GetIncomingData() {
            // In intermediate mode calls write straight into the output set, so the display may
            // show a partly updated triangulation.
            if (m_bDisplayIntermediateTriangulation) {
                return m_outputData;
            }
            {
                // Created lazily, and set back to null after each merge so the next pass starts
                // empty.
                if (m_pIncomingData == null) {
                    m_pIncomingData = new TriangulationSet();
                }
                return m_pIncomingData;
            }
        }

        /// <summary>
        /// Merges the m_output data with the settings from m_preparing data.
        /// </summary>
        private void MergeInputOutputData() {
            // Null means nothing arrived since the last merge, leaving the output unchanged.
            if (m_pIncomingData != null) {
                foreach (KeyValuePair<Int32, RenderableGroup<TriangleVertexData>> triangleData in m_pIncomingData.Triangles) {
                    m_outputData.Triangles[triangleData.Key] = triangleData.Value;
                }
                foreach (KeyValuePair<Int32, RenderableGroup<LineVertexData>> lineData in m_pIncomingData.Lines) {
                    m_outputData.Lines[lineData.Key] = lineData.Value;
                }
                foreach (KeyValuePair<Int32, Boolean> visData in m_pIncomingData.Visibility) {
                    m_outputData.Visibility[visData.Key] = visData.Value;
                }
                // Dropping the incoming set after copying keeps a later merge from reapplying
                // stale entries.
                m_pIncomingData = null;
            }
        }

        #region variables

        /// <summary>
        /// Synchronization lock object.
        /// </summary>
        private readonly Object m_sync = new Object();

        /// <summary>
        /// Determines if the cutting process is ongoing or not.
        /// </summary>
        private Boolean m_bIsTriangulating;

        /// <summary>
        /// Determines if directly the recent triangulation should be displayed or wait for a full triangulation cycle.
        /// </summary>
        private readonly bool m_bDisplayIntermediateTriangulation;

        /// <summary>
        /// The rendering call counter. It is used to synchronize the triangulation in such a way that the latest operation is guaranteed to be cut.
        /// </summary>
        private Int32 m_uiArCallCounter;

        /// <summary>
        /// The rendering counter at the end of the last triangulation.
        /// </summary>
        private Int32 m_uiArCallCounterLast;

        /// <summary>
        /// The rendering modification count.
        /// </summary>
        private int m_uiModCount;

        /// <summary>
        /// The input triangulation data that is updated by the <see cref="AbstractRenderer"/> method to add or delete triangulation objects.
        /// </summary>
        private TriangulationSet m_pIncomingData;

        /// <summary>
        /// The output triangulation data to use in the m_paint method.
        /// </summary>
        private readonly TriangulationSet m_outputData;

        /// <summary>
        /// The converter responsible for converting the vertex data provided by the native renderer into the internal rendering vertex data format.
        /// </summary>
        private readonly IVertexDataConverter m_converter;

        #endregion
    }

    /// <summary>
    /// Holds all triangles, lines and visibility associations. A triangle or line group caries all information about material removal.
    /// </summary>
    public class TriangulationSet {
        /// <summary>
        /// Initializes a new instance of the <see cref="TriangulationSet"/> class.
        /// </summary>
        public TriangulationSet() {
            // All three maps are keyed by the same group id from the native renderer.
            Triangles = new Dictionary<int, RenderableGroup<TriangleVertexData>>();
            Lines = new Dictionary<int, RenderableGroup<LineVertexData>>();
            Visibility = new Dictionary<int, bool>();
        }

        /// <summary>
        /// Gets the triangles.
        /// </summary>
        /// <value>
        /// The triangles.
        /// </value>
        public Dictionary<int, RenderableGroup<TriangleVertexData>> Triangles { get; private set; }

        /// <summary>
        /// Gets the lines.
        /// </summary>
        /// <value>
        /// The lines.
        /// </value>
        public Dictionary<int, RenderableGroup<LineVertexData>> Lines { get; private set; }

        /// <summary>
        /// Gets the visibility.
        /// </summary>
        /// <value>
        /// The visibility.
        /// </value>
        public Dictionary<int, bool> Visibility { get; private set; }
    }
}
