// Stand-in for the maker's math library (axis-aligned bounding boxes): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    /// <summary>An axis-aligned float box given by its lower-left and upper-right corners.</summary>
    [Serializable]
    public class BoundingBoxf
    {
        /// <summary>An empty box: its corners are inverted so the first Union sets both.</summary>
        public BoundingBoxf()
        {
            LowerLeft = new Vectorf(float.MaxValue, float.MaxValue, float.MaxValue);
            UpperRight = new Vectorf(-float.MaxValue, -float.MaxValue, -float.MaxValue);
        }

        public BoundingBoxf(Point3d<float> lowerLeft, Point3d<float> upperRight)
        {
            LowerLeft = new Vectorf(lowerLeft);
            UpperRight = new Vectorf(upperRight);
        }

        public BoundingBoxf(BoundingBoxf src) : this(src.LowerLeft, src.UpperRight)
        {
        }

        public Vectorf LowerLeft { get; set; }
        public Vectorf UpperRight { get; set; }

        public bool IsEmpty => LowerLeft.X > UpperRight.X || LowerLeft.Y > UpperRight.Y || LowerLeft.Z > UpperRight.Z;

        public Vectorf Center => (LowerLeft + UpperRight) * 0.5f;
        public Vectorf DiagonalVector => UpperRight - LowerLeft;
        public float Diagonal => DiagonalVector.Length;
        public float DeltaX => UpperRight.X - LowerLeft.X;
        public float DeltaY => UpperRight.Y - LowerLeft.Y;
        public float DeltaZ => UpperRight.Z - LowerLeft.Z;

        /// <summary>A copy with corners of its own.</summary>
        public BoundingBoxf Clone()
        {
            return new BoundingBoxf(this);
        }

        /// <summary>The box around all given boxes (null ones are skipped); null if there are none.</summary>
        public static BoundingBoxf ComputeOverall(IEnumerable<BoundingBoxf> boxes)
        {
            BoundingBoxf result = null;
            foreach (BoundingBoxf box in boxes)
            {
                if (box == null)
                {
                    continue;
                }
                if (result == null)
                {
                    result = box.Clone();
                }
                else
                {
                    result.Union(box);
                }
            }
            return result;
        }

        /// <summary>Grows the box to hold the point.</summary>
        public void Union(Point3d<float> p)
        {
            LowerLeft = new Vectorf(Math.Min(LowerLeft.X, p.X), Math.Min(LowerLeft.Y, p.Y), Math.Min(LowerLeft.Z, p.Z));
            UpperRight = new Vectorf(Math.Max(UpperRight.X, p.X), Math.Max(UpperRight.Y, p.Y), Math.Max(UpperRight.Z, p.Z));
        }

        /// <summary>Grows the box to hold the other box.</summary>
        public void Union(BoundingBoxf other)
        {
            if (other == null || other.IsEmpty)
            {
                return;
            }
            Union(other.LowerLeft);
            Union(other.UpperRight);
        }

        public override string ToString()
        {
            return $"LowerLeft={LowerLeft} UpperRight={UpperRight}";
        }
    }

    /// <summary>An axis-aligned double box.</summary>
    [Serializable]
    public class BoundingBoxd
    {
        public BoundingBoxd(Point3d<double> lowerLeft, Point3d<double> upperRight)
        {
            LowerLeft = new Vectord(lowerLeft);
            UpperRight = new Vectord(upperRight);
        }

        public Vectord LowerLeft { get; set; }
        public Vectord UpperRight { get; set; }

        public override string ToString()
        {
            return $"LowerLeft={LowerLeft} UpperRight={UpperRight}";
        }
    }

    /// <summary>An axis-aligned 2D float box.</summary>
    [Serializable]
    public class BoundingBoxf2D
    {
        public BoundingBoxf2D()
        {
            LowerLeft = new Point2d<float>(float.MaxValue, float.MaxValue);
            UpperRight = new Point2d<float>(-float.MaxValue, -float.MaxValue);
        }

        public BoundingBoxf2D(Point2d<float> lowerLeft, Point2d<float> upperRight)
        {
            LowerLeft = new Point2d<float>(lowerLeft.X, lowerLeft.Y);
            UpperRight = new Point2d<float>(upperRight.X, upperRight.Y);
        }

        public Point2d<float> LowerLeft { get; set; }
        public Point2d<float> UpperRight { get; set; }

        public void Union(Point2d<float> p)
        {
            LowerLeft = new Point2d<float>(Math.Min(LowerLeft.X, p.X), Math.Min(LowerLeft.Y, p.Y));
            UpperRight = new Point2d<float>(Math.Max(UpperRight.X, p.X), Math.Max(UpperRight.Y, p.Y));
        }

        public override string ToString()
        {
            return $"LowerLeft={LowerLeft} UpperRight={UpperRight}";
        }
    }
}
