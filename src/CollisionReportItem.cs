/*
 * Report item for a collision between a pair of machine parts, ordered by that pair.
 */
namespace MeldeRix
{
    /// <summary>
    /// A collision between two machine parts.
    /// </summary>
    public class CollisionReportItem : ReportItem
    {
        public CollisionReportItem((MachinePart part1, MachinePart part2) parts)
        {
            Parts = parts;
        }

        public (MachinePart part1, MachinePart part2) Parts { get; }

        public override string ToDebugString()
        {
            return "Collision " + Parts.part1 + " - " + Parts.part2;
        }

        /// <summary>
        /// Value tuples compare part1 first and part2 only on a tie, so (A, B) and (B, A) order as
        /// different items.
        /// </summary>
        protected override int InheritedCompareTo(ReportItem other)
        {
            return Parts.CompareTo(((CollisionReportItem)other).Parts);
        }
    }
}
