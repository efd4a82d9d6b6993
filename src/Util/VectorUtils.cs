/*
 * Derives a unit vector from src's normalized form and its cyclic permutation through %, using
 * (0,1,0) if that gives zero.
 */
namespace MeldeRix.Util
{
    public static class VectorUtils
    {
        public static Vectorf Orthogonal(this Vectorf src)
        {
            Vectorf v = src.Normalized();
            Vectorf cross = new Vectorf(v.Y, v.Z, v.X) % v;
            if (cross.X == 0f && cross.Y == 0f && cross.Z == 0f)
            {
                cross = new Vectorf(0f, 1f, 0f) % v;
            }
            return cross.Normalized();
        }
    }
}
