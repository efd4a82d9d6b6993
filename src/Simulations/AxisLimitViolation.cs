/*
 * Immutable record of one axis limit breach: the axis node, and whether its lower limit (true) or
 * upper limit (false) was crossed.
 */
using System.Xml.Serialization;
using MeldeRix.CNCSim;

namespace MeldeRix.Simulations
{
    public readonly struct AxisLimitViolation
    {
        public readonly MachineItemNode Axis;
        public readonly bool IsLowerLimitViolated;

        public AxisLimitViolation(MachineItemNode axis, bool isLowerLimitViolated)
        {
            this.Axis = axis;
            this.IsLowerLimitViolated = isLowerLimitViolated;
        }
    }
}
