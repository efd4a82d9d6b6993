/*
 * Blends two axis values by a fixed fraction, keeping the first name; factor 0.25 between 10 and
 * 20 gives 12.5.
 */
using MeldeRix.Streaming.Model;

namespace MeldeRix
{
    internal class LinearInterpolation
    {
        public LinearInterpolation(float factor)
        {
            m_factor = factor;
        }

        public AxisValue Interpolate(AxisValue a, AxisValue b)
        {
            return new AxisValue(a.Name, a.Value + m_factor * (b.Value - a.Value));
        }

        private readonly float m_factor;
    }
}
