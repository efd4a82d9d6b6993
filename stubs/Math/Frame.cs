// Stand-in for the maker's math library (rotations, frames and cut interpolators): small working replacement written from the project's calls.
using System;

namespace MeldeRix
{
    /// <summary>A unit quaternion describing a rotation.</summary>
    [Serializable]
    public class Quaternion
    {
        private Quaternion(float w, float x, float y, float z)
        {
            double len = Math.Sqrt(w * w + x * x + y * y + z * z);
            if (len == 0)
            {
                W = 1;
                return;
            }
            W = (float)(w / len);
            X = (float)(x / len);
            Y = (float)(y / len);
            Z = (float)(z / len);
        }

        /// <summary>The rotation by the angle in degrees around the axis (right-handed).</summary>
        public Quaternion(float angleDegrees, Vectorf axis)
        {
            Vectorf a = axis.Normalized();
            double half = angleDegrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            W = (float)Math.Cos(half);
            X = a.X * s;
            Y = a.Y * s;
            Z = a.Z * s;
        }

        private float W { get; }
        private float X { get; }
        private float Y { get; }
        private float Z { get; }

        /// <summary>The rotation angle in degrees, 0 to 360.</summary>
        public float AngleDegrees => (float)(2 * Math.Acos(Math.Max(-1.0, Math.Min(1.0, W))) * 180.0 / Math.PI);

        /// <summary>The rotation turning direction <paramref name="from"/> onto <paramref name="to"/>.</summary>
        internal static Quaternion FromTo(Vectorf from, Vectorf to)
        {
            Vectorf a = from.Normalized();
            Vectorf b = to.Normalized();
            float cos = a * b;
            if (cos < -0.999999f)
            {
                Vectorf axis = a % (Math.Abs(a.X) < 0.9f ? Vectorf.UnitX : Vectorf.UnitY);
                return new Quaternion(180, axis);
            }
            Vectorf c = a % b;
            return new Quaternion(1 + cos, c.X, c.Y, c.Z);
        }

