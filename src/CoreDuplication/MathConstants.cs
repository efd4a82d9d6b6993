/*
 * Holds a single float tolerance, one millionth, as a public static field.
 */
namespace CoreDuplication
{
    public class MathConstants
    {
        public static float MW_MATH_TOL_FLOAT = 1e-6f;
    }
}
