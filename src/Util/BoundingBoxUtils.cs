/*
 * Bounding box extensions: Translate shifts both corners of a 2D box by an offset, and Transformed
 * maps a 3D box through a matrix and returns the axis-aligned box enclosing its transformed
 * corners.
 */
using MeldeRix.Util.Extensions;

namespace MeldeRix.Util
{
    public static class BoundingBoxUtils
    {
        public static BoundingBoxf2D Translate(this BoundingBoxf2D bbox, Point2d<float> offset)
        {
            return new BoundingBoxf2D(
                bbox.LowerLeft.Translate(offset),
                bbox.UpperRight.Translate(offset)
            );
        }

        public static BoundingBoxf Transformed(this BoundingBoxf bbox, TransformationMatrixManaged matrix ) 
        {
            // generate all 8 corners
            Vectorf[] vs = new Vectorf[] 
            {
                bbox.LowerLeft,
                bbox.UpperRight,
                new Vectorf(bbox.LowerLeft.X, bbox.LowerLeft.Y, bbox.UpperRight.Z),
                new Vectorf(bbox.LowerLeft.X, bbox.UpperRight.Y, bbox.UpperRight.Z),
                new Vectorf(bbox.UpperRight.X, bbox.LowerLeft.Y, bbox.UpperRight.Z),
                new Vectorf(bbox.LowerLeft.X, bbox.UpperRight.Y, bbox.LowerLeft.Z),
                new Vectorf(bbox.UpperRight.X, bbox.LowerLeft.Y, bbox.LowerLeft.Z),
                new Vectorf(bbox.UpperRight.X, bbox.UpperRight.Y, bbox.LowerLeft.Z),
            };

            // transform corners, calc new bounding box
            BoundingBoxCalculator bc = new BoundingBoxCalculator();
            // All eight corners are needed because a rotation can push any corner to an extreme;
            // e.g. a 45° turn about z of a unit square widens the x extent to about 1.41, so the
            // result can be larger than the rotated box.
            foreach( Vectorf v in vs )
            {
                bc.Add(v.TransformedPoint(matrix));
            }

            return bc.BoundingBox;
        }
    }
}
