/*
 * Tells the lower limit of an axis range from its upper limit.
 */
namespace MeldeRix {
    public enum AxisLimitType { LowerLimit, UpperLimit }
}
