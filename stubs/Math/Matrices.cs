// Stand-in for the maker's math library (4x4 transformation matrices): small working replacement written from the project's calls.
using System;
using System.Linq;
using OpenTK;

namespace MeldeRix
{
    /// <summary>A 4x4 transformation matrix of float or double elements.</summary>
    public interface ITransformationMatrix<T>
    {
    }

    /// <summary>
    /// A 4x4 float transformation matrix acting on column vectors (p' = M * p), translation in
    /// column 3, stored row by row. A new matrix is the identity.
    /// </summary>
    [Serializable]
    public class TransformationMatrixManaged : ITransformationMatrix<float>
    {
        private readonly float[] data = new float[16];

        public TransformationMatrixManaged()
        {
            data[0] = data[5] = data[10] = data[15] = 1;
        }

        public TransformationMatrixManaged(TransformationMatrixManaged src)
        {
            Array.Copy(src.data, data, 16);
        }

        public TransformationMatrixManaged(float[] values)
        {
            if (values.Length != 16)
            {
                throw new ArgumentException("A transformation matrix needs 16 values.", nameof(values));
            }
            Array.Copy(values, data, 16);
        }

        public float this[int index]
        {
            get => data[index];
            set => data[index] = value;
        }

        public float this[int row, int col]
        {
            get => data[row * 4 + col];
            set => data[row * 4 + col] = value;
        }

        /// <summary>A copy of the 16 elements, row by row.</summary>
        public float[] GetData()
        {
            return (float[])data.Clone();
        }

        /// <summary>The point moved by the matrix.</summary>
        public static Vectorf TransformPoint(TransformationMatrixManaged m, Point3d<float> p)
        {
            double[] r = MatrixMath.TransformPoint(m.data.Select(x => (double)x).ToArray(), p.X, p.Y, p.Z);
            return new Vectorf((float)r[0], (float)r[1], (float)r[2]);
        }

        /// <summary>The direction turned by the matrix: the translation is not applied.</summary>
        public Vectorf TransformVector(Point3d<float> v)
        {
            return new Vectorf(
                data[0] * v.X + data[1] * v.Y + data[2] * v.Z,
                data[4] * v.X + data[5] * v.Y + data[6] * v.Z,
                data[8] * v.X + data[9] * v.Y + data[10] * v.Z);
        }

        /// <summary>The inverse matrix; throws for a singular matrix.</summary>
        public TransformationMatrixManaged Inverted()
        {
            return new TransformationMatrixManaged(MatrixMath.Invert(data.Select(x => (double)x).ToArray()).Select(x => (float)x).ToArray());
        }

        /// <summary>The inverse of an affine matrix.</summary>
        public TransformationMatrixManaged InvertedAffine()
        {
            return Inverted();
        }

        /// <summary>The matrix as OpenTK stores it for GL (column-major, i.e. transposed rows).</summary>
        public Matrix4 ConvertToOpenGL()
        {
            return ManagedConverters.ConvertToOpenGL(this);
        }

        public static TransformationMatrixManaged operator *(TransformationMatrixManaged a, TransformationMatrixManaged b)
        {
            return new TransformationMatrixManaged(MatrixMath.Multiply(
                a.data.Select(x => (double)x).ToArray(), b.data.Select(x => (double)x).ToArray()).Select(x => (float)x).ToArray());
        }

        /// <summary>Product with a GL matrix read back from OpenTK (e.g. the current modelview).</summary>
        public static TransformationMatrixManaged operator *(Matrix4 a, TransformationMatrixManaged b)
        {
            return ManagedConverters.Convert(ref a) * b;
        }

        public static TransformationMatrixManaged Create3dTranslation(float x, float y, float z)
        {
            var m = new TransformationMatrixManaged();
            m[0, 3] = x;
            m[1, 3] = y;
            m[2, 3] = z;
            return m;
        }

        public static TransformationMatrixManaged Create3dTranslation(Point3d<float> offset)
        {
            return Create3dTranslation(offset.X, offset.Y, offset.Z);
        }

