/*
 * Returns a normalized vector built from the normalized src combined via % with its
 * component-rotated copy (Y, Z, X), falling back to the Y axis when that result is zero.
 */
namespace MeldeRix.Util.Extensions
{
    public static class VectorExtensions
    {
        public static Vectorf Orthogonal(this Vectorf src)
        {
            var normalized = src.Normalized();
            var orth = new Vectorf(normalized.Y, normalized.Z, normalized.X) % normalized;

            if(orth.X == 0 && orth.Y == 0 && orth.Z == 0)
            {
                return (new Vectorf(0, 1, 0) % normalized).Normalized();
            }

            return orth.Normalized();
        }
    }
}
