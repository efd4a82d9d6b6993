// Stand-in for the maker's measure library (the measure tool): plain stand-in written from the project's calls.
// Picking reads the depth and stencil buffers the host draws (see ISmartMeasureAccess); points
// are kept in the picked object's coordinates and distances are computed between them.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Measure
{
    public class Tool : IDisposable
    {
        /// <summary>Debug drawing of the tool's work; the stand-in has none to show.</summary>
        public enum Renderer
        {
            Nothing,
            Disabled,
            SlowMotion,
            Full,
        }

        /// <summary>How the distance of two points is measured.</summary>
        public enum DistanceModes
        {
            DefinitiveDistance,
        }

        /// <summary>Stencil values are 8 bits, two per object (face, edge), 0 for background.</summary>
        private const uint MaxObjects = 127;

        private class MeasuredObject
        {
            public Verification Verifier;
            public Meshf Mesh;
            public Frame Transform;
        }

        private readonly ISmartMeasureAccess access;
        private readonly Dictionary<uint, MeasuredObject> objects = new Dictionary<uint, MeasuredObject>();
        private List<Geometry> measurePoints = new List<Geometry>();
        private Geometry highlighted;
        private int highlightedMeasurePoint = -1;
        private bool resourcesInitialized;

        private readonly Projection bufferView = new Projection();
        private float[] depths;
        private byte[] stencils;
        private int bufferWidth;
        private int bufferHeight;
        private bool disposed;

        public Tool(Renderer debugDraw, ISmartMeasureAccess access)
        {
            this.access = access;
        }

        /// <summary>Raised when what the tool shows has changed.</summary>
        public event EventHandler InvalidateWindow;

        public DrawStyle DrawStyle { get; } = new DrawStyle();

        public Drawing Drawing { get; } = new Drawing();

        public DistanceModes DistanceMode { get; set; }

        #region Measured objects

        /// <summary>Adds a verifier's stock as measured object; returns its id.</summary>
        public uint AddVerifier(Verification verifier)
        {
            return Add(new MeasuredObject { Verifier = verifier });
        }

        /// <summary>
        /// Adds a mesh as measured object; returns its id. The four values are the library's
        /// edge and arc detection tolerances, which the stand-in does not use (it detects no arcs).
        /// </summary>
        public uint AddMesh(Meshf mesh, float edgeTolerance, float arcTolerance, float minArcRadius, float maxArcRadius)
        {
            return Add(new MeasuredObject { Mesh = mesh });
        }

        public void RemoveMeasuredObject(uint objectId)
        {
            objects.Remove(objectId);
        }

        public void SetMeasuredObjectTransform(uint objectId, Frame transform)
        {
            if (objects.TryGetValue(objectId, out MeasuredObject obj))
            {
                obj.Transform = transform;
            }
        }

        /// <summary>The object's placement in the scene; identity if none was set or the object is unknown.</summary>
        public Frame GetMeasuredObjectTransform(uint objectId)
        {
            if (objects.TryGetValue(objectId, out MeasuredObject obj) && obj.Transform != null)
            {
                return obj.Transform;
            }
            return new Frame(new TransformationMatrix());
        }

        #endregion

        #region Buffers and picking

        /// <summary>
        /// Reads the depth and stencil buffers and the view of the current viewport; the host calls
        /// this at the end of its stencil pass.
        /// </summary>
        public void ReadDepthsAndStencilIndices()
        {
            bufferView.Capture();
            int[] viewport = bufferView.Viewport;
            bufferWidth = System.Math.Max(0, viewport[2]);
            bufferHeight = System.Math.Max(0, viewport[3]);
            depths = new float[bufferWidth * bufferHeight];
            stencils = new byte[bufferWidth * bufferHeight];
            if (depths.Length == 0)
            {
                return;
            }
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
            GL.ReadPixels(viewport[0], viewport[1], bufferWidth, bufferHeight, PixelFormat.DepthComponent, PixelType.Float, depths);
            GL.ReadPixels(viewport[0], viewport[1], bufferWidth, bufferHeight, PixelFormat.StencilIndex, PixelType.UnsignedByte, stencils);
        }

        internal void Highlight(System.Windows.Point mousePosition, int tolerance)
        {
            Geometry picked = Pick(mousePosition, tolerance);
            int pointIndex = -1;
            for (int i = 0; i < measurePoints.Count; ++i)
            {
                Vector3d window = bufferView.ToWindow(ToVector3d(ScenePoint(measurePoints[i])));
                double dx = window.X - bufferView.Viewport[0] - mousePosition.X;
                double dy = bufferView.Viewport[1] + bufferView.Viewport[3] - window.Y - mousePosition.Y;
                if (dx * dx + dy * dy <= System.Math.Max(tolerance, 3) * System.Math.Max(tolerance, 3))
                {
                    pointIndex = i;
                    break;
                }
            }
            if (!SameSpot(picked, highlighted) || pointIndex != highlightedMeasurePoint)
            {
                highlighted = picked;
                highlightedMeasurePoint = pointIndex;
                OnInvalidateWindow();
            }
        }

        public void ResetHighlight()
        {
            highlighted = null;
            highlightedMeasurePoint = -1;
            OnInvalidateWindow();
        }

        public Geometry GetHightlightedGeometry()
        {
            return highlighted;
        }

        /// <summary>Index of the measure point under the mouse at the last highlight, -1 if none.</summary>
        public int GetHighlightedMeasurePoint()
        {
            return highlightedMeasurePoint;
        }

        #endregion

        #region Measure points and measurements

        /// <summary>
        /// Adds the geometry under the screen position (searched within tolerance pixels) as
        /// measure point and returns its index; -1 if nothing is there. A third point starts a new
        /// measurement.
        /// </summary>
        public int AddMeasurePoint(System.Windows.Point position, int tolerance)
        {
            Geometry picked = Pick(position, tolerance);
            if (picked == null)
            {
                return -1;
            }
            if (measurePoints.Count >= 2)
            {
                measurePoints.Clear();
            }
            measurePoints.Add(picked);
            OnInvalidateWindow();
            return measurePoints.Count - 1;
        }

        public int GetMeasurePointCount()
        {
            return measurePoints.Count;
        }

        public Geometry GetMeasurePointGeometry(int index)
        {
            return measurePoints[index];
        }

        public void RemoveAllMeasurePoints()
        {
            measurePoints.Clear();
            highlightedMeasurePoint = -1;
            OnInvalidateWindow();
        }

        /// <summary>Drops the measure points and the highlight.</summary>
        public void DiscardMeasurement()
        {
            measurePoints.Clear();
            highlighted = null;
            highlightedMeasurePoint = -1;
            OnInvalidateWindow();
        }

        /// <summary>Makes the points of a measurement the tool's measure points again.</summary>
        public void RestoreMeasurePoints(Measurement measurement)
        {
            measurePoints = new List<Geometry>(measurement.Geometries);
            OnInvalidateWindow();
        }

        /// <summary>Moves an arc-edge measure point to its centre; false if the point is no arc edge or is already there.</summary>
        public bool SwitchMeasurePoint(int index)
        {
            if (index < 0 || index >= measurePoints.Count || !(measurePoints[index] is ArcEdge arc) || arc.Point.Equals(arc.Center))
            {
                return false;
            }
            measurePoints[index] = new ArcEdge(arc.ObjectID, new Vectorf(arc.Center), arc.Center);
            OnInvalidateWindow();
            return true;
        }

        /// <summary>The measurement of the current measure points.</summary>
        public Measurement GetMeasurement()
        {
            return Measure(measurePoints);
        }

        /// <summary>The measurement again with the objects where they are now; null if one of its objects is gone.</summary>
        public Measurement UpdateMeasurement(Measurement measurement)
        {
            if (measurement.Geometries.Any(g => !objects.ContainsKey(g.ObjectID)))
            {
                return null;
            }
            return Measure(measurement.Geometries);
        }

        #endregion

        #region Drawing

        public void InitializeGraphicsResources()
        {
            resourcesInitialized = true;
        }

        public void ReleaseGraphicsResources()
        {
            resourcesInitialized = false;
        }

        /// <summary>True when the tool can draw; the caller may then draw between Drawing.BeginDraw and EndDraw.</summary>
        public bool PrepareForCustomDraw()
        {
            return resourcesInitialized;
        }

        /// <summary>Draws the current measure points, the line between two of them and the highlighted spot into the scene.</summary>
        public void Draw()
        {
            // A picking pass draws flat-shaded in id colours, which the points' plain colours would spoil.
            if (!resourcesInitialized || GL.GetInteger(GetPName.ShadeModel) == (int)ShadingModel.Flat)
            {
                return;
            }
            GL.PushAttrib(AttribMask.EnableBit | AttribMask.PointBit | AttribMask.LineBit | AttribMask.CurrentBit);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.DepthTest);
            var scenePoints = measurePoints.Select(ScenePoint).ToList();
            if (scenePoints.Count == 2)
            {
                Drawing.DrawLine(scenePoints[0], scenePoints[1], 1.5f, 0.1f, 0.1f, 0.1f);
            }
            for (int i = 0; i < scenePoints.Count; ++i)
            {
                Drawing.DrawPoint(scenePoints[i], 9, i == highlightedMeasurePoint ? 0.9f : 0.1f, 0.1f, 0.1f);
            }
            if (highlighted != null)
            {
                Drawing.DrawPoint(ScenePoint(highlighted), 7, 0.9f, 0.5f, 0.0f);
            }
            GL.PopAttrib();
        }

        /// <summary>Draws the distance line of each measurement whose distance part is switched on.</summary>
        public void Draw(List<DrawnMeasurement> measurements)
        {
            foreach (DrawnMeasurement drawn in measurements)
            {
                Measurement measurement = drawn.Measurement;
                if (!drawn.Distance || measurement?.Distance == null || measurement.MeasurePointCount == 0)
                {
                    continue;
                }
                Frame transform = GetMeasuredObjectTransform(measurement.get_Geometries(0).ObjectID);
                foreach (Distance.Segment segment in measurement.Distance.Segments)
                {
                    float shade = drawn.Highlighted ? 0.8f : 0.1f;
                    Drawing.DrawLine(transform.Transform(segment.Start), transform.Transform(segment.End), 1.5f, shade, 0.1f, 0.1f);
                }
            }
        }

        #endregion

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            objects.Clear();
            measurePoints.Clear();
            depths = null;
            stencils = null;
            disposed = true;
        }

        private uint Add(MeasuredObject obj)
        {
            for (uint id = 0; id < MaxObjects; ++id)
            {
                if (!objects.ContainsKey(id))
                {
                    objects.Add(id, obj);
                    return id;
                }
            }
            throw new InvalidOperationException("No more than " + MaxObjects + " objects can be measured at once.");
        }

        /// <summary>
        /// Lets the host draw the stencil pass, then looks for the nearest object pixel within
        /// tolerance of the screen position (edges win ties) and unprojects it into the object's
        /// coordinates.
        /// </summary>
        private Geometry Pick(System.Windows.Point position, int tolerance)
        {
            lock (access.GetLock())
            {
                access.RenderToStencil();
            }
            if (stencils == null || bufferWidth == 0 || bufferHeight == 0)
            {
                return null;
            }

            int x0 = (int)position.X;
            int y0 = bufferHeight - 1 - (int)position.Y;
            int radius = System.Math.Max(0, tolerance);
            int bestDistance = int.MaxValue;
            int bestIndex = -1;
            bool bestIsEdge = false;
            for (int dy = -radius; dy <= radius; ++dy)
            {
                for (int dx = -radius; dx <= radius; ++dx)
                {
                    int x = x0 + dx;
                    int y = y0 + dy;
                    int distance = dx * dx + dy * dy;
                    if (x < 0 || y < 0 || x >= bufferWidth || y >= bufferHeight || distance > radius * radius)
                    {
                        continue;
                    }
                    int index = y * bufferWidth + x;
                    if (!Drawing.DecodeStencilIdx(stencils[index], out uint objectId, out bool isEdge) || !objects.ContainsKey(objectId))
                    {
                        continue;
                    }
                    if (distance < bestDistance || (distance == bestDistance && isEdge && !bestIsEdge))
                    {
                        bestDistance = distance;
                        bestIndex = index;
                        bestIsEdge = isEdge;
                    }
                }
            }
            if (bestIndex < 0)
            {
                return null;
            }

            Drawing.DecodeStencilIdx(stencils[bestIndex], out uint id, out bool edge);
            int[] viewport = bufferView.Viewport;
            var window = new Vector3d(viewport[0] + bestIndex % bufferWidth + 0.5, viewport[1] + bestIndex / bufferWidth + 0.5, depths[bestIndex]);
            Vector3d scene = bufferView.FromWindow(window);
            Vectorf local = ToLocal(id, new Vectorf((float)scene.X, (float)scene.Y, (float)scene.Z));
            return edge ? (Geometry)new Edge(id, local) : new Surface(id, local);
        }

        /// <summary>
        /// Two points give their straight distance, as one segment in the first point's object
        /// coordinates; fewer give no distance.
        /// </summary>
        private Measurement Measure(IReadOnlyList<Geometry> points)
        {
            Distance distance = null;
            if (points.Count == 2)
            {
                Vectorf first = ScenePoint(points[0]);
                Vectorf second = ScenePoint(points[1]);
                var segment = new Distance.Segment(new Vectorf(points[0].Point), ToLocal(points[0].ObjectID, second));
                distance = new Distance(new List<Distance.Segment> { segment }, (second - first).Length);
            }
            return new Measurement(points, distance);
        }

        private Vectorf ScenePoint(Geometry geometry)
        {
            return GetMeasuredObjectTransform(geometry.ObjectID).Transform(new Vectorf(geometry.Point));
        }

        /// <summary>A scene point in the coordinates of an object (the inverse of its affine placement).</summary>
        private Vectorf ToLocal(uint objectId, Vectorf scenePoint)
        {
            Frame transform = GetMeasuredObjectTransform(objectId);
            Vectorf origin = transform.Transform(new Vectorf(0, 0, 0));
            Vectorf ex = transform.Transform(new Vectorf(1, 0, 0)) - origin;
            Vectorf ey = transform.Transform(new Vectorf(0, 1, 0)) - origin;
            Vectorf ez = transform.Transform(new Vectorf(0, 0, 1)) - origin;
            var matrix = new Matrix3d(ex.X, ey.X, ez.X, ex.Y, ey.Y, ez.Y, ex.Z, ey.Z, ez.Z);
            Matrix3d inverse = Matrix3d.Invert(matrix);
            Vectorf d = scenePoint - origin;
            return new Vectorf(
                (float)(inverse.M11 * d.X + inverse.M12 * d.Y + inverse.M13 * d.Z),
                (float)(inverse.M21 * d.X + inverse.M22 * d.Y + inverse.M23 * d.Z),
                (float)(inverse.M31 * d.X + inverse.M32 * d.Y + inverse.M33 * d.Z));
        }

        private static bool SameSpot(Geometry a, Geometry b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            return a.GetType() == b.GetType() && a.ObjectID == b.ObjectID && a.Point.Equals(b.Point);
        }

        private static Vector3d ToVector3d(Vectorf v)
        {
            return new Vector3d(v.X, v.Y, v.Z);
        }

        private void OnInvalidateWindow()
        {
            InvalidateWindow?.Invoke(this, EventArgs.Empty);
        }
    }
}