        /// <summary>Rotation by the angle around the axis through the origin (right-handed).</summary>
        public static TransformationMatrixManaged Create3dRotation(Point3d<float> axis, float angle, AngleUnit unit)
        {
            return FromDoubles(MatrixMath.Rotation(axis.X, axis.Y, axis.Z, 0, 0, 0, angle, unit));
        }

        /// <summary>Rotation by the angle in degrees around the axis through the base point.</summary>
        public static TransformationMatrixManaged Create3dRotation(Point3d<float> axis, Point3d<float> basePoint, float angleDegrees)
        {
            return FromDoubles(MatrixMath.Rotation(axis.X, axis.Y, axis.Z, basePoint.X, basePoint.Y, basePoint.Z, angleDegrees, AngleUnit.Degree));
        }

        /// <summary>Writes into target the rotation by the angle around the axis through the center.</summary>
        public static void Create3dRotation(TransformationMatrixManaged target, Point3d<float> axis, Point3d<float> center, float angle, AngleUnit unit)
        {
            double[] m = MatrixMath.Rotation(axis.X, axis.Y, axis.Z, center.X, center.Y, center.Z, angle, unit);
            for (int i = 0; i < 16; ++i)
            {
                target.data[i] = (float)m[i];
            }
        }

        internal static TransformationMatrixManaged FromDoubles(double[] m)
        {
            return new TransformationMatrixManaged(m.Select(x => (float)x).ToArray());
        }

        public override string ToString()
        {
            return MatrixMath.Format(data.Select(x => (double)x).ToArray());
        }
    }

    /// <summary>
    /// A matrix object of the maker's native geometry layer: disposable, and converted to and
    /// from <see cref="TransformationMatrixManaged"/> by copying (both ways implicitly), so the
    /// products and transforms of the managed matrix apply to it.
    /// </summary>
    public class TransformationMatrix : IDisposable
    {
        private readonly TransformationMatrixManaged m;

        public TransformationMatrix()
        {
            m = new TransformationMatrixManaged();
        }

        public TransformationMatrix(TransformationMatrixManaged src)
        {
            m = new TransformationMatrixManaged(src);
        }

        public float this[int row, int col]
        {
            get => m[row, col];
            set => m[row, col] = value;
        }

        public void LoadIdentity()
        {
            for (int r = 0; r < 4; ++r)
            {
                for (int c = 0; c < 4; ++c)
                {
                    m[r, c] = r == c ? 1 : 0;
                }
            }
        }

        public void SetTranslationPartVector(Point3d<float> translation)
        {
            m[0, 3] = translation.X;
            m[1, 3] = translation.Y;
            m[2, 3] = translation.Z;
        }

        public TransformationMatrix Inverted()
        {
            return m.Inverted();
        }

        public static TransformationMatrix operator *(TransformationMatrix a, TransformationMatrix b)
        {
            return a.m * b.m;
        }

        /// <summary>Mixed product; given so that it is not ambiguous between the two conversions.</summary>
        public static TransformationMatrixManaged operator *(TransformationMatrix a, TransformationMatrixManaged b)
        {
            return a.m * b;
        }

        /// <summary>Rotation by the angle in degrees around the axis through the base point.</summary>
        public static TransformationMatrix Create3dRotation(Point3d<float> axis, Point3d<float> basePoint, float angleDegrees)
        {
            return TransformationMatrixManaged.Create3dRotation(axis, basePoint, angleDegrees);
        }

        /// <summary>
        /// The rotation that turns direction <paramref name="from"/> onto direction
        /// <paramref name="to"/>, pivoting about <paramref name="center"/>.
        /// </summary>
        public static TransformationMatrix Create3dRotation(Vectorf to, Vectorf from, Point3d<float> center)
        {
            Vectorf a = from.Normalized();
            Vectorf b = to.Normalized();
            Vectorf axis = a % b;
            float cos = Math.Max(-1f, Math.Min(1f, a * b));
            if (axis.LengthSq < 1e-12f)
            {
                if (cos > 0)
                {
                    return new TransformationMatrix();
                }
                // Opposite directions: half a turn around any axis normal to them.
                axis = a % (Math.Abs(a.X) < 0.9f ? Vectorf.UnitX : Vectorf.UnitY);
            }
            return TransformationMatrixManaged.FromDoubles(
                MatrixMath.Rotation(axis.X, axis.Y, axis.Z, center.X, center.Y, center.Z, Math.Acos(cos), AngleUnit.Rad));
        }

