/*
 * Draws a triangle mesh through OpenGL using the best available path: vertex buffer objects first,
 * then display lists, then immediate mode. Preprocessing turns the mesh into float lists of
 * normals, negated normals and positions, either interleaved in one list or split into three. When
 * the mesh carries no vertex normals, it first computes smoothed vertex normals into a MeshVNormf.
 * InternalUpdateContext then uploads those lists into GL buffers or compiles display lists, and
 * drops the lists afterwards. Rendering draws a dimmed back side with negated normals and
 * clockwise winding before the front side, and can add sharp edges as black lines.
 */
using MeldeRix.Base;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.OpenGl;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// The CPU-side lists live only from preprocessing until the next context update. After that,
    /// the GL handles and the vbo_ counts alone describe what can be drawn, and every draw method
    /// picks its path by testing those handles.
    /// </summary>
    public class MeshRenderer : Renderer
    {
        #region private data
        // ***********************************************************************************
        // *** private data                                                                ***
        // ***********************************************************************************
        private bool disposed;
        /// <summary>
        /// Mesh with smoothed vertex normals derived from the source mesh. It is created only when
        /// the source has no vertex normals, and it is disposed once GL objects are built or the
        /// preprocessed state is invalidated. Immediate-mode drawing with point normals and the
        /// compilation of line display lists read from it.
        /// </summary>
        private MeshVNormf meshVNorm;
        private Meshf mesh;
        /// <summary>
        /// Smoothing angle in degrees handed to MeshVNormf. Preprocessing clamps it to the range
        /// 0.0001 to 60, so values outside that range behave like the nearer bound.
        /// </summary>
        private float m_meshSmoothAngle;
        /// <summary>
        /// Interleaved layout, used when UbvsIniParams.UseOneVbo is set: nine floats per vertex, in
        /// the order normal, negated normal, position. This matches the 36-byte stride and the 0,
        /// 12 and 24 byte offsets set during preprocessing.
        /// </summary>
        private System.Collections.Generic.List<float> m_triangleData;
        /// <summary>
        /// Separate layout: three floats per vertex in each of this list, the negated-normal list
        /// and the position list. All three are filled in the same vertex order, so entry i refers
        /// to the same vertex in each.
        /// </summary>
        private System.Collections.Generic.List<float> m_triangleNormals;
        private System.Collections.Generic.List<float> m_triangleNormalsInverted;
        private System.Collections.Generic.List<float> m_triangleVertices;
        /// <summary>
        /// Three indices per triangle into the per-point vertex data. Filled only when
        /// UseMeshIndizes is set and vertex normals were derived; a triangle with points 4, 7, 2
        /// appends 4, 7, 2.
        /// </summary>
        private System.Collections.Generic.List<uint> m_triangleIndizes;
        /// <summary>
        /// Endpoints of sharp-edge line segments: three floats per endpoint and two endpoints per
        /// edge.
        /// </summary>
        private System.Collections.Generic.List<float> m_lineVertices;
        /// <summary>
        /// Endpoint count passed to DrawArrays with Lines. It is the float count of m_lineVertices
        /// divided by three.
        /// </summary>
        private int vbo_lineVertexCount;
        /// <summary>
        /// Number of triangle corners emitted in non-indexed mode, three per triangle. It is used
        /// as the DrawArrays count and stays zero in indexed mode.
        /// </summary>
        private int vbo_triangleVertexCount;
        /// <summary>
        /// Nonzero only in indexed mode, where it makes every draw path choose DrawElements over
        /// DrawArrays. It equals three times the triangle count.
        /// </summary>
        private int vbo_triangleIndexCount;
        /// <summary>
        /// Byte stride and offset pairs for the interleaved buffer. All of them stay zero for the
        /// separate layout, where each attribute has its own tightly packed buffer.
        /// </summary>
        private int vbo_triangleNormalStride;
        private int vbo_triangleNormalOffset;
        private int vbo_triangleNormalInvertedStride;
        private int vbo_triangleNormalInvertedOffset;
        private int vbo_triangleVerticesStride;
        private int vbo_triangleVerticesOffset;
        /// <summary>
        /// Only the RGB part of this color is used; the alpha sent to GL comes from AlphaChannel.
        /// </summary>
        private Color meshFrontColor;
        private float alphaChannel;
        /// <summary>
        /// RGBA values passed to GL.Color4 when rendering. The array reference is readonly, but the
        /// MeshFrontColor and AlphaChannel setters rewrite its elements.
        /// </summary>
        private readonly float[] meshFrontDiffuse;
        /// <summary>
        /// Display list handles. Zero means no list, which is the value tested before GL.CallList.
        /// </summary>
        private int gl_ListIndexTriangles;
        private int gl_ListIndexTrianglesInverted;
        private int gl_ListIndexLines;
        /// <summary>
        /// Buffer object handles. -1 means no buffer, and the draw methods compare against -1 to
        /// choose between the VBO path and the fallbacks.
        /// </summary>
        private int gl_VboTriangleData;
        private int gl_VboTriangleNormalsInverted;
        private int gl_VboTriangleNormals;
        private int gl_VboTriangleVertices;
        private int gl_VboTriangleIndizes;
        private int gl_VboLineVertices;

        #endregion

        #region construction / destruction

        // ***********************************************************************************
        // *** construction / destruction                                                  ***
        // ***********************************************************************************

        public MeshRenderer(Meshf mesh)
            : this()
        {
            // Assigning through the setter means a non-null mesh differs from the initial null
            // field and invalidates any preprocessed state.
            Mesh = mesh;
        }

        /// <summary>
        /// Sets the defaults: blue, opaque, a 20 degree smoothing angle, edges hidden, and no GL
        /// objects yet.
        /// </summary>
        public MeshRenderer()
        {
            // Must be allocated before the MeshFrontColor and AlphaChannel setters run, since both
            // write into it.
            meshFrontDiffuse = new float[4];
            // The field starts as an empty Color, so Blue passes the inequality check and fills
            // the diffuse values with 0, 0, 1.
            MeshFrontColor = Color.Blue;
            AlphaChannel = 1;
            m_meshSmoothAngle = 20;
            ShowEdges = false;
            // init OpenGl fields
            gl_ListIndexTriangles = 0;
            gl_ListIndexTrianglesInverted = 0;
            gl_ListIndexLines = 0;
            // init VBO vertex handlers
            gl_VboTriangleData = -1;
            gl_VboTriangleNormals = -1;
            gl_VboTriangleNormalsInverted = -1;
            gl_VboTriangleVertices = -1;
            gl_VboTriangleIndizes = -1;
            gl_VboLineVertices = -1;
        }

        /// <summary>
        /// Finalizer path: passing false means only the handle checks run, without touching the
        /// managed lists or stopping preprocessing.
        /// </summary>
        ~MeshRenderer()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable Members

        // ***********************************************************************************
        // *** IDisposable Members                                                         ***
        // ***********************************************************************************

        protected override void Dispose(bool disposing)
        {
            // Prevents a second dispose from repeating the cleanup; the base dispose is still
            // called every time.
            if (!disposed)
            {
                if (disposing)
                {
                    // Called before the lists are cleared, since InternalPreprocessObjectAsync
                    // writes these same fields.
                    StopPreprocessing(true);
                    // clear vbo data
                    m_triangleData = null;
                    m_triangleNormals = null;
                    m_triangleNormalsInverted = null;
                    m_triangleVertices = null;
                    m_triangleIndizes = null;
                    m_lineVertices = null;
                    meshVNorm?.Dispose();
                    meshVNorm = null;
                }

                // Runs on both the explicit and the finalizer path. The handles are passed by
                // value, so the fields keep their values here; the GL objects are deleted in
                // InternalFreeResources through the ref-taking SafeDelete helpers.
                Graphics.OpenGL.OpenGLUtilities.CheckDisplayListReleased(gl_ListIndexTriangles);
                Graphics.OpenGL.OpenGLUtilities.CheckDisplayListReleased(gl_ListIndexTrianglesInverted);
                Graphics.OpenGL.OpenGLUtilities.CheckDisplayListReleased(gl_ListIndexLines);
                Graphics.OpenGL.OpenGLUtilities.CheckVertexBufferObject(gl_VboTriangleData);
                Graphics.OpenGL.OpenGLUtilities.CheckVertexBufferObject(gl_VboTriangleNormals);
                Graphics.OpenGL.OpenGLUtilities.CheckVertexBufferObject(gl_VboTriangleNormalsInverted);
                Graphics.OpenGL.OpenGLUtilities.CheckVertexBufferObject(gl_VboTriangleVertices);
                Graphics.OpenGL.OpenGLUtilities.CheckVertexBufferObject(gl_VboTriangleIndizes);
                Graphics.OpenGL.OpenGLUtilities.CheckVertexBufferObject(gl_VboLineVertices);
                disposed = true;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region public IModuleMesh Members

        // ***********************************************************************************
        // *** public IModuleMesh Members                                                  ***
        // ***********************************************************************************
        public Meshf Mesh
        {
            get { return mesh; }
            set
            {
                // Only an actual change invalidates the prepared data and disposes the derived
                // MeshVNormf; assigning the current value again keeps everything.
                if (mesh != value)
                {
                    mesh = value;
                    InvalidatePreprocessedObject();
                }
            }
        }

        public Color MeshFrontColor
        {
            get { return meshFrontColor; }
            set
            {
                // A color change needs no new preprocessing, because the color is sent at render
                // time and is not baked into buffers or display lists.
                if (meshFrontColor != value)
                {
                    meshFrontColor = value;
                    // Scales 0..255 to 0..1; for example, R = 128 gives about 0.502.
                    meshFrontDiffuse[0] = value.R/255.0f;
                    meshFrontDiffuse[1] = value.G/255.0f;
                    meshFrontDiffuse[2] = value.B/255.0f;
                }
            }
        }

        public float AlphaChannel
        {
            get { return alphaChannel; }
            set
            {
                // Stored without range checks or invalidation; it becomes the fourth component of
                // the color passed to GL.Color4.
                alphaChannel = value;
                meshFrontDiffuse[3] = value;
            }
        }

        public float SmoothAngle
        {
            get { return m_meshSmoothAngle; }
            set
            {
                // A new angle invalidates preprocessing because the derived vertex normals depend
                // on it, although only meshes without vertex normals use it.
                if (m_meshSmoothAngle != value)
                {
                    m_meshSmoothAngle = value;
                    InvalidatePreprocessedObject();
                }
            }
        }
        
        /// <summary>
        /// Edges are drawn only when this is set and CanChangeState is also true.
        /// </summary>
        public bool ShowEdges { get; set; }

        /// <summary>
        /// Draws triangle positions only, with the normal and color arrays disabled, using
        /// whichever path the context update produced. Returns false without drawing until the
        /// object is prepared. It sets no color or material itself, so the caller's state decides
        /// the look.
        /// </summary>
        public bool DrawMeshTrianglesForSmartMeasure()
        {
            if (!IsPrepared)
                return false;

            // Either VBO layout qualifies; the interleaved buffer takes priority when both handles
            // are set.
            if (gl_VboTriangleVertices != -1 || gl_VboTriangleData != -1)
            {
                GL.EnableClientState(ArrayCap.VertexArray);
                GL.DisableClientState(ArrayCap.NormalArray);
                GL.DisableClientState(ArrayCap.ColorArray);

                if (gl_VboTriangleData != -1)
                {
                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleData);
                    // Reads positions from byte offset 24 with a 36-byte stride, skipping the
                    // normal and negated normal stored before each position.
                    GL.VertexPointer(3, VertexPointerType.Float, vbo_triangleVerticesStride, vbo_triangleVerticesOffset);
                }
                else
                {
                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleVertices);
                    // The separate position buffer is tightly packed, so stride and offset are
                    // both zero.
                    GL.VertexPointer(3, VertexPointerType.Float, 0, 0);
                }

                // Index data exists only when the mesh was preprocessed with derived vertex
                // normals and UseMeshIndizes was set.
                if (vbo_triangleIndexCount > 0)
                {
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, gl_VboTriangleIndizes);
                    GL.DrawElements(BeginMode.Triangles, vbo_triangleIndexCount, DrawElementsType.UnsignedInt, 0);
                }
                else
                {
                    // Non-indexed data repeats shared corners, so the count is three per triangle;
                    // for example, 100 triangles give 300.
                    GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, 0, vbo_triangleVertexCount);
                }

                // Unbinding both targets means pointers that later code sets are read as client
                // memory, not as offsets into these buffers.
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
            }
            else 
            if (gl_ListIndexTriangles != 0)
            {
                // draw with display list
                GL.CallList(gl_ListIndexTriangles);
            }
            else
            {
                // neither vbo nor display lists are supported--> use immediate mode
                bool usePointNormal = (meshVNorm != null);
                // The immediate fallback uses point normals while the derived mesh still exists,
                // and otherwise uses face normals from the source mesh.
                DrawMeshTriangles(usePointNormal, false);
            }
            return true;
        }

        /// <summary>
        /// Draws the sharp-edge lines only, following the same path order as the triangle method.
        /// Returns false before preparation and true otherwise, even when nothing was drawn.
        /// </summary>
        public bool DrawMeshLinesForSmartMeasure()
        {
            if (!IsPrepared)
                return false;

            if (gl_VboLineVertices != -1)
            {
                GL.EnableClientState(ArrayCap.VertexArray);
                GL.DisableClientState(ArrayCap.NormalArray);
                GL.DisableClientState(ArrayCap.ColorArray);

                GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboLineVertices);
                GL.VertexPointer(3, VertexPointerType.Float, 0, 0);

                // vbo_lineVertexCount counts endpoints, so three sharp edges give six vertices and
                // three segments.
                GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Lines, 0, vbo_lineVertexCount);

                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            }
            else 
            if (gl_ListIndexLines != 0)
            {
                // draw with display lists
                GL.CallList(gl_ListIndexLines);
            }
            else
            {
                // neither vbo nor display lists are supported--> use immediate mode
                if (meshVNorm != null)
                    DrawMeshLines();
            }
            return true;
        }

        #endregion

        #region renderer

        /// <summary>
        /// Builds the CPU-side vertex lists on the calling thread and returns an already completed
        /// task. Because the method is not async, cancellation surfaces as an
        /// OperationCanceledException thrown directly from the call. Nothing is uploaded here;
        /// InternalUpdateContext does that with a GL context. When CanUseVBOs is false, only the
        /// derived vertex-normal mesh is created, and it later feeds display lists or immediate
        /// mode.
        /// </summary>
        protected override Task InternalPreprocessObjectAsync(CancellationToken cancellationToken)
        {
            // init VBO data lists
            m_triangleData = null;
            // All lists start null. Which ones get created later tells InternalUpdateContext which
            // layout to upload, so a list left over from an earlier run would steer it to the
            // wrong path.
            m_triangleNormals = null;
            m_triangleNormalsInverted = null;
            m_triangleVertices = null;
            m_triangleIndizes = null;
            m_lineVertices = null;
            // Any derived mesh from a previous run is discarded, because it may belong to another
            // mesh or another smoothing angle.
            meshVNorm?.Dispose();
            meshVNorm = null;

            // reset all triangle, index counts
            vbo_triangleVertexCount = 0;
            vbo_triangleIndexCount = 0;

            // The separate-buffer layout uses zero strides and offsets, so these values are
            // overwritten only for the interleaved layout.
            vbo_triangleNormalStride = 0;
            vbo_triangleNormalOffset = 0;
            vbo_triangleNormalInvertedStride = 0;
            vbo_triangleNormalInvertedOffset = 0;
            vbo_triangleVerticesStride = 0;
            vbo_triangleVerticesOffset = 0;

            // check if point normals should be added to mesh
            if (mesh.VertexNormalCount == 0)
            {
                // Clamp examples: SmoothAngle 90 becomes 60, 0 becomes 0.0001, and the default 20
                // passes through unchanged.
                const double minSmoothAngle = 0.0001; // some very small angle
                const double maxSmoothAngle = 60; // max. 60 degrees
                double meshSmoothAngle = SmoothAngle;
                if (meshSmoothAngle < minSmoothAngle)
                    meshSmoothAngle = minSmoothAngle;
                if (meshSmoothAngle > maxSmoothAngle)
                    meshSmoothAngle = maxSmoothAngle;
                // From here on, a non-null meshVNorm means the source had no vertex normals, and
                // all triangle data is taken from the derived mesh.
                meshVNorm = new MeshVNormf(mesh, meshSmoothAngle);
            }

            // now perform preprocessing (e.g. draw to display list)
            if (OpenGLCapabilitiyChecker.CanUseVBOs)
            {
                // need to check wheter this graphic card supports vbos
                // if it does not, continue using display lists or the immediate mode
                if (UbvsIniParams.UseOneVbo)
                {
                    // add triangle data to one VBO
                    vbo_triangleNormalStride = (3*4 + 3*4 + 3*4); // = 36 Byte
                    // Per-vertex layout: bytes 0 to 11 hold the normal, 12 to 23 the negated
                    // normal, and 24 to 35 the position. Every attribute advances by the full
                    // 36-byte stride.
                    vbo_triangleNormalOffset = 0;
                    vbo_triangleNormalInvertedStride = (3 * 4 + 3 * 4 + 3 * 4); // = 36 Byte
                    vbo_triangleNormalInvertedOffset = (3*4);
                    vbo_triangleVerticesStride = (3 * 4 + 3 * 4 + 3 * 4); // = 36 Byte
                    vbo_triangleVerticesOffset = (3 * 4 + 3 * 4);

                    // Only this list is created in the interleaved case, so InternalUpdateContext
                    // sees m_triangleData as non-null and takes the one-buffer path.
                    m_triangleData = new List<float>();
                }
                else
                {
                    // add triangle data to seperate VBOs
                    m_triangleNormals = new List<float>();
                    // The three lists grow in lockstep, three floats per vertex each.
                    m_triangleNormalsInverted = new List<float>();
                    m_triangleVertices = new List<float>();
                }

                if (meshVNorm != null)
                {
                    // Created even when UseMeshIndizes is off, but it then stays empty; the index
                    // buffer is uploaded only when vbo_triangleIndexCount is positive.
                    m_triangleIndizes = new List<uint>();
                    // Indexed mode stores each derived point once, together with its normal and
                    // negated normal, and describes the triangles by indices. Zip pairs normals
                    // with points and stops at the shorter sequence, so the indices must stay
                    // below the number of pairs.
                    if (UbvsIniParams.UseMeshIndizes)
                    {
                        // add point data to vbo
                        foreach (var tuple in meshVNorm.VertexNormals.Zip(meshVNorm.Points, (a, b) => Tuple.Create(a, b)))
                        {
                            // Checked once per point, so a cancellation request is noticed within
                            // a single vertex.
                            cancellationToken.ThrowIfCancellationRequested();
                            Vectorf normal = tuple.Item1;
                            if (UbvsIniParams.UseOneVbo)
                            {
                                m_triangleData.AddRange(new[] {normal.X, normal.Y, normal.Z});
                                // In the interleaved layout, the order normal, negated normal,
                                // position must match the offsets 0, 12 and 24 set above.
                                m_triangleData.AddRange(new[] {-normal.X, -normal.Y, -normal.Z});
                            }
                            else
                            {
                                m_triangleNormals.AddRange(new[] {normal.X, normal.Y, normal.Z});
                                m_triangleNormalsInverted.AddRange(new[] { -normal.X, -normal.Y, -normal.Z });
                            }

                            Vectorf p = tuple.Item2;
                            if (UbvsIniParams.UseOneVbo)
                                m_triangleData.AddRange(new[] {p.X, p.Y, p.Z});
                            else
                                m_triangleVertices.AddRange(new[] { p.X, p.Y, p.Z });
                        }
                        // Two triangles add six indices here, and DrawElements later reads all six
                        // as unsigned ints.
                        vbo_triangleIndexCount = 0;
                        foreach (var t in meshVNorm.Triangles)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Cast to uint to match DrawElementsType.UnsignedInt; each index
                            // refers to the n-th normal and point pair emitted above.
                            m_triangleIndizes.AddRange(new[] {(uint) t.Idx1, (uint) t.Idx2, (uint) t.Idx3});
                            vbo_triangleIndexCount += 3;
                        }
                    }
                    else
                    {
                        // Non-indexed mode repeats every corner for each triangle, so a point
                        // shared by several triangles is stored once per triangle. One triangle
                        // adds 27 floats interleaved, or 9 to each separate list, and 3 to the
                        // vertex count.
                        vbo_triangleVertexCount = 0;
                        for (int i = 0; i < meshVNorm.NumberOfTriangles; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            Vectorf first = meshVNorm.GetTriangleFirstVertexPosition(i);
                            Vectorf second = meshVNorm.GetTriangleSecondVertexPosition(i);
                            Vectorf third = meshVNorm.GetTriangleThirdVertexPosition(i);

                            // Each corner gets its own derived normal rather than a single normal
                            // per triangle.
                            Vectorf firstNormal = meshVNorm.GetTriangleFirstVertexNormal(i);
                            Vectorf secondNormal = meshVNorm.GetTriangleSecondVertexNormal(i);
                            Vectorf thridNormal = meshVNorm.GetTriangleThirdVertexNormal(i);

                            if (UbvsIniParams.UseOneVbo)
                            {
                                m_triangleData.AddRange(new[]
                                {
                                    firstNormal.X, firstNormal.Y, firstNormal.Z, -firstNormal.X,
                                    -firstNormal.Y, -firstNormal.Z, first.X, first.Y, first.Z
                                });
                                vbo_triangleVertexCount++;
                                m_triangleData.AddRange(new[]
                                {
                                    secondNormal.X, secondNormal.Y, secondNormal.Z, -secondNormal.X,
                                    -secondNormal.Y, -secondNormal.Z, second.X, second.Y, second.Z
                                });
                                vbo_triangleVertexCount++;
                                m_triangleData.AddRange(new[]
                                {
                                    thridNormal.X, thridNormal.Y, thridNormal.Z, -thridNormal.X, -thridNormal.Y,
                                    -thridNormal.Z, third.X, third.Y, third.Z
                                });
                                vbo_triangleVertexCount++;
                            }
                            else
                            {
                                m_triangleNormals.AddRange(new[] {firstNormal.X, firstNormal.Y, firstNormal.Z});
                                m_triangleNormalsInverted.AddRange(new[] { -firstNormal.X, -firstNormal.Y, -firstNormal.Z });
                                m_triangleVertices.AddRange(new[] {first.X, first.Y, first.Z});
                                vbo_triangleVertexCount++;
                                m_triangleNormals.AddRange(new[] {secondNormal.X, secondNormal.Y, secondNormal.Z});
                                m_triangleNormalsInverted.AddRange(new[] { -secondNormal.X, -secondNormal.Y, -secondNormal.Z });
                                m_triangleVertices.AddRange(new[] {second.X, second.Y, second.Z});
                                vbo_triangleVertexCount++;
                                m_triangleNormals.AddRange(new[] {thridNormal.X, thridNormal.Y, thridNormal.Z});
                                m_triangleNormalsInverted.AddRange(new[] { -thridNormal.X, -thridNormal.Y, -thridNormal.Z });
                                m_triangleVertices.AddRange(new[] {third.X, third.Y, third.Z});
                                vbo_triangleVertexCount++;
                            }
                        }
                    }
                }
                else
                {
                    // Path for meshes that carry their own vertex normals: the data is read
                    // straight from the source mesh and is always non-indexed.
                    vbo_triangleVertexCount = 0;
                    // add point data to vbo without point normals
                    for (int i = 0; i < mesh.TriangleCount; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        Vectorf normal;
                        // With vertex normals, each corner uses its own normal. Otherwise the
                        // triangle normal is normalized once and reused for all three corners,
                        // since normal is reassigned only when hasTruePointNormal is set.
                        bool hasTruePointNormal = mesh.VertexNormalCount > 0;
                        Vectorf first = mesh.GetTriangleFirstVertexPosition(i);
                        Vectorf second = mesh.GetTriangleSecondVertexPosition(i);
                        Vectorf third = mesh.GetTriangleThirdVertexPosition(i);
                        if (hasTruePointNormal)
                        {
                            normal = mesh.GetTriangleFirstVertexNormal(i);
                        }
                        else
                        {
                            normal = mesh.GetTriangleNormalVector(i);
                            normal.Normalize();
                        }
                        if (UbvsIniParams.UseOneVbo)
                        {
                            m_triangleData.AddRange(new[]
                            {
                                normal.X, normal.Y, normal.Z, -normal.X, -normal.Y, -normal.Z, first.X, first.Y,
                                first.Z
                            });
                            vbo_triangleVertexCount++;
                        }
                        else
                        {
                            m_triangleNormals.AddRange(new[] {normal.X, normal.Y, normal.Z});
                            m_triangleNormalsInverted.AddRange(new[] { -normal.X, -normal.Y, -normal.Z });
                            m_triangleVertices.AddRange(new[] {first.X, first.Y, first.Z});
                            vbo_triangleVertexCount++;
                        }

                        // Leaving normal unchanged here is what reuses the face normal for the
                        // second corner when the mesh has no vertex normals.
                        if (hasTruePointNormal)
                        {
                            normal = mesh.GetTriangleSecondVertexNormal(i);
                        }
                        if (UbvsIniParams.UseOneVbo)
                        {
                            m_triangleData.AddRange(new[]
                            {
                                normal.X, normal.Y, normal.Z, -normal.X, -normal.Y, -normal.Z, second.X, second.Y,
                                second.Z
                            });
                            vbo_triangleVertexCount++;
                        }
                        else
                        {
                            m_triangleNormals.AddRange(new[] {normal.X, normal.Y, normal.Z});
                            m_triangleNormalsInverted.AddRange(new[] { -normal.X, -normal.Y, -normal.Z });
                            m_triangleVertices.AddRange(new[] {second.X, second.Y, second.Z});
                            vbo_triangleVertexCount++;
                        }

                        if (hasTruePointNormal)
                        {
                            normal = mesh.GetTriangleThirdVertexNormal(i);
                        }
                        if (UbvsIniParams.UseOneVbo)
                        {
                            m_triangleData.AddRange(new[]
                            {
                                normal.X, normal.Y, normal.Z, -normal.X, -normal.Y, -normal.Z, third.X, third.Y,
                                third.Z
                            });
                            vbo_triangleVertexCount++;
                        }
                        else
                        {
                            m_triangleNormals.AddRange(new[] {normal.X, normal.Y, normal.Z});
                            m_triangleNormalsInverted.AddRange(new[] { -normal.X, -normal.Y, -normal.Z });
                            m_triangleVertices.AddRange(new[] {third.X, third.Y, third.Z});
                            vbo_triangleVertexCount++;
                        }
                    }
                }

                // add sharp edges
                if (meshVNorm != null)
                {
                    // Edge lines come from the same source as the triangles: the derived mesh's
                    // sharp-edge test, or TriangleUtils applied to the source mesh.
                    InitVboLinesMeshVNorm(cancellationToken);
                }
                else
                {
                    InitVboLines(cancellationToken);
                }
            }
            // A completed task is returned, since all of the work above ran synchronously.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Draws the mesh inside a full attribute push, so the lighting, culling, color and
        /// material changes are undone at the end. It returns before pushing when there is no mesh,
        /// which keeps push and pop balanced. Color and material are set only when CanChangeState
        /// is true; otherwise the caller's current state applies.
        /// </summary>
        protected override void InternalDoRendering()
        {
            if (mesh == null)
            {
                return;
            }

            GL.PushAttrib(AttribMask.AllAttribBits);
            // write default parameters
            if (CanChangeState)
            {
                // Color material ties ambient and diffuse to the current color, so the later
                // GL.Color4 call sets the material of both faces.
                GL.ColorMaterial(MaterialFace.FrontAndBack, ColorMaterialParameter.AmbientAndDiffuse);
                // 2-sided lighting
                GL.Enable(EnableCap.ColorMaterial);
                // eventually activated by backside-machining
                if (!UbvsIniParams.UseOpenGlTwoSidedLighting)
                    GL.Enable(EnableCap.CullFace);
                else
                    GL.Disable(EnableCap.CullFace);
            }

            // Edges need state changes (a black color and an offset), so they are skipped when the
            // caller forbids state changes.
            bool showEdges = ShowEdges && CanChangeState;

            if (CanChangeState)
            {
                // set color to front side
                GL.Color4(meshFrontDiffuse);
            }

            // Every path draws the back side first, with negated normals, dimmed material and
            // clockwise front faces, then the front side with counterclockwise winding. With
            // two-sided lighting on, culling is disabled and a single pass with the stored normals
            // serves both sides.
            if (gl_VboTriangleVertices != -1 || gl_VboTriangleData != -1)
            {
                // draw with vertex buffer objects
                GL.EnableClientState(ArrayCap.VertexArray);
                GL.EnableClientState(ArrayCap.NormalArray);
                GL.DisableClientState(ArrayCap.ColorArray);

                if (gl_VboTriangleData != -1)
                {
                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleData);
                    // With the interleaved buffer, positions come from offset 24. Both normal
                    // passes reuse this same binding and only switch the normal offset between 12
                    // and 0.
                    GL.VertexPointer(3, VertexPointerType.Float, vbo_triangleVerticesStride, vbo_triangleVerticesOffset);
                    if(vbo_triangleIndexCount>0)
                        GL.BindBuffer(BufferTarget.ElementArrayBuffer, gl_VboTriangleIndizes);
                    if (!UbvsIniParams.UseOpenGlTwoSidedLighting)
                    {
                        // bind and draw back side
                        GL.PushAttrib(AttribMask.LightingBit | AttribMask.CurrentBit);
                        // The push just before covers lighting and current color, so the dimmed
                        // values set here are restored by the matching PopAttrib before the front
                        // pass.
                        SetBackFaceMaterial();
                        // Reversing the winding flips which triangles count as front-facing, so
                        // with culling enabled this pass keeps the triangles that the front pass
                        // discards.
                        GL.FrontFace(FrontFaceDirection.Cw);
                        GL.NormalPointer(NormalPointerType.Float, vbo_triangleNormalInvertedStride, vbo_triangleNormalInvertedOffset);
                        if (vbo_triangleIndexCount > 0)
                            GL.DrawElements(BeginMode.Triangles, vbo_triangleIndexCount, DrawElementsType.UnsignedInt, 0);
                        else 
                            GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, 0, vbo_triangleVertexCount);
                        GL.PopAttrib();
                        // The winding is restored separately because it belongs to the polygon
                        // state, which the lighting and current-color push does not cover.
                        GL.FrontFace(FrontFaceDirection.Ccw);

                        // bind and draw front side
                        GL.NormalPointer(NormalPointerType.Float, vbo_triangleNormalStride, vbo_triangleNormalOffset);
                        if (vbo_triangleIndexCount > 0)
                            GL.DrawElements(BeginMode.Triangles, vbo_triangleIndexCount, DrawElementsType.UnsignedInt, 0);
                        else 
                            GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, 0, vbo_triangleVertexCount);
                    }
                    else
                    {
                        // bind and draw both sides
                        GL.NormalPointer(NormalPointerType.Float, vbo_triangleNormalStride, vbo_triangleNormalOffset);
                        if (vbo_triangleIndexCount > 0)
                            GL.DrawElements(BeginMode.Triangles, vbo_triangleIndexCount, DrawElementsType.UnsignedInt, 0);
                        else
                            GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, 0, vbo_triangleVertexCount);
                    }
                }
                else
                {
                    // there is no vertex buffer object with interleaved vertex data
                    // there is an array of normals, inverted normals (if required) and vertices
                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleVertices);
                    // The vertex pointer captures the buffer bound when it is set, so positions
                    // keep reading from this buffer after the array binding moves to the normal
                    // buffers.
                    GL.VertexPointer(3, VertexPointerType.Float, 0, 0);
                    if(vbo_triangleIndexCount>0)
                        GL.BindBuffer(BufferTarget.ElementArrayBuffer, gl_VboTriangleIndizes);
                    if (!UbvsIniParams.UseOpenGlTwoSidedLighting)
                    {
                        // bind and draw back side
                        GL.PushAttrib(AttribMask.LightingBit | AttribMask.CurrentBit);
                        SetBackFaceMaterial();
                        GL.FrontFace(FrontFaceDirection.Cw);
                        // Binding the negated normals right before GL.NormalPointer makes the
                        // normal array read from that buffer.
                        GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleNormalsInverted);
                        GL.NormalPointer(NormalPointerType.Float, 0, 0);
                        if (vbo_triangleIndexCount > 0)
                            GL.DrawElements(BeginMode.Triangles, vbo_triangleIndexCount, DrawElementsType.UnsignedInt, 0);
                        else
                            GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, 0, vbo_triangleVertexCount);
                        GL.PopAttrib();
                        GL.FrontFace(FrontFaceDirection.Ccw);

                        // bind and draw front side
                        GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleNormals);
                        GL.NormalPointer(NormalPointerType.Float, 0, 0);
                        if (vbo_triangleIndexCount > 0)
                            GL.DrawElements(BeginMode.Triangles, vbo_triangleIndexCount, DrawElementsType.UnsignedInt, 0);
                        else
                            GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, 0, vbo_triangleVertexCount);
                    }
                    else
                    {
                        // bind and draw both sides
                        GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleNormals);
                        GL.NormalPointer(NormalPointerType.Float, 0, 0);
                        if (vbo_triangleIndexCount > 0)
                            GL.DrawElements(BeginMode.Triangles, vbo_triangleIndexCount, DrawElementsType.UnsignedInt, 0);
                        else
                            GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles, 0, vbo_triangleVertexCount);
                    }
                }

                // Both targets are cleared so that later pointer calls made elsewhere do not
                // address these buffers.
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
            }
            else 
            if (gl_ListIndexTriangles != 0)
            {
                // draw with display list
                if (!UbvsIniParams.UseOpenGlTwoSidedLighting)
                {
                    // draw back side
                    GL.PushAttrib(AttribMask.LightingBit | AttribMask.CurrentBit);
                    // The inverted list was compiled with negated normals, so only the material
                    // and the winding change for this pass.
                    SetBackFaceMaterial();
                    GL.FrontFace(FrontFaceDirection.Cw);
                    GL.CallList(gl_ListIndexTrianglesInverted);
                    GL.PopAttrib();
                    GL.FrontFace(FrontFaceDirection.Ccw);
                    // draw front side
                    GL.CallList(gl_ListIndexTriangles);
                }
                else
                {
                    // draw triangles with two sided lighting
                    GL.CallList(gl_ListIndexTriangles);
                }
            }
            else
            {
                // neither vbo nor display lists are supported--> use immediate mode
                GL.FrontFace(FrontFaceDirection.Ccw);
                // Immediate mode takes two passes, front and then back with negated normals,
                // without the dimmed back material that the other paths apply.
                bool usePointNormal = (meshVNorm != null);
                DrawMeshTriangles(usePointNormal, false);

                // second pass with face culling to render back side
                GL.FrontFace(FrontFaceDirection.Cw);
                DrawMeshTriangles(usePointNormal, true);
            }
            // draw edges, if required
            if (showEdges)
            {
                // The offset push and pop must stay paired around the edge drawing.
                OglEdgeOffset.PushOffset();

                // Edges are drawn in black; the color is restored by the outer PopAttrib.
                GL.Color3(0, 0, 0);
                if (gl_VboLineVertices != -1)
                {
                    GL.EnableClientState(ArrayCap.VertexArray);
                    GL.DisableClientState(ArrayCap.NormalArray);
                    GL.DisableClientState(ArrayCap.ColorArray);

                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboLineVertices);
                    GL.VertexPointer(3, VertexPointerType.Float, 0, 0);

                    GL.DrawArrays(OpenTK.Graphics.OpenGL.PrimitiveType.Lines, 0, vbo_lineVertexCount);

                    GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                }
                else 
                if (gl_ListIndexLines != 0)
                {
                    // draw with display lists
                    GL.CallList(gl_ListIndexLines);
                }
                else
                {
                    // neither vbo nor display lists are supported--> use immediate mode
                    if (meshVNorm != null)
                        DrawMeshLines();
                }

                OglEdgeOffset.PopOffset();
            }
            // Restores all server state pushed at the start. The client array enables are not part
            // of this attribute stack and keep their last setting.
            GL.PopAttrib();
        }
        
        /// <summary>
        /// Deletes every display list and buffer through the ref-taking helpers, so the handle
        /// fields are updated, then zeroes the line and corner counts.
        /// </summary>
        protected override void InternalFreeResources()
        {
            // if necessary, free vertex buffer objects and display lists
            OpenGLUtilities.SafeDeleteDisplayList(ref gl_ListIndexTriangles);
            OpenGLUtilities.SafeDeleteDisplayList(ref gl_ListIndexTrianglesInverted);
            OpenGLUtilities.SafeDeleteDisplayList(ref gl_ListIndexLines);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleData);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleNormals);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleNormalsInverted);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleVertices);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleIndizes);
            OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboLineVertices);
            vbo_lineVertexCount = 0;
            vbo_triangleVertexCount = 0;
        }
        
        /// <summary>
        /// Turns the lists built by preprocessing into GL objects, so it needs a current GL
        /// context. The layout is inferred from which lists are non-null. If none exist and display
        /// lists are supported, it compiles lists by replaying the immediate-mode drawers.
        /// Afterwards all lists are dropped, and so is the derived mesh once any GL object was
        /// built.
        /// </summary>
        protected override void InternalUpdateContext()
        {
            if (mesh == null)
            {
                return;
            }

            // A non-null m_triangleData means interleaved and a non-null m_triangleVertices means
            // separate buffers; preprocessing creates at most one of these layouts.
            bool useOneVbo = (m_triangleData != null);
            bool useMultipleVbos = (m_triangleVertices != null);
            bool useVbo = false;
            if (useOneVbo || useMultipleVbos)
            {
                const int sizeOfFloatValue = (int)sizeof(float); // a float is 4 bytes large
                // use vertex buffer objects
                if (useOneVbo)
                {
                    OpenGLUtilities.SafeCreateVertexBufferObject(ref gl_VboTriangleData);
                    // The draw methods take the interleaved path whenever gl_VboTriangleData is
                    // set, so the buffers of the other layout are removed here and in the branch
                    // below.
                    OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleNormals);
                    OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleNormalsInverted);
                    OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleVertices);

                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleData);
                    // The size in bytes is the float count times four; one interleaved triangle of
                    // 27 floats needs 108 bytes.
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr((m_triangleData.Count * sizeOfFloatValue)), m_triangleData.ToArray(), BufferUsageHint.StaticDraw);
                }
                else
                {
                    OpenGLUtilities.SafeDeleteVertexBufferObject(ref gl_VboTriangleData);
                    OpenGLUtilities.SafeCreateVertexBufferObject(ref gl_VboTriangleNormals);
                    OpenGLUtilities.SafeCreateVertexBufferObject(ref gl_VboTriangleNormalsInverted);
                    OpenGLUtilities.SafeCreateVertexBufferObject(ref gl_VboTriangleVertices);

                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleNormals);
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr((m_triangleNormals.Count*sizeOfFloatValue)), m_triangleNormals.ToArray(), BufferUsageHint.StaticDraw);
                    // bind normals, inverted normals
                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleNormalsInverted);
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr((m_triangleNormalsInverted.Count*sizeOfFloatValue)), m_triangleNormalsInverted.ToArray(), BufferUsageHint.StaticDraw);
                    // bind vertices
                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboTriangleVertices);
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr((m_triangleVertices.Count*sizeOfFloatValue)), m_triangleVertices.ToArray(), BufferUsageHint.StaticDraw);
                }

                // bind indices (optional)
                if(vbo_triangleIndexCount>0)
                {
                    const int sizeOfUintValue = (int)sizeof(uint); // max. 4 byte large
                    // Indices go to the element-array target; two triangles give six uints, which
                    // is 24 bytes.
                    OpenGLUtilities.SafeCreateVertexBufferObject(ref gl_VboTriangleIndizes);
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, gl_VboTriangleIndizes);
                    GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr((m_triangleIndizes.Count * sizeOfUintValue)), m_triangleIndizes.ToArray(), BufferUsageHint.StaticDraw);
                }

                // if point are present, create vbos for sharp edge lines
                if (m_lineVertices != null)
                {
                    // The line buffer exists only on the VBO path, because only preprocessing with
                    // VBO support fills m_lineVertices.
                    OpenGLUtilities.SafeCreateVertexBufferObject(ref gl_VboLineVertices);
                    GL.BindBuffer(BufferTarget.ArrayBuffer, gl_VboLineVertices);
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr((m_lineVertices.Count * sizeOfFloatValue)), m_lineVertices.ToArray(), BufferUsageHint.StaticDraw);
                }

                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
                useVbo = true;
            }
            // Display lists are compiled only when there was no VBO data; useVbo is reused here to
            // mean that some GL object was built.
            if (!useVbo && OpenGLCapabilitiyChecker.CanUseDisplayLists)
            {
                if (meshVNorm != null)
                {
                    OpenGLUtilities.SafeCreateDisplayList(ref gl_ListIndexTriangles);
                    // init triangle list
                    GL.NewList(gl_ListIndexTriangles, ListMode.Compile);
                    // Compiling with point normals reads meshVNorm, so this must happen before the
                    // derived mesh is disposed below.
                    DrawMeshTriangles(true, false);
                    GL.EndList();
                    OpenGLUtilities.SafeCreateDisplayList(ref gl_ListIndexTrianglesInverted);
                    GL.NewList(gl_ListIndexTrianglesInverted, ListMode.Compile);
                    DrawMeshTriangles(true, true);
                    GL.EndList();
                    // add sharp edges
                    OpenGLUtilities.SafeCreateDisplayList(ref gl_ListIndexLines);
                    GL.NewList(gl_ListIndexLines, ListMode.Compile);
                    // Sharp-edge lines are compiled only when the derived mesh exists; for meshes
                    // with their own vertex normals, no line list is built.
                    DrawMeshLines();
                    GL.EndList();
                }
                else
                {
                    OpenGLUtilities.SafeCreateDisplayList(ref gl_ListIndexTriangles);
                    // init triangle list
                    GL.NewList(gl_ListIndexTriangles, ListMode.Compile);
                    // Without the derived mesh, the lists hold one face normal per triangle taken
                    // from the source mesh.
                    DrawMeshTriangles(false, false);
                    GL.EndList();
                    OpenGLUtilities.SafeCreateDisplayList(ref gl_ListIndexTrianglesInverted);
                    GL.NewList(gl_ListIndexTrianglesInverted, ListMode.Compile);
                    DrawMeshTriangles(false, true);
                    GL.EndList();
                }
                useVbo = true;
            }

            // release resources
            if (useVbo)
            {
                // The derived mesh is kept only when nothing was built, which leaves it for the
                // immediate-mode fallback in the draw methods.
                meshVNorm?.Dispose();
                meshVNorm = null;
            }
            // The CPU lists are dropped in every case; any GL objects built above now hold the
            // data.
            m_triangleData = null;
            m_triangleNormals = null;
            m_triangleNormalsInverted = null;
            m_triangleVertices = null;
            m_triangleIndizes = null;
            m_lineVertices = null;
        }

        /// <summary>
        /// Disposes the derived mesh first, then lets the base class mark the preprocessed state as
        /// stale; the Mesh and SmoothAngle setters call this.
        /// </summary>
        protected override void InvalidatePreprocessedObject()
        {
            meshVNorm?.Dispose();
            meshVNorm = null;
            base.InvalidatePreprocessedObject();
        }

        #endregion

        #region private members
        // ***********************************************************************************
        // *** private members                                                             ***
        // ***********************************************************************************

        private void InitVboLinesMeshVNorm(CancellationToken cancellationToken)
        {
            // Collects sharp edges using the derived mesh's detector: edge 0 is first to second,
            // edge 1 second to third, edge 2 third to first. An edge shared by two triangles is
            // added once for each triangle that reports it.
            m_lineVertices = new List<float>();
            for (int i = 0; i < meshVNorm.NumberOfTriangles; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var first = meshVNorm.GetTriangleFirstVertexPosition(i);
                var second = meshVNorm.GetTriangleSecondVertexPosition(i);
                var third = meshVNorm.GetTriangleThirdVertexPosition(i);

                if (meshVNorm.SharpEdgeDetector(i, 0))
                {
                    m_lineVertices.AddRange(new[] {first.X, first.Y, first.Z});
                    m_lineVertices.AddRange(new[] {second.X, second.Y, second.Z});
                }

                if (meshVNorm.SharpEdgeDetector(i, 1))
                {
                    m_lineVertices.AddRange(new[] {second.X, second.Y, second.Z});
                    m_lineVertices.AddRange(new[] { third.X, third.Y, third.Z });
                }

                if (meshVNorm.SharpEdgeDetector(i, 2))
                {
                    m_lineVertices.AddRange(new[] {third.X, third.Y, third.Z});
                    m_lineVertices.AddRange(new[] { first.X, first.Y, first.Z });
                }
            }
            // Three floats per endpoint: 12 floats give 4 endpoints, which is two segments.
            vbo_lineVertexCount = m_lineVertices.Count/3;
        }
        /// <summary>
        /// Uses the same edge numbering as InitVboLinesMeshVNorm, but the sharp flags come from
        /// TriangleUtils.GetSharpEdges over the source mesh, indexed by triangle.
        /// </summary>
        private void InitVboLines(CancellationToken cancellationToken)
        {
            var sharpEdges = TriangleUtils.GetSharpEdges(mesh, 0.0001f, 5);
            m_lineVertices = new List<float>();
            // add border edges
            for (int i = 0; i < Mesh.NumberOfTriangles; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var first = Mesh.GetTriangleFirstVertexPosition(i);
                var second = Mesh.GetTriangleSecondVertexPosition(i);
                var third = Mesh.GetTriangleThirdVertexPosition(i);

                // sharpEdges must hold an entry for every triangle index walked here.
                var tEdgeInfo = sharpEdges[i];
                if (tEdgeInfo.IsSharpEdge_0)
                {
                    m_lineVertices.AddRange(new[] {first.X, first.Y, first.Z});
                    m_lineVertices.AddRange(new[] { second.X, second.Y, second.Z });
                }

                if (tEdgeInfo.IsSharpEdge_1)
                {
                    m_lineVertices.AddRange(new[] {second.X, second.Y, second.Z});
                    m_lineVertices.AddRange(new[] { third.X, third.Y, third.Z });
                }

                if (tEdgeInfo.IsSharpEdge_2)
                {
                    m_lineVertices.AddRange(new[] {third.X, third.Y, third.Z});
                    m_lineVertices.AddRange(new[] { first.X, first.Y, first.Z });
                }
            }
            vbo_lineVertexCount = m_lineVertices.Count/3;
        }
        /// <summary>
        /// Immediate-mode triangle emitter shared by the draw fallbacks and display-list
        /// compilation. invertNormals multiplies every normal by -1 and leaves the positions
        /// untouched. usePointNormal set to true requires meshVNorm; false reads the source mesh.
        /// </summary>
        private void DrawMeshTriangles(bool usePointNormal, bool invertNormals)
        {
            float nInverter = invertNormals ? -1 : 1;
            if (usePointNormal)
            {
                GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles);
                for (int i = 0; i < meshVNorm.NumberOfTriangles; i++)
                {
                    var first = meshVNorm.GetTriangleFirstVertexPosition(i);
                    var second = meshVNorm.GetTriangleSecondVertexPosition(i);
                    var third = meshVNorm.GetTriangleThirdVertexPosition(i);

                    var firstNormal = meshVNorm.GetTriangleFirstVertexNormal(i);
                    var secondNormal = meshVNorm.GetTriangleSecondVertexNormal(i);
                    var thridNormal = meshVNorm.GetTriangleThirdVertexNormal(i);

                    GL.Normal3(nInverter*firstNormal.X, nInverter*firstNormal.Y, nInverter*firstNormal.Z); // send triangle normals
                    GL.Vertex3(first.X, first.Y, first.Z);

                    GL.Normal3(nInverter*secondNormal.X, nInverter*secondNormal.Y, nInverter*secondNormal.Z);
                    GL.Vertex3(second.X, second.Y, second.Z);

                    GL.Normal3(nInverter*thridNormal.X, nInverter*thridNormal.Y, nInverter*thridNormal.Z);
                    GL.Vertex3(third.X, third.Y, third.Z);
                }
                GL.End();
            }
            else
            {
                GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Triangles);

                for (int i = 0; i < mesh.NumberOfTriangles; i++)
                {
                    // check for triangle normals: faster to draw
                    Vectorf first = mesh.GetTriangleFirstVertexPosition(i);
                    Vectorf second = mesh.GetTriangleSecondVertexPosition(i);
                    Vectorf third = mesh.GetTriangleThirdVertexPosition(i);

                    // One normal per triangle: GL keeps the current normal, so all three following
                    // vertices use it.
                    Vectorf normal = mesh.GetTriangleNormalVector(i);
                    GL.Normal3(nInverter*normal.X, nInverter*normal.Y, nInverter*normal.Z);
                    GL.Vertex3(first.X, first.Y, first.Z);
                    GL.Vertex3(second.X, second.Y, second.Z);
                    GL.Vertex3(third.X, third.Y, third.Z);
                }

                GL.End();
            }
        }
        /// <summary>
        /// Immediate-mode sharp-edge drawer over the derived mesh, emitting one GL line per
        /// reported edge. Callers check meshVNorm for null before calling it.
        /// </summary>
        private void DrawMeshLines()
        {
            GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Lines);
            for (int i = 0; i < meshVNorm.NumberOfTriangles; i++)
            {
                var first = meshVNorm.GetTriangleFirstVertexPosition(i);
                var second = meshVNorm.GetTriangleSecondVertexPosition(i);
                var third = meshVNorm.GetTriangleThirdVertexPosition(i);
                if (meshVNorm.SharpEdgeDetector(i, 0))
                {
                    GL.Vertex3(first.X, first.Y, first.Z);
                    GL.Vertex3(second.X, second.Y, second.Z);
                }
                if (meshVNorm.SharpEdgeDetector(i, 1))
                {
                    GL.Vertex3(second.X, second.Y, second.Z);
                    GL.Vertex3(third.X, third.Y, third.Z);
                }
                if (meshVNorm.SharpEdgeDetector(i, 2))
                {
                    GL.Vertex3(third.X, third.Y, third.Z);
                    GL.Vertex3(first.X, first.Y, first.Z);
                }
            }
            GL.End();
        }
        /// <summary>
        /// Scales every element of the array in place by 0.7.
        /// </summary>
        private void ReduceIntensity(float[] f)
        {
            for (int i = 0; i < f.Length; i++)
                f[i] = ReduceIntensity(f[i]);
        }

        private float ReduceIntensity(float f)
        {
            // Example: 1.0 becomes 0.7, and a shininess of 50 becomes 35.
            return f * 0.7f;
        }

        /// <summary>
        /// Dims the back side by 0.7. It dims the current color when color material is on, and the
        /// diffuse and ambient material otherwise; emission and shininess are dimmed in both cases.
        /// Callers wrap it in a lighting and current-color attribute push, so the changes last only
        /// for the back pass. It does nothing when CanChangeState is false.
        /// </summary>
        private void SetBackFaceMaterial()
        {
            if (CanChangeState)
            {
                // determinate if material is isable
                if (GL.IsEnabled(EnableCap.ColorMaterial))
                {
                    // get Color Material
                    float[] colorRGBA = new float[4];
                    // The current color here is the front color set by GL.Color4 earlier; blue 0,
                    // 0, 1, 1 becomes 0, 0, 0.7, 0.7, so alpha is dimmed too.
                    GL.GetFloat(GetPName.CurrentColor, colorRGBA);
                    // change intensity
                    ReduceIntensity(colorRGBA);
                    // set color to opengl machine
                    GL.Color4(colorRGBA);
                }
                else
                {
                    float[] diffusI = new float[4];
                    float[] ambientI = new float[4];
                    GL.GetMaterial(MaterialFace.FrontAndBack, MaterialParameter.Diffuse, diffusI);
                    GL.GetMaterial(MaterialFace.FrontAndBack, MaterialParameter.Ambient, ambientI);
                    // change color
                    ReduceIntensity(diffusI); ReduceIntensity(ambientI);
                    // set changing color to Machine
                    GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Diffuse, diffusI);
                    GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Ambient, ambientI);
                }
                // get emission light , reduce ints and set to GL
                float[] emissionLight = new float[4];
                // Shininess is a single value, so a one-element array holds it.
                float[] specular= new float[1];
                GL.GetMaterial(MaterialFace.FrontAndBack, MaterialParameter.Emission, emissionLight);
                GL.GetMaterial(MaterialFace.FrontAndBack, MaterialParameter.Shininess,specular);
                // change light
                ReduceIntensity(emissionLight); ReduceIntensity(specular);
                // set return light to machine
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Emission, emissionLight);
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Shininess, specular);
            }
        }
        #endregion
    }
}
