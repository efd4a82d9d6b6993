// Stand-in for the maker's measure library (picked geometry and measurements): plain stand-in written from the project's calls.
using System;
using System.Collections.Generic;

namespace MeldeRix.Measure
{
    /// <summary>A picked spot on a measured object, in that object's own coordinates.</summary>
    public abstract class Geometry
    {
        protected Geometry(uint objectId, Vectorf point)
        {
            ObjectID = objectId;
            Point = point;
        }

        public uint ObjectID { get; }

        public Vectorf Point { get; }
    }

    /// <summary>A spot on a face.</summary>
    public class Surface : Geometry
    {
        public Surface(uint objectId, Vectorf point) : base(objectId, point)
        {
        }
    }

    /// <summary>A spot on an edge.</summary>
    public class Edge : Geometry
    {
        public Edge(uint objectId, Vectorf point) : base(objectId, point)
        {
        }
    }

    /// <summary>A spot on a circular edge; switching the point to the centre measures from there.</summary>
    public class ArcEdge : Edge
    {
        public ArcEdge(uint objectId, Vectorf point, Vectorf center) : base(objectId, point)
        {
            Center = center;
        }

        public Vectorf Center { get; }
    }

    /// <summary>The straight distance between two measure points, as segments from the first to the second.</summary>
    public class Distance
    {
        public class Segment
        {
            public Segment(Vectorf start, Vectorf end)
            {
                Start = start;
                End = end;
            }

            public Vectorf Start { get; }
            public Vectorf End { get; }
        }

        public Distance(List<Segment> segments, float value)
        {
            Segments = segments;
            Value = value;
        }

        /// <summary>In the coordinates of the first measure point's object.</summary>
        public List<Segment> Segments { get; }

        /// <summary>The distance in scene units.</summary>
        public float Value { get; }
    }

    /// <summary>The measure points of one measurement and what was measured between them.</summary>
    public class Measurement
    {
        private readonly List<Geometry> geometries;

        public Measurement(IEnumerable<Geometry> geometries, Distance distance)
        {
            this.geometries = new List<Geometry>(geometries);
            Distance = distance;
        }

        public int MeasurePointCount => geometries.Count;

        /// <summary>The distance of two measure points; null for a single point.</summary>
        public Distance Distance { get; }

        /// <summary>Surface curvature at a single point; the stand-in measures none.</summary>
        public float? Curvature => null;

        /// <summary>The measure point with the index (the library's indexed property, called by accessor name).</summary>
        public Geometry get_Geometries(int index)
        {
            return geometries[index];
        }

        internal IReadOnlyList<Geometry> Geometries => geometries;
    }

    /// <summary>A measurement as drawn, with a switch for each part of it.</summary>
    public class DrawnMeasurement : IDisposable
    {
        public DrawnMeasurement(Measurement measurement, bool highlighted)
        {
            Measurement = measurement;
            Highlighted = highlighted;
        }

        public Measurement Measurement { get; }

        internal bool Highlighted { get; }

        public bool Distance { get; set; } = true;
        public bool ArcRadius { get; set; } = true;
        public bool Curvature { get; set; } = true;
        public bool Thickness { get; set; } = true;
        public bool Depth { get; set; } = true;
        public bool Clearance { get; set; } = true;
        public bool Corner { get; set; } = true;

        /// <summary>The stand-in holds no native resources for a drawn measurement.</summary>
        public void Dispose()
        {
        }
    }
}
