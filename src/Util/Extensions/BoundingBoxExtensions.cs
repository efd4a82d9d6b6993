/*
 * Extension helpers for axis-aligned boxes: shifting a 2D box, re-boxing a 3D box after a matrix
 * transform, point and box overlap tests, growing a box, and converting between float and double
 * boxes. Transformed goes through BoundingBoxCalculator, and the 2D Translate relies on the point
 * Translate in PointExtensions.
 */
namespace MeldeRix.Util.Extensions
{
    public static class BoundingBoxExtensions
    {
        public static BoundingBoxf2D Translate(this BoundingBoxf2D bbox, Point2d<float> offset)
        {
            return new BoundingBoxf2D(bbox.LowerLeft.Translate(offset), bbox.UpperRight.Translate(offset));
        }

        public static BoundingBoxf Transformed(this BoundingBoxf bbox, TransformationMatrixManaged matrix)
        {
            // All eight corners are listed because a rotation can carry any corner to the new
            // extreme, and transforming only the two stored corners could give too small a box.
            Vectorf[] pts = {
                bbox.LowerLeft,
                bbox.UpperRight,
                new Vectorf(bbox.LowerLeft.X, bbox.LowerLeft.Y, bbox.UpperRight.Z),
                new Vectorf(bbox.LowerLeft.X, bbox.UpperRight.Y, bbox.UpperRight.Z),
                new Vectorf(bbox.UpperRight.X, bbox.LowerLeft.Y, bbox.UpperRight.Z),
                new Vectorf(bbox.LowerLeft.X, bbox.UpperRight.Y, bbox.LowerLeft.Z),
                new Vectorf(bbox.UpperRight.X, bbox.LowerLeft.Y, bbox.LowerLeft.Z),
                new Vectorf(bbox.UpperRight.X, bbox.UpperRight.Y, bbox.LowerLeft.Z),
            };

            // The calculator grows to enclose each transformed corner, so the result is
            // axis-aligned again and holds the whole transformed box.
            BoundingBoxCalculator calc = new BoundingBoxCalculator();
            foreach (var pt in pts)
            {
                calc.Add(pt.TransformedPoint(matrix));
            }
            

            return calc.BoundingBox;
        }

        public static bool Contains(this BoundingBoxf bbox, Point3d<float> point)
        {
            // Bounds are inclusive, so a point lying on a face counts as inside.
            return point.X >= bbox.LowerLeft.X && point.X <= bbox.UpperRight.X &&
                point.Y >= bbox.LowerLeft.Y && point.Y <= bbox.UpperRight.Y &&
                point.Z >= bbox.LowerLeft.Z && point.Z <= bbox.UpperRight.Z;
        }

        public static bool IsIntersecting(this BoundingBoxf bbox, BoundingBoxf other)
        {
            // The boxes overlap when they overlap on every axis; the comparisons are inclusive, so
            // boxes that only touch at a face, edge or corner count as intersecting.
            return bbox.UpperRight.X >= other.LowerLeft.X &&
                   bbox.UpperRight.Y >= other.LowerLeft.Y &&
                   bbox.UpperRight.Z >= other.LowerLeft.Z &&
                   bbox.LowerLeft.X <= other.UpperRight.X &&
                   bbox.LowerLeft.Y <= other.UpperRight.Y &&
                   bbox.LowerLeft.Z <= other.UpperRight.Z;
        }

        public static void Inflate(this BoundingBoxf bbox, float inflation)
        {
            bbox.LowerLeft.X -= inflation;
            bbox.LowerLeft.Y -= inflation;
            bbox.LowerLeft.Z -= inflation;

            bbox.UpperRight.X += inflation;
            bbox.UpperRight.Y += inflation;
            bbox.UpperRight.Z += inflation;
        }

        public static BoundingBoxf Cast(this BoundingBoxd bbox) => new BoundingBoxf(
               new Vectorf(bbox.LowerLeft),
               new Vectorf(bbox.UpperRight));

        public static BoundingBoxd Cast(this BoundingBoxf bbox) => new BoundingBoxd(
               new Vectord(bbox.LowerLeft),
               new Vectord(bbox.UpperRight));
    }
}
