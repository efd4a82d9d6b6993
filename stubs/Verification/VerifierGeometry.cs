// Stand-in for the maker's material-removal (verification) engine: mesh helpers the stand-in engine works with (boxes, connected chunks, closest points, mesh streams).
using System;
using System.Collections.Generic;
using System.IO;

namespace MeldeRix
{
    internal static class VerifierGeometry
    {
        /// <summary>A closed box of 8 points and 12 outward-facing triangles.</summary>
        public static Meshf CreateBox(BoundingBoxf box, Unit units)
        {
            var mesh = new Meshf(units);
            Vectorf l = box.LowerLeft;
            Vectorf u = box.UpperRight;
            for (int i = 0; i < 8; ++i)
            {
                mesh.AddPoint(new Vectorf((i & 1) == 0 ? l.X : u.X, (i & 2) == 0 ? l.Y : u.Y, (i & 4) == 0 ? l.Z : u.Z));
            }
            int[,] faces =
            {
                { 0, 2, 3, 1 }, // z min
                { 4, 5, 7, 6 }, // z max
                { 0, 1, 5, 4 }, // y min
                { 2, 6, 7, 3 }, // y max
                { 0, 4, 6, 2 }, // x min
                { 1, 3, 7, 5 }, // x max
            };
            for (int f = 0; f < 6; ++f)
            {
                mesh.AddTriangle(faces[f, 0], faces[f, 1], faces[f, 2]);
                mesh.AddTriangle(faces[f, 0], faces[f, 2], faces[f, 3]);
            }
            return mesh;
        }

        /// <summary>
        /// Splits a mesh into its connected parts. Points at the same position count as one, so
        /// meshes read from STL (three points per triangle) split correctly.
        /// </summary>
        public static List<Meshf> SplitConnected(BaseReadonlyMeshf mesh)
        {
            var welded = new Dictionary<(float, float, float), int>();
            var pointIds = new int[mesh.PointCount];
            for (int i = 0; i < mesh.PointCount; ++i)
            {
                Vectorf p = mesh.Points[i];
                var key = (p.X, p.Y, p.Z);
                if (!welded.TryGetValue(key, out int id))
                {
                    id = welded.Count;
                    welded.Add(key, id);
                }
                pointIds[i] = id;
            }

            var parent = new int[welded.Count];
            for (int i = 0; i < parent.Length; ++i)
            {
                parent[i] = i;
            }
            foreach (MeshTriangle t in mesh.Triangles)
            {
                Union(parent, pointIds[t.Idx1], pointIds[t.Idx2]);
                Union(parent, pointIds[t.Idx1], pointIds[t.Idx3]);
            }

            var parts = new List<Meshf>();
            var partByRoot = new Dictionary<int, (Meshf Mesh, Dictionary<int, int> Map)>();
            foreach (MeshTriangle t in mesh.Triangles)
            {
                int root = Find(parent, pointIds[t.Idx1]);
                if (!partByRoot.TryGetValue(root, out var part))
                {
                    part = (new Meshf(mesh.Units), new Dictionary<int, int>());
                    partByRoot.Add(root, part);
                    parts.Add(part.Mesh);
                }
                part.Mesh.AddTriangle(MapPoint(mesh, part, t.Idx1), MapPoint(mesh, part, t.Idx2), MapPoint(mesh, part, t.Idx3));
            }
            return parts;
        }

        /// <summary>The point of triangle abc closest to p (regions of the triangle's Voronoi diagram).</summary>
        public static Vectorf ClosestPointOnTriangle(Vectorf p, Vectorf a, Vectorf b, Vectorf c)
        {
            Vectorf ab = b - a;
            Vectorf ac = c - a;
            Vectorf ap = p - a;
            float d1 = ab * ap;
            float d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0)
            {
                return new Vectorf(a);
            }