        public static TransformationMatrix Create3dTranslation(Point3d<float> offset)
        {
            return TransformationMatrixManaged.Create3dTranslation(offset);
        }

        public static implicit operator TransformationMatrixManaged(TransformationMatrix matrix)
        {
            return matrix == null ? null : new TransformationMatrixManaged(matrix.m);
        }

        public static implicit operator TransformationMatrix(TransformationMatrixManaged matrix)
        {
            return matrix == null ? null : new TransformationMatrix(matrix);
        }

        public void Dispose()
        {
        }

        public override string ToString()
        {
            return m.ToString();
        }
    }

    /// <summary>Conversions between the managed matrices and OpenTK's GL matrices.</summary>
    public static class ManagedConverters
    {
        /// <summary>
        /// OpenTK keeps a GL matrix row after row of its transpose (GL memory order), so element
        /// [row, col] of the managed matrix becomes Matrix4[col, row].
        /// </summary>
        public static Matrix4 ConvertToOpenGL(TransformationMatrixManaged m)
        {
            var result = new Matrix4();
            for (int r = 0; r < 4; ++r)
            {
                for (int c = 0; c < 4; ++c)
                {
                    result[c, r] = m[r, c];
                }
            }
            return result;
        }

        /// <summary>A matrix read from GL (16 values in GL memory order) as an OpenTK matrix.</summary>
        public static Matrix4 ConvertToOpenGL(float[] glMatrix)
        {
            var result = new Matrix4();
            for (int i = 0; i < 16; ++i)
            {
                result[i / 4, i % 4] = glMatrix[i];
            }
            return result;
        }

        /// <summary>A matrix read from GL (16 values in GL memory order) as an OpenTK matrix.</summary>
        public static Matrix4 ConvertToOpenGL(double[] glMatrix)
        {
            return ConvertToOpenGL(glMatrix.Select(x => (float)x).ToArray());
        }

        /// <summary>An OpenTK matrix as a managed matrix; the inverse of ConvertToOpenGL.</summary>
        public static TransformationMatrixManaged Convert(ref Matrix4 m)
        {
            var result = new TransformationMatrixManaged();
            for (int r = 0; r < 4; ++r)
            {
                for (int c = 0; c < 4; ++c)
                {
                    result[r, c] = m[c, r];
                }
            }
            return result;
        }
    }

    /// <summary>
    /// A 4x4 double transformation matrix, laid out like <see cref="TransformationMatrixManaged"/>.
    /// </summary>
    [Serializable]
    public class TransformationMatrixManagedD : ITransformationMatrix<double>
    {
        private readonly double[] data = new double[16];

        public TransformationMatrixManagedD()
        {
            data[0] = data[5] = data[10] = data[15] = 1;
        }

        public TransformationMatrixManagedD(double[] values)
        {
            if (values.Length != 16)
            {
                throw new ArgumentException("A transformation matrix needs 16 values.", nameof(values));
            }
            Array.Copy(values, data, 16);
        }

        public double this[int index]
        {
            get => data[index];
            set => data[index] = value;
        }

        public double this[int row, int col]
        {
            get => data[row * 4 + col];
            set => data[row * 4 + col] = value;
        }

        public double[] GetData()
        {
            return (double[])data.Clone();
        }

        /// <summary>The point moved by the matrix.</summary>
        public static Vectord TransformPoint(TransformationMatrixManagedD m, Point3d<double> p)
        {
            double[] r = MatrixMath.TransformPoint(m.data, p.X, p.Y, p.Z);
            return new Vectord(r[0], r[1], r[2]);
        }

        public override string ToString()
        {
            return MatrixMath.Format(data);
        }
    }

