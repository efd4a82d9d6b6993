/*
 * Report item for an axis that ran past one of its limits; items sort by axis name, then by which
 * limit was passed.
 */
using System;

namespace MeldeRix
{
    /// <summary>
    /// An axis went beyond its lower or upper limit.
    /// </summary>
    public class AxisOverrunReportItem : ReportItem
    {
        public AxisOverrunReportItem(string axisName, AxisLimitType limitType)
        {
            AxisName = axisName;
            LimitType = limitType;
        }

        public string AxisName { get; }

        public AxisLimitType LimitType { get; }

        public override string ToDebugString()
        {
            return "Axis overrun " + AxisName + " (" + LimitType + ")";
        }

        /// <summary>
        /// Axis names compare ordinally, so uppercase sorts before lowercase ("Z" before "a"); only
        /// equal names fall back to the limit type's enum order.
        /// </summary>
        protected override int InheritedCompareTo(ReportItem other)
        {
            var otherItem = (AxisOverrunReportItem)other;
            int nameComparison = string.Compare(AxisName, otherItem.AxisName, StringComparison.Ordinal);
            return nameComparison != 0 ? nameComparison : LimitType.CompareTo(otherItem.LimitType);
        }
    }
}
