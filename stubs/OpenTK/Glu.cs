// Stand-in for the GLU quadrics of OpenTK 1.x (OpenTK.Graphics.Glu, gone from OpenTK 2.0): plain
// stand-in written from the project's calls. Draws spheres and cylinders with immediate-mode GL.
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;

namespace OpenTK.Graphics
{
    /// <summary>
    /// Keeps each quadric's settings in a static dictionary keyed by counter-made handles, under a
    /// lock, and draws spheres and cylinders in immediate mode with one GL.Begin/End pair per
    /// stack, in the primitive the quadric's draw style picks.
    /// </summary>
    public enum QuadricDrawStyle
    {
        Point = 100010,
        Line = 100011,
        Fill = 100012,
        Silhouette = 100013
    }

    public enum QuadricOrientation
    {
        Outside = 100020,
        Inside = 100021
    }

    public enum QuadricNormal
    {
        /// <summary>
        /// GLU's Flat normal setting has no value here, so a quadric gets only smooth normals or
        /// none.
        /// </summary>
        None = 100002,
        Smooth = 100000
    }

    public static class Glu
    {
        private class Quadric
        {
            public QuadricDrawStyle DrawStyle = OpenTK.Graphics.QuadricDrawStyle.Fill;
            public QuadricOrientation Orientation = OpenTK.Graphics.QuadricOrientation.Outside;
            public QuadricNormal Normal = OpenTK.Graphics.QuadricNormal.Smooth;
        }

        private static readonly Dictionary<IntPtr, Quadric> quadrics = new Dictionary<IntPtr, Quadric>();
        private static int nextId = 1;

        public static IntPtr NewQuadric()
        {
            lock (quadrics)
            {
                var handle = new IntPtr(nextId++);
                quadrics[handle] = new Quadric();
                return handle;
            }
        }

        public static void DeleteQuadric(IntPtr quadric)
        {
            lock (quadrics)
            {
                quadrics.Remove(quadric);
            }
        }

        public static void QuadricDrawStyle(IntPtr quadric, QuadricDrawStyle drawStyle)
        {
            Get(quadric).DrawStyle = drawStyle;
        }

        public static void QuadricOrientation(IntPtr quadric, QuadricOrientation orientation)
        {
            Get(quadric).Orientation = orientation;
        }

        public static void QuadricNormal(IntPtr quadric, QuadricNormal normal)
        {
            Get(quadric).Normal = normal;
        }

        /// <summary>
        /// A sphere around the origin, with its poles on the z axis.
        /// </summary>
        public static void Sphere(IntPtr quadric, double radius, int slices, int stacks)
        {
            Quadric q = Get(quadric);
            float sign = q.Orientation == OpenTK.Graphics.QuadricOrientation.Inside ? -1f : 1f;
            for (int i = 0; i < stacks; i++)
            {
                double phi0 = System.Math.PI * i / stacks;
                double phi1 = System.Math.PI * (i + 1) / stacks;
                Begin(q, PrimitiveType.QuadStrip);
                for (int j = 0; j <= slices; j++)
                {
                    double theta = 2 * System.Math.PI * j / slices;
                    SphereVertex(q, radius, phi0, theta, sign);
                    SphereVertex(q, radius, phi1, theta, sign);
                }
                GL.End();
            }
        }

        /// <summary>
        /// A cylinder or cone along the z axis from z = 0 (base radius) to z = height (top radius).
        /// </summary>
        public static void Cylinder(IntPtr quadric, double baseRadius, double topRadius, double height, int slices, int stacks)
        {
            Quadric q = Get(quadric);
            float sign = q.Orientation == OpenTK.Graphics.QuadricOrientation.Inside ? -1f : 1f;
            // The side normal tilts by the slope of the cone.
            double slope = (baseRadius - topRadius) / height;
            double normalLength = System.Math.Sqrt(1 + slope * slope);
            for (int i = 0; i < stacks; i++)
            {
                double z0 = height * i / stacks;
                double z1 = height * (i + 1) / stacks;
                double r0 = baseRadius + (topRadius - baseRadius) * i / stacks;
                double r1 = baseRadius + (topRadius - baseRadius) * (i + 1) / stacks;
                Begin(q, PrimitiveType.QuadStrip);
                for (int j = 0; j <= slices; j++)
                {
                    double theta = 2 * System.Math.PI * j / slices;
                    double x = System.Math.Cos(theta);
                    double y = System.Math.Sin(theta);
                    if (q.Normal != OpenTK.Graphics.QuadricNormal.None)
                    {
                        GL.Normal3(sign * x / normalLength, sign * y / normalLength, sign * slope / normalLength);
                    }
                    GL.Vertex3(r0 * x, r0 * y, z0);
                    GL.Vertex3(r1 * x, r1 * y, z1);
                }
                GL.End();
            }
        }

        private static void SphereVertex(Quadric q, double radius, double phi, double theta, float sign)
        {
            double x = System.Math.Sin(phi) * System.Math.Cos(theta);
            double y = System.Math.Sin(phi) * System.Math.Sin(theta);
            double z = System.Math.Cos(phi);
            if (q.Normal != OpenTK.Graphics.QuadricNormal.None)
            {
                GL.Normal3(sign * x, sign * y, sign * z);
            }
            GL.Vertex3(radius * x, radius * y, radius * z);
        }

        private static void Begin(Quadric q, PrimitiveType fillType)
        {
            switch (q.DrawStyle)
            {
                case OpenTK.Graphics.QuadricDrawStyle.Point:
                    GL.Begin(PrimitiveType.Points);
                    break;
                case OpenTK.Graphics.QuadricDrawStyle.Line:
                // Line and Silhouette both draw each stack as one zigzag line strip through its
                // strip vertices in this stub, whereas GLU draws a wireframe of rings and slice
                // lines for Line and only the outline edges for Silhouette.
                case OpenTK.Graphics.QuadricDrawStyle.Silhouette:
                    GL.Begin(PrimitiveType.LineStrip);
                    break;
                default:
                    GL.Begin(fillType);
                    break;
            }
        }

        private static Quadric Get(IntPtr quadric)
        {
            lock (quadrics)
            {
                Quadric q;
                if (!quadrics.TryGetValue(quadric, out q))
                {
                    throw new ArgumentException("Unknown quadric.", "quadric");
                }
                return q;
            }
        }
    }
}
