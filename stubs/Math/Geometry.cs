// Stand-in for the maker's geometry library (3D curves for toolpath export and lengths): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MeldeRix
{
    /// <summary>A 3D curve in double precision.</summary>
    public abstract class Geometry3d
    {
        /// <summary>The length of the curve.</summary>
        public abstract double Length { get; }
    }

    /// <summary>A straight segment.</summary>
    public class Line3d : Geometry3d
    {
        public Line3d(Vectord start, Vectord end)
        {
            Start = new Vectord(start);
            End = new Vectord(end);
        }

        public Line3d(double x1, double y1, double z1, double x2, double y2, double z2)
            : this(new Vectord(x1, y1, z1), new Vectord(x2, y2, z2))
        {
        }

        public Vectord Start { get; }
        public Vectord End { get; }

        public override double Length => (End - Start).Length;
    }

    /// <summary>
    /// A circular arc around <see cref="Center"/>, running counter-clockwise about the normal
    /// from center + startOrtho to center + endOrtho. Equal start and end give a zero sweep.
    /// </summary>
    public class Arc3d : Geometry3d
    {
        /// <param name="tolerance">Chord tolerance of the maker's tessellation; not needed for the values kept here.</param>
        public Arc3d(Vectord center, Vectord startOrtho, Vectord endOrtho, Vectord normal, double tolerance)
        {
            Center = new Vectord(center);
            Normal = normal.LengthSq > 0 ? normal.Normalized() : new Vectord(0, 0, 1);
            Vectord s = Flatten(startOrtho, Normal);
            Vectord e = Flatten(endOrtho, Normal);
            Radius = s.Length;
            StartPoint = Center + startOrtho;
            EndPoint = Center + endOrtho;
            double angle = Math.Atan2((s % e) * Normal, s * e);
            if (angle < 0)
            {
                angle += 2 * Math.PI;
            }
            SweepAngle = angle;
        }

        public Vectord Center { get; }
        public Vectord Normal { get; }
        public Vectord StartPoint { get; }
        public Vectord EndPoint { get; }
        public double Radius { get; }

        /// <summary>The swept angle in radians, 0 up to 2 pi.</summary>
        public double SweepAngle { get; }

        public override double Length => Radius * SweepAngle;

        internal static Vectord Flatten(Vectord v, Vectord unitNormal)
        {
            return v - unitNormal * (v * unitNormal);
        }
    }

    /// <summary>
    /// A helix: starting at center + orthoVec, turned by the sweep angle (degrees) about the
    /// normal while rising by the height change along it and growing by the radius change.
    /// </summary>
    public class Helix3d : Geometry3d
    {
        private const int Steps = 256;

        /// <param name="tolerance">Chord tolerance of the maker's tessellation; not needed for the values kept here.</param>
        public Helix3d(Vectord center, Vectord orthoVec, Vectord normal, double sweepAngle, double heightChange, double radiusChange, double tolerance)
        {
            Center = new Vectord(center);
            Normal = normal.LengthSq > 0 ? normal.Normalized() : new Vectord(0, 0, 1);
            StartRadius = Arc3d.Flatten(orthoVec, Normal).Length;
            SweepAngle = sweepAngle;
            HeightChange = heightChange;
            RadiusChange = radiusChange;
        }

        public Vectord Center { get; }
        public Vectord Normal { get; }
        public double StartRadius { get; }
        public double SweepAngle { get; }
        public double HeightChange { get; }
        public double RadiusChange { get; }

        /// <summary>Arc length by Simpson's rule over the speed |d/dt (r(t), theta(t), h(t))|.</summary>
        public override double Length
        {
            get
            {
                double theta = SweepAngle * Math.PI / 180.0;
                Func<double, double> speed = t =>
                {
                    double r = StartRadius + RadiusChange * t;
                    return Math.Sqrt(RadiusChange * RadiusChange + r * r * theta * theta + HeightChange * HeightChange);
                };
                double h = 1.0 / Steps;
                double sum = speed(0) + speed(1);
                for (int i = 1; i < Steps; ++i)
                {
                    sum += speed(i * h) * (i % 2 == 1 ? 4 : 2);
                }
                return sum * h / 3;
            }
        }
    }

    /// <summary>A 3D polyline in double precision.</summary>
    public class Polyline3dd : Geometry3d
    {
        private readonly List<Vectord> points = new List<Vectord>();

        public IReadOnlyList<Vectord> Points => points;

        public void AddPoint(Point3d<double> p)
        {
            points.Add(new Vectord(p));
        }

        public override double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < points.Count; ++i)
                {
                    length += (points[i] - points[i - 1]).Length;
                }
                return length;
            }
        }
    }

    /// <summary>A curve with the colour and line width it is shown with.</summary>
    public class Geometry3dView
    {
        public Geometry3dView(Geometry3d geometry, Color color, int lineWidth)
        {
            Geometry = geometry;
            Color = color;
            LineWidth = lineWidth;
        }

        public Geometry3d Geometry { get; set; }
        public Color Color { get; }
        public int LineWidth { get; }
    }
}
