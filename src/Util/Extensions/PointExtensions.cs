/*
 * Adds an offset to 2D points of float, double or int, and tests whether two 3D float points lie
 * within a given distance of each other.
 */
namespace MeldeRix.Util.Extensions
{
    public static class PointExtensions
    {
        public static Point2d<float> Translate(this Point2d<float> point, Point2d<float> offset) =>
            new Point2d<float>(point.X + offset.X, point.Y + offset.Y);

        public static Point2d<double> Translate(this Point2d<double> point, Point2d<double> offset) =>
            new Point2d<double>(point.X + offset.X, point.Y + offset.Y);

        public static Point2d<int> Translate(this Point2d<int> point, Point2d<int> offset) =>
            new Point2d<int>(point.X + offset.X, point.Y + offset.Y);

        public static bool IsTolerant(this Point3d<float> p1, Point3d<float> p2, float tolerance)
        {
            // Comparing squared values skips a square root; because the tolerance is squared, a
            // negative tolerance acts like its absolute value.
            return (new Vectorf(p1.X - p2.X, p1.Y - p2.Y, p1.Z - p2.Z)).LengthSq <= tolerance * tolerance;
        }
    }
}
