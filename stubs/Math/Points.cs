// Stand-in for the maker's math library (generic points): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MeldeRix
{
    /// <summary>A 2D point with coordinates of type T.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class Point2d<T>
    {
        public Point2d()
        {
        }

        public Point2d(T x, T y)
        {
            X = x;
            Y = y;
        }

        [DataMember] public T X { get; set; }
        [DataMember] public T Y { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Point2d<T> p && EqualityComparer<T>.Default.Equals(X, p.X) && EqualityComparer<T>.Default.Equals(Y, p.Y);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<T>.Default.GetHashCode(X) * 397 ^ EqualityComparer<T>.Default.GetHashCode(Y);
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }
    }

    /// <summary>A 3D point with coordinates of type T.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class Point3d<T>
    {
        public Point3d()
        {
        }

        public Point3d(T x, T y, T z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>Converts a float point to this coordinate type.</summary>
        public Point3d(Point3d<float> p)
            : this((T)Convert.ChangeType(p.X, typeof(T)), (T)Convert.ChangeType(p.Y, typeof(T)), (T)Convert.ChangeType(p.Z, typeof(T)))
        {
        }

        [DataMember] public T X { get; set; }
        [DataMember] public T Y { get; set; }
        [DataMember] public T Z { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Point3d<T> p && EqualityComparer<T>.Default.Equals(X, p.X)
                   && EqualityComparer<T>.Default.Equals(Y, p.Y) && EqualityComparer<T>.Default.Equals(Z, p.Z);
        }

        public override int GetHashCode()
        {
            var c = EqualityComparer<T>.Default;
            return (c.GetHashCode(X) * 397 ^ c.GetHashCode(Y)) * 397 ^ c.GetHashCode(Z);
        }

        public override string ToString()
        {
            return $"({X}, {Y}, {Z})";
        }
    }
}