    /// <summary>Row-major 4x4 helpers shared by the float and double matrices.</summary>
    internal static class MatrixMath
    {
        public static double[] Multiply(double[] a, double[] b)
        {
            var result = new double[16];
            for (int r = 0; r < 4; ++r)
            {
                for (int c = 0; c < 4; ++c)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; ++k)
                    {
                        sum += a[r * 4 + k] * b[k * 4 + c];
                    }
                    result[r * 4 + c] = sum;
                }
            }
            return result;
        }

        public static double[] TransformPoint(double[] m, double px, double py, double pz)
        {
            double x = m[0] * px + m[1] * py + m[2] * pz + m[3];
            double y = m[4] * px + m[5] * py + m[6] * pz + m[7];
            double z = m[8] * px + m[9] * py + m[10] * pz + m[11];
            double w = m[12] * px + m[13] * py + m[14] * pz + m[15];
            if (w != 0 && w != 1)
            {
                x /= w;
                y /= w;
                z /= w;
            }
            return new[] { x, y, z };
        }

        /// <summary>Gauss-Jordan inversion with partial pivoting; throws for a singular matrix.</summary>
        public static double[] Invert(double[] m)
        {
            var a = (double[])m.Clone();
            var inv = new double[16];
            inv[0] = inv[5] = inv[10] = inv[15] = 1;
            for (int col = 0; col < 4; ++col)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; ++r)
                {
                    if (System.Math.Abs(a[r * 4 + col]) > System.Math.Abs(a[pivot * 4 + col]))
                    {
                        pivot = r;
                    }
                }
                if (System.Math.Abs(a[pivot * 4 + col]) < 1e-300)
                {
                    throw new InvalidOperationException("The matrix is singular and has no inverse.");
                }
                if (pivot != col)
                {
                    for (int c = 0; c < 4; ++c)
                    {
                        Swap(a, pivot * 4 + c, col * 4 + c);
                        Swap(inv, pivot * 4 + c, col * 4 + c);
                    }
                }
                double p = a[col * 4 + col];
                for (int c = 0; c < 4; ++c)
                {
                    a[col * 4 + c] /= p;
                    inv[col * 4 + c] /= p;
                }
                for (int r = 0; r < 4; ++r)
                {
                    if (r == col)
                    {
                        continue;
                    }
                    double f = a[r * 4 + col];
                    if (f == 0)
                    {
                        continue;
                    }
                    for (int c = 0; c < 4; ++c)
                    {
                        a[r * 4 + c] -= f * a[col * 4 + c];
                        inv[r * 4 + c] -= f * inv[col * 4 + c];
                    }
                }
            }
            return inv;
        }

        /// <summary>Rotation by the angle around the axis (ax, ay, az) through (cx, cy, cz).</summary>
        public static double[] Rotation(double ax, double ay, double az, double cx, double cy, double cz, double angle, AngleUnit unit)
        {
            double rad = unit == AngleUnit.Degree ? angle * System.Math.PI / 180.0 : angle;
            double len = System.Math.Sqrt(ax * ax + ay * ay + az * az);
            var m = new double[16];
            m[0] = m[5] = m[10] = m[15] = 1;
            if (len == 0)
            {
                return m;
            }
            double x = ax / len, y = ay / len, z = az / len;
            double c = System.Math.Cos(rad), s = System.Math.Sin(rad), t = 1 - c;
            m[0] = t * x * x + c;
            m[1] = t * x * y - s * z;
            m[2] = t * x * z + s * y;
            m[4] = t * x * y + s * z;
            m[5] = t * y * y + c;
            m[6] = t * y * z - s * x;
            m[8] = t * x * z - s * y;
            m[9] = t * y * z + s * x;
            m[10] = t * z * z + c;
            // Translation so that the center stays fixed: c - R * c.
            m[3] = cx - (m[0] * cx + m[1] * cy + m[2] * cz);
            m[7] = cy - (m[4] * cx + m[5] * cy + m[6] * cz);
            m[11] = cz - (m[8] * cx + m[9] * cy + m[10] * cz);
            return m;
        }

        public static string Format(double[] d)
        {
            return "[" + string.Join("; ", Enumerable.Range(0, 4).Select(r => string.Join(", ", Enumerable.Range(0, 4).Select(c => d[r * 4 + c].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))))) + "]";
        }

        private static void Swap(double[] a, int i, int j)
        {
            double t = a[i];
            a[i] = a[j];
            a[j] = t;
        }
    }
}
