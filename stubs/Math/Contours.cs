// Stand-in for the maker's geometry library (2D contours and polylines): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace MeldeRix
{
    /// <summary>
    /// A 2D float contour: a chain of line segments through its points. Count is the number of
    /// segments. Streams as an int point count followed by x, y floats.
    /// </summary>
    [Serializable]
    public class Contour2df : IDisposable
    {
        private readonly List<Point2d<float>> points = new List<Point2d<float>>();

        public Contour2df()
        {
        }

        /// <summary>Reads a contour written by <see cref="Serialize"/>.</summary>
        public Contour2df(Stream stream)
        {
            var reader = new BinaryReader(stream);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                AddPoint(reader.ReadSingle(), reader.ReadSingle());
            }
        }

        public int Count => Math.Max(0, points.Count - 1);

        public IReadOnlyList<Point2d<float>> Points => points;

        public Point2d<float> StartPoint => points.Count > 0 ? points[0] : null;

        public Point2d<float> EndPoint => points.Count > 0 ? points[points.Count - 1] : null;

        public BoundingBoxf2D BoundingBox
        {
            get
            {
                var box = new BoundingBoxf2D();
                foreach (Point2d<float> p in points)
                {
                    box.Union(p);
                }
                return box;
            }
        }

        public bool IsEmpty => Count == 0;

        public void AddPoint(float x, float y)
        {
            points.Add(new Point2d<float>(x, y));
        }

        public void Serialize(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(points.Count);
            foreach (Point2d<float> p in points)
            {
                writer.Write(p.X);
                writer.Write(p.Y);
            }
            writer.Flush();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A 2D double contour, like <see cref="Contour2df"/> with double coordinates.</summary>
    [Serializable]
    public class Contour2d
    {
        private readonly List<Point2d<double>> points = new List<Point2d<double>>();

        public int Count => Math.Max(0, points.Count - 1);

        public Point2d<double> StartPoint => points.Count > 0 ? points[0] : null;

        public Point2d<double> EndPoint => points.Count > 0 ? points[points.Count - 1] : null;

        public BoundingBoxd2D BoundingBox
        {
            get
            {
                var box = new BoundingBoxd2D();
                foreach (Point2d<double> p in points)
                {
                    box.Union(p);
                }
                return box;
            }
        }
    }

    /// <summary>A 2D double box, the bounds of a <see cref="Contour2d"/>.</summary>
    [Serializable]
    public class BoundingBoxd2D
    {
        public BoundingBoxd2D()
        {
            LowerLeft = new Point2d<double>(double.MaxValue, double.MaxValue);
            UpperRight = new Point2d<double>(-double.MaxValue, -double.MaxValue);
        }

        public Point2d<double> LowerLeft { get; set; }
        public Point2d<double> UpperRight { get; set; }

        public void Union(Point2d<double> p)
        {
            LowerLeft = new Point2d<double>(Math.Min(LowerLeft.X, p.X), Math.Min(LowerLeft.Y, p.Y));
            UpperRight = new Point2d<double>(Math.Max(UpperRight.X, p.X), Math.Max(UpperRight.Y, p.Y));
        }
    }

    /// <summary>A 2D float polyline, used as a profile to revolve.</summary>
    [Serializable]
    public class Polyline2df
    {
        private readonly List<Point2d<float>> points = new List<Point2d<float>>();

        public IReadOnlyList<Point2d<float>> Points => points;

        public void AddPoint(float x, float y)
        {
            points.Add(new Point2d<float>(x, y));
        }
    }

    /// <summary>
    /// A 3D float polyline. Streams as an int point count followed by x, y, z floats.
    /// </summary>
    [Serializable]
    public class Polyline3df : IDisposable
    {
        private readonly List<Vectorf> points = new List<Vectorf>();

        /// <summary>Reads a polyline written by <see cref="Serialize"/>.</summary>
        public Polyline3df(Stream stream)
        {
            var reader = new BinaryReader(stream);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; ++i)
            {
                points.Add(new Vectorf(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
            }
        }

        public IReadOnlyList<Vectorf> Points => points;

        public int PointCount => points.Count;

        public BoundingBoxf BoundingBox
        {
            get
            {
                var box = new BoundingBoxf();
                foreach (Vectorf p in points)
                {
                    box.Union(p);
                }
                return box;
            }
        }

        public void Dispose()
        {
        }

        public void Serialize(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(points.Count);
            foreach (Vectorf p in points)
            {
                writer.Write(p.X);
                writer.Write(p.Y);
                writer.Write(p.Z);
            }
            writer.Flush();
        }
    }
}
