// Stand-in for the maker's geometry library (triangle meshes): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    /// <summary>Three point indices of a mesh triangle, counter-clockwise seen from outside.</summary>
    [Serializable]
    public struct MeshTriangle
    {
        public MeshTriangle(int idx1, int idx2, int idx3)
        {
            Idx1 = idx1;
            Idx2 = idx2;
            Idx3 = idx3;
        }

        public int Idx1 { get; }
        public int Idx2 { get; }
        public int Idx3 { get; }
    }

    /// <summary>
    /// Read access to an indexed triangle mesh: points, triangles over them and, optionally, one
    /// normal per point.
    /// </summary>
    [Serializable]
    public abstract class BaseReadonlyMeshf
    {
        protected internal readonly List<Vectorf> points = new List<Vectorf>();
        protected internal readonly List<MeshTriangle> triangles = new List<MeshTriangle>();
        protected internal readonly List<Vectorf> vertexNormals = new List<Vectorf>();

        protected BaseReadonlyMeshf(Unit units)
        {
            Units = units;
        }

        public Unit Units { get; protected set; }

        public int PointCount => points.Count;

        public int TriangleCount => triangles.Count;

        public int NumberOfTriangles => triangles.Count;

        /// <summary>Number of point normals; 0 when the mesh has none.</summary>
        public int VertexNormalCount => vertexNormals.Count;

        public IReadOnlyList<Vectorf> Points => points;

        public IReadOnlyList<MeshTriangle> Triangles => triangles;

        /// <summary>The box around all points, computed on each call.</summary>
        public BoundingBoxf BoundingBox
        {
            get
            {
                var box = new BoundingBoxf();
                foreach (Vectorf p in points)
                {
                    box.Union(p);
                }
                return box;
            }
        }

        public Vectorf GetTriangleFirstVertexPosition(int triangle) => new Vectorf(points[triangles[triangle].Idx1]);
        public Vectorf GetTriangleSecondVertexPosition(int triangle) => new Vectorf(points[triangles[triangle].Idx2]);
        public Vectorf GetTriangleThirdVertexPosition(int triangle) => new Vectorf(points[triangles[triangle].Idx3]);

        public Vectorf GetTriangleFirstVertexNormal(int triangle) => new Vectorf(vertexNormals[triangles[triangle].Idx1]);
        public Vectorf GetTriangleSecondVertexNormal(int triangle) => new Vectorf(vertexNormals[triangles[triangle].Idx2]);
        public Vectorf GetTriangleThirdVertexNormal(int triangle) => new Vectorf(vertexNormals[triangles[triangle].Idx3]);

        /// <summary>The unit face normal from the corner order (zero for a degenerate triangle).</summary>
        public Vectorf GetTriangleNormalVector(int triangle)
        {
            MeshTriangle t = triangles[triangle];
            return ((points[t.Idx2] - points[t.Idx1]) % (points[t.Idx3] - points[t.Idx1])).Normalize();
        }
    }

    /// <summary>A mesh that callers only read.</summary>
    [Serializable]
    public abstract class ReadonlyMeshf : BaseReadonlyMeshf
    {
        protected ReadonlyMeshf(Unit units) : base(units)
        {
        }
    }

    /// <summary>An editable indexed triangle mesh in a length unit.</summary>
    [Serializable]
    public class Meshf : ReadonlyMeshf, IDisposable
    {
        public Meshf(Unit units) : base(units)
        {
        }

        /// <summary>A deep copy of the source mesh.</summary>
        public Meshf(BaseReadonlyMeshf src) : base(src.Units)
        {
            AddMesh(src);
        }

        public int AddPoint(Point3d<float> p)
        {
            points.Add(new Vectorf(p));
            return points.Count - 1;
        }

        /// <summary>A copy of the point; write a changed point back with <see cref="SetPoint"/>.</summary>
        public Vectorf GetPoint(int index)
        {
            return new Vectorf(points[index]);
        }

        public void SetPoint(int index, Point3d<float> p)
        {
            points[index] = new Vectorf(p);
        }

        public void AddTriangle(int idx1, int idx2, int idx3)
        {
            triangles.Add(new MeshTriangle(idx1, idx2, idx3));
        }

        /// <summary>Appends the points and triangles of another mesh (point normals only if both have them).</summary>
        public void AddMesh(BaseReadonlyMeshf other)
        {
            bool keepNormals = other.VertexNormalCount == other.PointCount && VertexNormalCount == PointCount;
            if (!keepNormals)
            {
                vertexNormals.Clear();
            }
            int offset = points.Count;
            foreach (Vectorf p in other.Points)
            {
                points.Add(new Vectorf(p));
            }
            if (keepNormals && other.PointCount > 0)
            {
                for (int i = 0; i < other.PointCount; ++i)
                {
                    vertexNormals.Add(new Vectorf(other.vertexNormals[i]));
                }
            }
            foreach (MeshTriangle t in other.Triangles)
            {
                triangles.Add(new MeshTriangle(t.Idx1 + offset, t.Idx2 + offset, t.Idx3 + offset));
            }
        }

        /// <summary>Same as <see cref="AddMesh"/>.</summary>
        public void Append(BaseReadonlyMeshf other)
        {
            AddMesh(other);
        }

        /// <summary>Scales every point about the origin.</summary>
        public void Scale(float factor)
        {
            foreach (Vectorf p in points)
            {
                p.MultiplyThis(factor);
            }
        }

        /// <summary>Moves every point by the matrix (and turns the point normals with it).</summary>
        public void Transform(TransformationMatrixManaged matrix)
        {
            for (int i = 0; i < points.Count; ++i)
            {
                points[i] = TransformationMatrixManaged.TransformPoint(matrix, points[i]);
            }
            for (int i = 0; i < vertexNormals.Count; ++i)
            {
                vertexNormals[i] = matrix.TransformVector(vertexNormals[i]).Normalize();
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Revolves a profile around an axis. Each profile point (a, r) lies at a along the axis
        /// and at distance r from it; the profile is swept in the given number of slices. With
        /// closeEnds, the first and last profile points are joined to the axis by flat caps.
        /// </summary>
        public static Meshf CreateRevolved(Unit units, Polyline2df profile, int slices, Axis axis, bool closeEnds)
        {
            var mesh = new Meshf(units);
            var profilePoints = profile.Points.ToList();
            if (closeEnds && profilePoints.Count > 0)
            {
                if (profilePoints[0].Y != 0)
                {
                    profilePoints.Insert(0, new Point2d<float>(profilePoints[0].X, 0));
                }
                if (profilePoints[profilePoints.Count - 1].Y != 0)
                {
                    profilePoints.Add(new Point2d<float>(profilePoints[profilePoints.Count - 1].X, 0));
                }
            }
            int n = profilePoints.Count;
            if (n < 2 || slices < 3)
            {
                slices = Math.Max(slices, 3);
            }
            for (int s = 0; s < slices; ++s)
            {
                double angle = 2 * Math.PI * s / slices;
                float c = (float)Math.Cos(angle), sn = (float)Math.Sin(angle);
                foreach (Point2d<float> p in profilePoints)
                {
                    mesh.points.Add(AxisPoint(axis, p.X, p.Y * c, p.Y * sn));
                }
            }
            for (int s = 0; s < slices; ++s)
            {
                int a = s * n, b = ((s + 1) % slices) * n;
                for (int k = 0; k + 1 < n; ++k)
                {
                    mesh.AddQuad(a + k, a + k + 1, b + k + 1, b + k);
                }
            }
            return mesh;
        }

        /// <summary>A UV sphere with the given number of slices around and slices / 2 stacks.</summary>
        public static Meshf CreateSphere(Unit units, Point3d<float> center, float radius, int slices)
        {
            var mesh = new Meshf(units);
            slices = Math.Max(slices, 3);
            int stacks = Math.Max(slices / 2, 2);
            for (int i = 0; i <= stacks; ++i)
            {
                double phi = Math.PI * i / stacks;
                for (int j = 0; j < slices; ++j)
                {
                    double theta = 2 * Math.PI * j / slices;
                    mesh.points.Add(new Vectorf(
                        center.X + radius * (float)(Math.Sin(phi) * Math.Cos(theta)),
                        center.Y + radius * (float)(Math.Sin(phi) * Math.Sin(theta)),
                        center.Z + radius * (float)Math.Cos(phi)));
                }
            }
            for (int i = 0; i < stacks; ++i)
            {
                for (int j = 0; j < slices; ++j)
                {
                    int j1 = (j + 1) % slices;
                    int a = i * slices + j, b = i * slices + j1, c = (i + 1) * slices + j1, d = (i + 1) * slices + j;
                    mesh.AddQuad(a, d, c, b);
                }
            }
            return mesh;
        }

        private static Vectorf AxisPoint(Axis axis, float along, float u, float v)
        {
            switch (axis)
            {
                case Axis.X:
                    return new Vectorf(along, u, v);
                case Axis.Y:
                    return new Vectorf(v, along, u);
                default:
                    return new Vectorf(u, v, along);
            }
        }

        /// <summary>Two triangles for the quad a-b-c-d, leaving out degenerate ones (on the axis).</summary>
        private void AddQuad(int a, int b, int c, int d)
        {
            AddTriangleIfValid(a, b, c);
            AddTriangleIfValid(a, c, d);
        }

        private void AddTriangleIfValid(int a, int b, int c)
        {
            if (((points[b] - points[a]) % (points[c] - points[a])).LengthSq > 0)
            {
                triangles.Add(new MeshTriangle(a, b, c));
            }
        }
    }

    /// <summary>
    /// A mesh with smoothed point normals: at each corner the normals of the faces around the
    /// same position are averaged when they lie within the smoothing angle of the corner's face,
    /// so edges sharper than that angle stay sharp. Points are split where normals differ.
    /// </summary>
    public class MeshVNormf : IDisposable
    {
        private readonly List<Vectorf> points = new List<Vectorf>();
        private readonly List<Vectorf> normals = new List<Vectorf>();
        private readonly List<MeshTriangle> triangles = new List<MeshTriangle>();
        private readonly bool[] sharpEdges;

        /// <param name="mesh">The mesh to smooth.</param>
        /// <param name="smoothAngle">The largest angle between faces, in degrees, that is smoothed.</param>
        public MeshVNormf(BaseReadonlyMeshf mesh, double smoothAngle)
        {
            float cosLimit = (float)Math.Cos(smoothAngle * Math.PI / 180.0);
            int count = mesh.TriangleCount;
            var faceNormals = new Vectorf[count];
            for (int t = 0; t < count; ++t)
            {
                faceNormals[t] = mesh.GetTriangleNormalVector(t);
            }
            sharpEdges = TriangleUtils.FindSharpEdges(mesh, faceNormals, cosLimit);
            var facesAt = new Dictionary<(float, float, float), List<int>>();
            for (int t = 0; t < count; ++t)
            {
                foreach (Vectorf p in Corners(mesh, t))
                {
                    var key = (p.X, p.Y, p.Z);
                    if (!facesAt.TryGetValue(key, out var list))
                    {
                        facesAt[key] = list = new List<int>();
                    }
                    list.Add(t);
                }
            }
            var vertexIndex = new Dictionary<(float, float, float, float, float, float), int>();
            for (int t = 0; t < count; ++t)
            {
                var idx = new int[3];
                int k = 0;
                foreach (Vectorf p in Corners(mesh, t))
                {
                    var sum = new Vectorf();
                    foreach (int other in facesAt[(p.X, p.Y, p.Z)])
                    {
                        if (faceNormals[other] * faceNormals[t] >= cosLimit)
                        {
                            sum.AddThis(faceNormals[other]);
                        }
                    }
                    if (sum.LengthSq == 0)
                    {
                        sum = new Vectorf(faceNormals[t]);
                    }
                    sum.Normalize();
                    var key = (p.X, p.Y, p.Z, sum.X, sum.Y, sum.Z);
                    if (!vertexIndex.TryGetValue(key, out int index))
                    {
                        index = points.Count;
                        points.Add(new Vectorf(p));
                        normals.Add(sum);
                        vertexIndex[key] = index;
                    }
                    idx[k++] = index;
                }
                triangles.Add(new MeshTriangle(idx[0], idx[1], idx[2]));
            }
        }

        public IReadOnlyList<Vectorf> Points => points;

        /// <summary>One normal per point, in the order of <see cref="Points"/>.</summary>
        public IReadOnlyList<Vectorf> VertexNormals => normals;

        public IReadOnlyList<MeshTriangle> Triangles => triangles;

        public int NumberOfTriangles => triangles.Count;

        public Vectorf GetTriangleFirstVertexPosition(int triangle) => points[triangles[triangle].Idx1];
        public Vectorf GetTriangleSecondVertexPosition(int triangle) => points[triangles[triangle].Idx2];
        public Vectorf GetTriangleThirdVertexPosition(int triangle) => points[triangles[triangle].Idx3];
        public Vectorf GetTriangleFirstVertexNormal(int triangle) => normals[triangles[triangle].Idx1];
        public Vectorf GetTriangleSecondVertexNormal(int triangle) => normals[triangles[triangle].Idx2];
        public Vectorf GetTriangleThirdVertexNormal(int triangle) => normals[triangles[triangle].Idx3];

        /// <summary>
        /// Whether edge 0 (first to second corner), 1 (second to third) or 2 (third to first) of
        /// the triangle is sharp: on the border, or between faces further apart than the
        /// smoothing angle.
        /// </summary>
        public bool SharpEdgeDetector(int triangle, int edge)
        {
            return sharpEdges[triangle * 3 + edge];
        }

        public void Dispose()
        {
            points.Clear();
            normals.Clear();
            triangles.Clear();
        }

        private static IEnumerable<Vectorf> Corners(BaseReadonlyMeshf mesh, int t)
        {
            yield return mesh.GetTriangleFirstVertexPosition(t);
            yield return mesh.GetTriangleSecondVertexPosition(t);
            yield return mesh.GetTriangleThirdVertexPosition(t);
        }
    }
}

namespace MeldeRix
{
    /// <summary>Which edges of one triangle are sharp (edge 0: first to second corner, 1: second to third, 2: third to first).</summary>
    public struct TriangleSharpEdges
    {
        public bool IsSharpEdge_0 { get; set; }
        public bool IsSharpEdge_1 { get; set; }
        public bool IsSharpEdge_2 { get; set; }
    }

    /// <summary>Edge queries on triangle meshes.</summary>
    public static class TriangleUtils
    {
        /// <summary>
        /// The sharp edges of each triangle, in triangle order: border edges and edges between
        /// faces more than <paramref name="angleDegrees"/> apart. Corners closer than
        /// <paramref name="tolerance"/> count as one position.
        /// </summary>
        public static TriangleSharpEdges[] GetSharpEdges(BaseReadonlyMeshf mesh, float tolerance, float angleDegrees)
        {
            int count = mesh.TriangleCount;
            var faceNormals = new Vectorf[count];
            for (int t = 0; t < count; ++t)
            {
                faceNormals[t] = mesh.GetTriangleNormalVector(t);
            }
            bool[] sharp = FindSharpEdges(mesh, faceNormals, (float)Math.Cos(angleDegrees * Math.PI / 180.0), tolerance);
            var result = new TriangleSharpEdges[count];
            for (int t = 0; t < count; ++t)
            {
                result[t] = new TriangleSharpEdges
                {
                    IsSharpEdge_0 = sharp[t * 3],
                    IsSharpEdge_1 = sharp[t * 3 + 1],
                    IsSharpEdge_2 = sharp[t * 3 + 2],
                };
            }
            return result;
        }

        /// <summary>
        /// Flags per triangle edge (index triangle * 3 + edge) that are sharp: on the border or
        /// between two faces whose normals' cosine is below <paramref name="cosLimit"/>.
        /// Corners are matched by position, so unwelded meshes work too.
        /// </summary>
        internal static bool[] FindSharpEdges(BaseReadonlyMeshf mesh, Vectorf[] faceNormals, float cosLimit, float tolerance = 0)
        {
            Func<float, float> snap = v => tolerance > 0 ? (float)Math.Round(v / tolerance) : v;
            int count = mesh.TriangleCount;
            var edgeFaces = new Dictionary<((float, float, float), (float, float, float)), List<int>>();
            var keys = new ((float, float, float), (float, float, float))[count * 3];
            for (int t = 0; t < count; ++t)
            {
                var c = new[]
                {
                    mesh.GetTriangleFirstVertexPosition(t),
                    mesh.GetTriangleSecondVertexPosition(t),
                    mesh.GetTriangleThirdVertexPosition(t),
                };
                for (int e = 0; e < 3; ++e)
                {
                    Vectorf p = c[e], q = c[(e + 1) % 3];
                    var a = (snap(p.X), snap(p.Y), snap(p.Z));
                    var b = (snap(q.X), snap(q.Y), snap(q.Z));
                    var key = Compare(a, b) <= 0 ? (a, b) : (b, a);
                    keys[t * 3 + e] = key;
                    if (!edgeFaces.TryGetValue(key, out var list))
                    {
                        edgeFaces[key] = list = new List<int>();
                    }
                    list.Add(t);
                }
            }
            var sharp = new bool[count * 3];
            for (int i = 0; i < sharp.Length; ++i)
            {
                int t = i / 3;
                List<int> faces = edgeFaces[keys[i]];
                sharp[i] = faces.Count < 2 || faces.Any(o => o != t && faceNormals[o] * faceNormals[t] < cosLimit);
            }
            return sharp;
        }

        private static int Compare((float, float, float) a, (float, float, float) b)
        {
            int c = a.Item1.CompareTo(b.Item1);
            if (c == 0)
            {
                c = a.Item2.CompareTo(b.Item2);
            }
            return c != 0 ? c : a.Item3.CompareTo(b.Item3);
        }
    }
}
