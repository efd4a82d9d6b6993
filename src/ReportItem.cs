/*
 * Gives report items a total order. Items sort first by their kind's rank in a fixed table
 * (collision, proximity alert, axis overrun, tool orientation), then by a comparison each subclass
 * supplies. Equality means comparing to zero.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    public abstract class ReportItem : IComparable<ReportItem>
    {
        public abstract string ToDebugString();

        public virtual int CompareTo(ReportItem other)
        {
            if (other == null)
            {
                return 1;
            }

            // Throws KeyNotFoundException if either runtime type is missing from the table, so
            // each new subclass needs an entry.
            var typeOrderComparison = typeOrderDictionary[GetType()].CompareTo(typeOrderDictionary[other.GetType()]);

            if (typeOrderComparison != 0)
            {
                return typeOrderComparison;
            }

            return InheritedCompareTo(other);
        }

        public override bool Equals(object other)
        {
            var otherWitnessItem = other as ReportItem;

            return otherWitnessItem != null && CompareTo(otherWitnessItem) == 0;
        }

        /// <summary>
        /// Hashing only the type agrees with Equals, because equal items share a rank and each rank
        /// belongs to one type.
        /// </summary>
        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        protected abstract int InheritedCompareTo(ReportItem other);

        private static Dictionary<Type, int> typeOrderDictionary = new Dictionary<Type, int>
        {
            { typeof(CollisionReportItem), 0 },
            { typeof(ProximityAlertReportItem), 1 },
            { typeof(AxisOverrunReportItem), 2 },
            { typeof(ToolOrientationReportItem), 3 }
        };
    }
}