            Vectorf bp = p - b;
            float d3 = ab * bp;
            float d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3)
            {
                return new Vectorf(b);
            }

            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                return a + ab * (d1 / (d1 - d3));
            }

            Vectorf cp = p - c;
            float d5 = ab * cp;
            float d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6)
            {
                return new Vectorf(c);
            }

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                return a + ac * (d2 / (d2 - d6));
            }

            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            }

            float denom = 1.0f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// The closest point of the mesh to p and the triangle it lies on; returns the squared
        /// distance, or +infinity for a mesh without triangles.
        /// </summary>
        public static float ClosestPoint(BaseReadonlyMeshf mesh, Vectorf p, out Vectorf closest, out int triangle)
        {
            float best = float.PositiveInfinity;
            closest = null;
            triangle = -1;
            for (int i = 0; i < mesh.TriangleCount; ++i)
            {
                MeshTriangle t = mesh.Triangles[i];
                Vectorf q = ClosestPointOnTriangle(p, mesh.Points[t.Idx1], mesh.Points[t.Idx2], mesh.Points[t.Idx3]);
                float d = (q - p).LengthSq;
                if (d < best)
                {
                    best = d;
                    closest = q;
                    triangle = i;
                }
            }
            return best;
        }

        /// <summary>The box around the mesh points after the frame moved them.</summary>
        public static BoundingBoxf TransformedBox(BaseReadonlyMeshf mesh, Frame frame)
        {
            var box = new BoundingBoxf();
            foreach (Vectorf p in mesh.Points)
            {
                box.Union(frame == null ? p : frame.Transform(p));
            }
            return box;
        }

        /// <summary>True if the boxes overlap or are at most margin apart on every axis.</summary>
        public static bool Overlap(BoundingBoxf a, BoundingBoxf b, float margin)
        {
            return !a.IsEmpty && !b.IsEmpty && Gap(a, b) <= margin;
        }

        /// <summary>
        /// How far apart the boxes are on the axis that separates them most; negative when they
        /// overlap, 0 when they touch.
        /// </summary>
        public static float Gap(BoundingBoxf a, BoundingBoxf b)
        {
            float x = System.Math.Max(b.LowerLeft.X - a.UpperRight.X, a.LowerLeft.X - b.UpperRight.X);
            float y = System.Math.Max(b.LowerLeft.Y - a.UpperRight.Y, a.LowerLeft.Y - b.UpperRight.Y);
            float z = System.Math.Max(b.LowerLeft.Z - a.UpperRight.Z, a.LowerLeft.Z - b.UpperRight.Z);
            return System.Math.Max(x, System.Math.Max(y, z));
        }

        public static void WriteMesh(BinaryWriter writer, BaseReadonlyMeshf mesh)
        {
            writer.Write((int)mesh.Units);
            writer.Write(mesh.PointCount);
            foreach (Vectorf p in mesh.Points)
            {
                writer.Write(p.X);
                writer.Write(p.Y);
                writer.Write(p.Z);
            }
            writer.Write(mesh.TriangleCount);
            foreach (MeshTriangle t in mesh.Triangles)
            {
                writer.Write(t.Idx1);
                writer.Write(t.Idx2);
                writer.Write(t.Idx3);
            }
        }

        public static Meshf ReadMesh(BinaryReader reader)
        {
            var mesh = new Meshf((Unit)reader.ReadInt32());
            int pointCount = reader.ReadInt32();
            for (int i = 0; i < pointCount; ++i)
            {
                mesh.AddPoint(new Vectorf(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
            }
            int triangleCount = reader.ReadInt32();
            for (int i = 0; i < triangleCount; ++i)
            {
                mesh.AddTriangle(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
            }
            return mesh;
        }

        private static int MapPoint(BaseReadonlyMeshf source, (Meshf Mesh, Dictionary<int, int> Map) part, int index)
        {
            if (!part.Map.TryGetValue(index, out int mapped))
            {
                mapped = part.Mesh.AddPoint(source.Points[index]);
                part.Map.Add(index, mapped);
            }
            return mapped;
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a);
            int rb = Find(parent, b);
            if (ra != rb)
            {
                parent[ra] = rb;
            }
        }
    }
}
