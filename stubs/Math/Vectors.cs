// Stand-in for the maker's math library (vectors): small working replacement written from the project's calls.
using System;
using System.Runtime.Serialization;

namespace MeldeRix
{
    /// <summary>A 3D float vector; a reference type whose in-place methods change it.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class Vectorf : Point3d<float>
    {
        public Vectorf()
        {
        }

        public Vectorf(float x, float y, float z) : base(x, y, z)
        {
        }

        public Vectorf(Point3d<float> src) : base(src.X, src.Y, src.Z)
        {
        }

        public Vectorf(Point3d<double> src) : base((float)src.X, (float)src.Y, (float)src.Z)
        {
        }

        public static Vectorf NaN => new Vectorf(float.NaN, float.NaN, float.NaN);
        public static Vectorf UnitX => new Vectorf(1, 0, 0);
        public static Vectorf UnitY => new Vectorf(0, 1, 0);
        public static Vectorf UnitZ => new Vectorf(0, 0, 1);

        public float Length => (float)System.Math.Sqrt(LengthSq);

        public float LengthSq => X * X + Y * Y + Z * Z;

        /// <summary>Moves this point by the matrix, in place.</summary>
        public Vectorf TransformPoint(TransformationMatrixManaged matrix)
        {
            Vectorf p = TransformationMatrixManaged.TransformPoint(matrix, this);
            X = p.X;
            Y = p.Y;
            Z = p.Z;
            return this;
        }

        /// <summary>This point moved by the matrix, as a new vector.</summary>
        public Vectorf TransformedPoint(TransformationMatrixManaged matrix)
        {
            return TransformationMatrixManaged.TransformPoint(matrix, this);
        }

        /// <summary>This direction turned by the matrix (no translation), as a new vector.</summary>
        public Vectorf TransformedVector(TransformationMatrixManaged matrix)
        {
            return matrix.TransformVector(this);
        }

        /// <summary>Scales this vector to length 1 (a zero vector stays zero).</summary>
        public Vectorf Normalize()
        {
            float len = Length;
            if (len > 0)
            {
                X /= len;
                Y /= len;
                Z /= len;
            }
            return this;
        }

        public Vectorf Normalized()
        {
            return new Vectorf(this).Normalize();
        }

        public Vectorf MultiplyThis(float factor)
        {
            X *= factor;
            Y *= factor;
            Z *= factor;
            return this;
        }

        public Vectorf AddThis(Point3d<float> v)
        {
            X += v.X;
            Y += v.Y;
            Z += v.Z;
            return this;
        }

        public static Vectorf CrossProduct(Vectorf a, Vectorf b)
        {
            return new Vectorf(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vectorf operator +(Vectorf a, Vectorf b) => new Vectorf(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vectorf operator -(Vectorf a, Vectorf b) => new Vectorf(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vectorf operator -(Vectorf a) => new Vectorf(-a.X, -a.Y, -a.Z);
        public static Vectorf operator *(Vectorf a, float f) => new Vectorf(a.X * f, a.Y * f, a.Z * f);
        public static Vectorf operator *(float f, Vectorf a) => new Vectorf(a.X * f, a.Y * f, a.Z * f);
        public static Vectorf operator /(Vectorf a, float f) => new Vectorf(a.X / f, a.Y / f, a.Z / f);

        /// <summary>Dot product.</summary>
        public static float operator *(Vectorf a, Vectorf b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>Cross product.</summary>
        public static Vectorf operator %(Vectorf a, Vectorf b) => CrossProduct(a, b);

        /// <summary>Length.</summary>
        public static float operator ~(Vectorf a) => a.Length;
    }

    /// <summary>A 3D double vector.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class Vectord : Point3d<double>
    {
        public Vectord()
        {
        }

        public Vectord(double x, double y, double z) : base(x, y, z)
        {
        }

        public Vectord(Point3d<double> src) : base(src.X, src.Y, src.Z)
        {
        }

        public Vectord(Point3d<float> src) : base(src.X, src.Y, src.Z)
        {
        }

        public double Length => System.Math.Sqrt(LengthSq);

        public double LengthSq => X * X + Y * Y + Z * Z;

        public Vectord Normalize()
        {
            double len = Length;
            if (len > 0)
            {
                X /= len;
                Y /= len;
                Z /= len;
            }
            return this;
        }

        public Vectord Normalized()
        {
            return new Vectord(this).Normalize();
        }

        public static Vectord operator +(Vectord a, Vectord b) => new Vectord(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vectord operator -(Vectord a, Vectord b) => new Vectord(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vectord operator *(Vectord a, double f) => new Vectord(a.X * f, a.Y * f, a.Z * f);
        public static Vectord operator *(double f, Vectord a) => new Vectord(a.X * f, a.Y * f, a.Z * f);
        public static double operator *(Vectord a, Vectord b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vectord operator %(Vectord a, Vectord b) =>
            new Vectord(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    /// <summary>A 2D float vector.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class Vector2f : Point2d<float>
    {
        public Vector2f(float x, float y) : base(x, y)
        {
        }

        public float LengthSq => X * X + Y * Y;

        public Vector2f Normalized()
        {
            float len = (float)System.Math.Sqrt(LengthSq);
            return len > 0 ? new Vector2f(X / len, Y / len) : new Vector2f(X, Y);
        }

        /// <summary>Length.</summary>
        public static float operator ~(Vector2f a) => (float)System.Math.Sqrt(a.LengthSq);

        public static Vector2f operator +(Vector2f a, Vector2f b) => new Vector2f(a.X + b.X, a.Y + b.Y);
        public static Vector2f operator -(Vector2f a, Vector2f b) => new Vector2f(a.X - b.X, a.Y - b.Y);
        public static Vector2f operator -(Vector2f a) => new Vector2f(-a.X, -a.Y);
        public static Vector2f operator *(float f, Vector2f a) => new Vector2f(a.X * f, a.Y * f);
        public static float operator *(Vector2f a, Vector2f b) => a.X * b.X + a.Y * b.Y;
    }
}