        /// <summary>The rotation of the upper 3x3 block of the matrix (assumed orthonormal).</summary>
        internal static Quaternion FromMatrix(TransformationMatrixManaged m)
        {
            double trace = m[0, 0] + m[1, 1] + m[2, 2];
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1) * 2;
                return new Quaternion((float)(0.25 * s), (float)((m[2, 1] - m[1, 2]) / s), (float)((m[0, 2] - m[2, 0]) / s), (float)((m[1, 0] - m[0, 1]) / s));
            }
            if (m[0, 0] > m[1, 1] && m[0, 0] > m[2, 2])
            {
                double s = Math.Sqrt(1 + m[0, 0] - m[1, 1] - m[2, 2]) * 2;
                return new Quaternion((float)((m[2, 1] - m[1, 2]) / s), (float)(0.25 * s), (float)((m[0, 1] + m[1, 0]) / s), (float)((m[0, 2] + m[2, 0]) / s));
            }
            if (m[1, 1] > m[2, 2])
            {
                double s = Math.Sqrt(1 + m[1, 1] - m[0, 0] - m[2, 2]) * 2;
                return new Quaternion((float)((m[0, 2] - m[2, 0]) / s), (float)((m[0, 1] + m[1, 0]) / s), (float)(0.25 * s), (float)((m[1, 2] + m[2, 1]) / s));
            }
            double t = Math.Sqrt(1 + m[2, 2] - m[0, 0] - m[1, 1]) * 2;
            return new Quaternion((float)((m[1, 0] - m[0, 1]) / t), (float)((m[0, 2] + m[2, 0]) / t), (float)((m[1, 2] + m[2, 1]) / t), (float)(0.25 * t));
        }

        /// <summary>Spherical interpolation from a (factor 0) to b (factor 1) along the shorter arc.</summary>
        internal static Quaternion Slerp(Quaternion a, Quaternion b, float factor)
        {
            double dot = a.W * b.W + a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            float sign = 1;
            if (dot < 0)
            {
                dot = -dot;
                sign = -1;
            }
            double wa, wb;
            if (dot > 0.9995)
            {
                wa = 1 - factor;
                wb = factor;
            }
            else
            {
                double theta = Math.Acos(dot);
                double sin = Math.Sin(theta);
                wa = Math.Sin((1 - factor) * theta) / sin;
                wb = Math.Sin(factor * theta) / sin;
            }
            wb *= sign;
            return new Quaternion(
                (float)(wa * a.W + wb * b.W), (float)(wa * a.X + wb * b.X),
                (float)(wa * a.Y + wb * b.Y), (float)(wa * a.Z + wb * b.Z));
        }

        /// <summary>The rotation b followed by a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W);
        }

        /// <summary>The vector rotated.</summary>
        public static Vectorf operator *(Quaternion q, Vectorf v)
        {
            // v' = v + 2w (u x v) + 2 u x (u x v), with u the vector part.
            var u = new Vectorf(q.X, q.Y, q.Z);
            Vectorf t = (u % v) * 2;
            return v + t * q.W + u % t;
        }

        public override string ToString()
        {
            return $"({W}, {X}, {Y}, {Z})";
        }
    }

    /// <summary>A position and an orientation that callers only read.</summary>
    [Serializable]
    public abstract class ReadOnlyFrameManaged
    {
        protected ReadOnlyFrameManaged(Vectorf position, Quaternion orientation)
        {
            Position = new Vectorf(position);
            Orientation = orientation;
        }

        public Vectorf Position { get; }

        public Quaternion Orientation { get; }

        /// <summary>The tool axis: the frame's Z direction.</summary>
        public Vectorf GetAxis()
        {
            return Orientation * Vectorf.UnitZ;
        }

        /// <summary>The vector turned by the orientation (no translation).</summary>
        public Vectorf Rotate(Vectorf v)
        {
            return Orientation * v;
        }

        /// <summary>The point placed in the frame: rotated, then moved by the position.</summary>
        public Vectorf Transform(Vectorf p)
        {
            return Orientation * p + Position;
        }

        public override string ToString()
        {
            return $"Frame[{Position} {Orientation}]";
        }
    }

    /// <summary>A tool or object placement: a position and a rotation.</summary>
    [Serializable]
    public class Frame : ReadOnlyFrameManaged
    {
        public Frame(Vectorf position, Quaternion orientation) : base(position, orientation)
        {
        }

        /// <summary>The placement of a rigid matrix (its rotation block and translation).</summary>
        public Frame(TransformationMatrix matrix) : this((TransformationMatrixManaged)matrix)
        {
        }

        private Frame(TransformationMatrixManaged m)
            : base(new Vectorf(m[0, 3], m[1, 3], m[2, 3]), Quaternion.FromMatrix(m))
        {
        }
    }

    /// <summary>Interpolates a straight cut: position linearly, orientation spherically.</summary>
    public class LinearCutInterpolator
    {
        private readonly Frame from;
        private readonly Frame to;

        public LinearCutInterpolator(Frame from, Frame to)
        {
            this.from = from;
            this.to = to;
        }

        /// <summary>The frame at the factor, 0 giving the start and 1 the end.</summary>
        public Frame GetFrame(float factor)
        {
            return new Frame(from.Position + (to.Position - from.Position) * factor, Quaternion.Slerp(from.Orientation, to.Orientation, factor));
        }
    }

    /// <summary>
    /// Interpolates a circular sweep: the start frame turned about the axis through the center,
    /// with the radius and the height along the axis changing linearly.
    /// </summary>
    public class ArcSweepInterpolator
    {
        private readonly Frame from;
        private readonly float sweepAngle;
        private readonly Vectorf center;
        private readonly Vectorf normal;
        private readonly float heightChange;
        private readonly float radiusChange;

        /// <param name="from">The frame at the start of the arc.</param>
        /// <param name="sweepAngle">The swept angle in degrees, around the normal.</param>
        /// <param name="center">A point on the arc's axis.</param>
        /// <param name="normal">The arc's axis direction.</param>
        /// <param name="heightChange">The move along the axis over the whole sweep.</param>
        /// <param name="radiusChange">The change of radius over the whole sweep.</param>
        public ArcSweepInterpolator(Frame from, float sweepAngle, Vectorf center, Vectorf normal, float heightChange, float radiusChange)
        {
            this.from = from;
            this.sweepAngle = sweepAngle;
            this.center = center;
            this.normal = normal.LengthSq > 0 ? normal.Normalized() : Vectorf.UnitZ;
            this.heightChange = heightChange;
            this.radiusChange = radiusChange;
        }

        public Frame GetFrame(float factor)
        {
            Vectorf toStart = from.Position - center;
            Vectorf axial = normal * (toStart * normal);
            Vectorf radial = toStart - axial;
            float radius = radial.Length;
            if (radius > 0)
            {
                radial = radial * ((radius + radiusChange * factor) / radius);
            }
            var rotation = new Quaternion(sweepAngle * factor, normal);
            Vectorf position = center + axial + normal * (heightChange * factor) + rotation * radial;
            return new Frame(position, rotation * from.Orientation);
        }
    }
}
