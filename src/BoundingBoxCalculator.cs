/*
 * Accumulates a bounding box from boxes and points added one at a time. The box stays null until
 * the first non-null input arrives and seeds it; later boxes are merged through ComputeOverall,
 * and later points are compared per component against the corners.
 */
using System;

namespace MeldeRix
{
    public class BoundingBoxCalculator
    {
        public BoundingBoxCalculator()
        {
        }

        public BoundingBoxf BoundingBox { get; private set; }

        public void Add(BoundingBoxf toAdd)
        {
            // Casting to object tests for a true null reference, bypassing any overloaded == on
            // the type; null inputs are ignored.
            if((object)toAdd == null)
            {
                return;
            }

            if((object)BoundingBox == null)
            {
                BoundingBox = toAdd.Clone();
            }
            else
            {
                BoundingBox = BoundingBoxf.ComputeOverall(new[] { BoundingBox, toAdd });
            }
        }

        public void Add(Point3d<float> toAdd)
        {
            if((object)toAdd == null)
            {
                return;
            }

            Add(toAdd.X, toAdd.Y, toAdd.Z);
        }

        public void Add(float x, float y, float z)
        {
            if((object)BoundingBox == null)
            {
                // A first point gives a zero-size box with both corners at that point, e.g.
                // (1,2,3) to (1,2,3).
                BoundingBox = new BoundingBoxf(new Vectorf(x, y, z), new Vectorf(x, y, z));
            }
            else
            {
                // Each lower-left component takes the smaller value and each upper-right component
                // the larger, e.g. corners (0,0,0)-(1,1,1) with point (2,-1,0) give
                // (0,-1,0)-(2,1,1).
                var ll = BoundingBox.LowerLeft;
                ll.X = Math.Min(ll.X, x);
                ll.Y = Math.Min(ll.Y, y);
                ll.Z = Math.Min(ll.Z, z);

                var ur = BoundingBox.UpperRight;
                ur.X = Math.Max(ur.X, x);
                ur.Y = Math.Max(ur.Y, y);
                ur.Z = Math.Max(ur.Z, z);
            }
        }
    }

    public class BoundingBoxFromOpenGL
    {
        public BoundingBoxf BoundingBox;
        public float StockDistanceBetweenPixels;
    }
}
