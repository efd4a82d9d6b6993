// Stand-in for the maker's tool-model library (part geometry): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// One part of a tool in tool coordinates (Z up from the tip): either a half-profile of
    /// (radius, z) points revolved around Z, or a closed (x, z) polygon extruded along Y by a
    /// thickness centred on y = 0.
    /// </summary>
    internal sealed class ToolPart
    {
        private readonly List<Point2d<double>> profile;
        private readonly double thickness;

        private ToolPart(ToolPartFlags kind, List<Point2d<double>> profile, bool revolved, double thickness)
        {
            Kind = kind;
            this.profile = profile;
            IsRevolved = revolved;
            this.thickness = thickness;
            MinZ = profile.Min(p => p.Y);
            MaxZ = profile.Max(p => p.Y);
        }

        public ToolPartFlags Kind { get; }

        public bool IsRevolved { get; }

        public double MinZ { get; }

        public double MaxZ { get; }

        public double Length => MaxZ - MinZ;

        /// <summary>Largest distance from the Z axis of a revolved part (0 for an extruded one).</summary>
        public double MaxRadius => IsRevolved ? profile.Max(p => System.Math.Abs(p.X)) : 0;

        /// <summary>The part's cutting width: the diameter, or for an extruded part the smaller of its X extent and thickness.</summary>
        public double Width => IsRevolved ? 2 * MaxRadius : System.Math.Min(profile.Max(p => p.X) - profile.Min(p => p.X), thickness);

        /// <summary>A revolved part from (radius, z) points, bottom to top; null when it has no extent.</summary>
        public static ToolPart Revolved(ToolPartFlags kind, IEnumerable<Point2d<double>> radiusZ)
        {
            var points = radiusZ.Select(p => new Point2d<double>(p.X, p.Y)).ToList();
            if (points.Count < 2 || points.All(p => p.X == 0) || points.Max(p => p.Y) <= points.Min(p => p.Y))
            {
                return null;
            }
            return new ToolPart(kind, points, true, 0);
        }

        /// <summary>A cylinder of the radius from z0 to z1; null when it has no extent.</summary>
        public static ToolPart Cylinder(ToolPartFlags kind, double radius, double z0, double z1)
        {
            return Revolved(kind, new[] { new Point2d<double>(radius, z0), new Point2d<double>(radius, z1) });
        }

        /// <summary>An extruded part from a closed (x, z) polygon; null when it has no area or thickness.</summary>
        public static ToolPart Extruded(ToolPartFlags kind, IEnumerable<Point2d<double>> xz, double thickness)
        {
            var points = xz.Select(p => new Point2d<double>(p.X, p.Y)).ToList();
            if (points.Count > 1 && points[0].X == points[points.Count - 1].X && points[0].Y == points[points.Count - 1].Y)
            {
                points.RemoveAt(points.Count - 1);
            }
            double area = SignedArea(points);
            if (points.Count < 3 || area == 0 || thickness <= 0)
            {
                return null;
            }
            if (area < 0)
            {
                points.Reverse();
            }
            return new ToolPart(kind, points, false, thickness);
        }

        public BoundingBoxd BoundingBox
        {
            get
            {
                if (IsRevolved)
                {
                    double r = MaxRadius;
                    return new BoundingBoxd(new Vectord(-r, -r, MinZ), new Vectord(r, r, MaxZ));
                }
                double h = thickness / 2;
                return new BoundingBoxd(new Vectord(profile.Min(p => p.X), -h, MinZ), new Vectord(profile.Max(p => p.X), h, MaxZ));
            }
        }

        /// <summary>
        /// The closed triangle mesh of the part, with outward facing triangles. Round parts get
        /// as many slices as keep the chord sag within the tolerance.
        /// </summary>
        public Meshf CreateMesh(Unit units, double tolerance)
        {
            return IsRevolved ? CreateRevolvedMesh(units, tolerance) : CreateExtrudedMesh(units);
        }

        /// <summary>Slices around a circle of the radius so that the chord sag stays within the tolerance.</summary>
        public static int SlicesFor(double radius, double tolerance)
        {
            if (tolerance <= 0 || radius <= 0)
            {
                return 36;
            }
            if (tolerance >= radius)
            {
                return 8;
            }
            int n = (int)System.Math.Ceiling(System.Math.PI / System.Math.Acos(1 - tolerance / radius));
            return System.Math.Max(8, System.Math.Min(n, 180));
        }

        private Meshf CreateRevolvedMesh(Unit units, double tolerance)
        {
            // Meshf.CreateRevolved takes (along axis, radius) points; fed from top to bottom the
            // triangles face outwards, and the caps close the ends to the axis.
            var polyline = new Polyline2df();
            for (int i = profile.Count - 1; i >= 0; --i)
            {
                polyline.AddPoint((float)profile[i].Y, (float)System.Math.Abs(profile[i].X));
            }
            return Meshf.CreateRevolved(units, polyline, SlicesFor(MaxRadius, tolerance), Axis.Z, true);
        }

        private Meshf CreateExtrudedMesh(Unit units)
        {
            var mesh = new Meshf(units);
            float h = (float)(thickness / 2);
            int n = profile.Count;
            var front = new int[n];
            var back = new int[n];
            for (int i = 0; i < n; ++i)
            {
                front[i] = mesh.AddPoint(new Vectorf((float)profile[i].X, -h, (float)profile[i].Y));
                back[i] = mesh.AddPoint(new Vectorf((float)profile[i].X, h, (float)profile[i].Y));
            }
            // A counter-clockwise (x, z) triangle faces -Y, so it closes the front side as is and
            // the back side reversed.
            foreach (int[] t in Triangulate(profile))
            {
                mesh.AddTriangle(front[t[0]], front[t[1]], front[t[2]]);
                mesh.AddTriangle(back[t[0]], back[t[2]], back[t[1]]);
            }
            for (int i = 0; i < n; ++i)
            {
                int j = (i + 1) % n;
                mesh.AddTriangle(front[i], back[i], back[j]);
                mesh.AddTriangle(front[i], back[j], front[j]);
            }
            return mesh;
        }

        private static double SignedArea(IList<Point2d<double>> polygon)
        {
            double sum = 0;
            for (int i = 0; i < polygon.Count; ++i)
            {
                Point2d<double> a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum / 2;
        }

        private static double Cross(Point2d<double> a, Point2d<double> b, Point2d<double> c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>Ear clipping of a simple counter-clockwise polygon; collinear corners are dropped.</summary>
        private static List<int[]> Triangulate(IList<Point2d<double>> polygon)
        {
            var result = new List<int[]>();
            var remaining = Enumerable.Range(0, polygon.Count).ToList();
            while (remaining.Count > 3)
            {
                bool clipped = false;
                for (int i = 0; i < remaining.Count && !clipped; ++i)
                {
                    int a = remaining[(i + remaining.Count - 1) % remaining.Count];
                    int b = remaining[i];
                    int c = remaining[(i + 1) % remaining.Count];
                    double cross = Cross(polygon[a], polygon[b], polygon[c]);
                    if (cross == 0)
                    {
                        remaining.RemoveAt(i);
                        clipped = true;
                    }
                    else if (cross > 0 && !remaining.Any(p => p != a && p != b && p != c && Inside(polygon[p], polygon[a], polygon[b], polygon[c])))
                    {
                        result.Add(new[] { a, b, c });
                        remaining.RemoveAt(i);
                        clipped = true;
                    }
                }
                if (!clipped)
                {
                    // Not a simple polygon: close what is left as a fan.
                    for (int i = 1; i + 1 < remaining.Count; ++i)
                    {
                        result.Add(new[] { remaining[0], remaining[i], remaining[i + 1] });
                    }
                    return result;
                }
            }
            if (remaining.Count == 3 && Cross(polygon[remaining[0]], polygon[remaining[1]], polygon[remaining[2]]) != 0)
            {
                result.Add(remaining.ToArray());
            }
            return result;
        }

        private static bool Inside(Point2d<double> p, Point2d<double> a, Point2d<double> b, Point2d<double> c)
        {
            return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
        }
    }

    /// <summary>Reading, writing and placing the revolved (radius, height) profiles of holders and arbors.</summary>
    internal static class ToolComponentProfile
    {
        /// <summary>Factor from lengths in one unit to lengths in another.</summary>
        public static double UnitFactor(Unit from, Unit to)
        {
            if (from == to)
            {
                return 1;
            }
            return from == Unit.INCH ? 25.4 : 1 / 25.4;
        }

        /// <summary>
        /// The profile as a part in tool units, moved along Z so that its lowest point sits at
        /// baseZ; null for an empty profile.
        /// </summary>
        public static ToolPart CreatePart(ToolPartFlags kind, IReadOnlyList<Point2d<double>> profile, Unit profileUnits, Unit toolUnits, double baseZ)
        {
            if (profile.Count == 0)
            {
                return null;
            }
            double f = UnitFactor(profileUnits, toolUnits);
            double dz = baseZ - profile.Min(p => p.Y) * f;
            return ToolPart.Revolved(kind, profile.Select(p => new Point2d<double>(p.X * f, p.Y * f + dz)));
        }

        public static void Write(BinaryWriter writer, Unit units, IReadOnlyList<Point2d<double>> profile)
        {
            writer.Write((int)units);
            WritePoints(writer, profile);
        }

        public static void WritePoints(BinaryWriter writer, IReadOnlyList<Point2d<double>> points)
        {
            writer.Write(points.Count);
            foreach (Point2d<double> p in points)
            {
                writer.Write(p.X);
                writer.Write(p.Y);
            }
        }

        public static Point2d<double>[] ReadPoints(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
            {
                throw new InvalidDataException("Negative point count in a tool stream.");
            }
            var points = new Point2d<double>[count];
            for (int i = 0; i < count; ++i)
            {
                points[i] = new Point2d<double>(reader.ReadDouble(), reader.ReadDouble());
            }
            return points;
        }
    }
}
