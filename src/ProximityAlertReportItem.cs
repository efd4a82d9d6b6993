/*
 * Report item for two machine parts closer than a safety distance; items sort by the part pair,
 * then by that distance.
 */
namespace MeldeRix
{
    /// <summary>
    /// Two machine parts came closer than the safety distance.
    /// </summary>
    public class ProximityAlertReportItem : ReportItem
    {
        public ProximityAlertReportItem((MachinePart part1, MachinePart part2) parts, float safetyDistance)
        {
            Parts = parts;
            SafetyDistance = safetyDistance;
        }

        public (MachinePart part1, MachinePart part2) Parts { get; }

        public float SafetyDistance { get; }

        public override string ToDebugString()
        {
            return "Proximity alert " + Parts.part1 + " - " + Parts.part2 + " (safety distance " + SafetyDistance + ")";
        }

        /// <summary>
        /// The pair compares part1, then part2; only an equal pair falls back to the distance, so
        /// the same pair with distances 5 and 10 orders the 5 item first.
        /// </summary>
        protected override int InheritedCompareTo(ReportItem other)
        {
            var otherItem = (ProximityAlertReportItem)other;
            int partsComparison = Parts.CompareTo(otherItem.Parts);
            return partsComparison != 0 ? partsComparison : SafetyDistance.CompareTo(otherItem.SafetyDistance);
        }
    }
}
