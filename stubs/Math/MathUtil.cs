// Stand-in for the maker's math utilities (tolerant comparisons, angle conversion, projections): small working replacement written from the project's calls.
using System;

namespace MeldeRix.Util
{
    /// <summary>Comparisons within a tolerance and small geometric helpers.</summary>
    public static class MathUtil
    {
        /// <summary>The tolerance used when a caller gives none.</summary>
        public const float DefaultTolerance = 1e-6f;

        public static bool IsEq(float a, float b, float tolerance = DefaultTolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }

        public static bool IsEq(double a, double b, double tolerance = DefaultTolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }

        /// <summary>Whether every coordinate of the two vectors is equal within the tolerance.</summary>
        public static bool IsEq(Vectorf a, Vectorf b, float tolerance = DefaultTolerance)
        {
            return IsEq(a.X, b.X, tolerance) && IsEq(a.Y, b.Y, tolerance) && IsEq(a.Z, b.Z, tolerance);
        }

        public static bool IsNotEq(float a, float b, float tolerance = DefaultTolerance)
        {
            return !IsEq(a, b, tolerance);
        }

        /// <summary>Whether a is greater than b by more than the tolerance.</summary>
        public static bool IsGt(float a, float b, float tolerance = DefaultTolerance)
        {
            return a - b > tolerance;
        }

        public static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        /// <summary>
        /// Projects the point onto the plane through <paramref name="planePoint"/> with the
        /// normal <paramref name="planeNormal"/>.
        /// </summary>
        public static void pbase_Plane(Vectorf point, Vectorf planeNormal, Vectorf planePoint, out Vectorf projected)
        {
            Vectorf n = planeNormal.Normalized();
            projected = point - n * ((point - planePoint) * n);
        }

        /// <summary>
        /// The orientation of a tool whose axis (Z) points along the direction, turned about
        /// that axis by the tool angle in degrees.
        /// </summary>
        public static Quaternion OrientationToQuaternion(this Vectorf direction, float toolAngleDegrees)
        {
            return Quaternion.FromTo(Vectorf.UnitZ, direction) * new Quaternion(toolAngleDegrees, Vectorf.UnitZ);
        }
    }
}
