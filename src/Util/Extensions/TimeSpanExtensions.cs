/*
 * Scales and sums TimeSpan values by working on their tick counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix.Util.Extensions
{
    public static class TimeSpanExtensions
    {
        public static TimeSpan Multiply(this TimeSpan timeSpan, double factor)
        {
            // The product is truncated toward zero to whole ticks: 10 ticks times 0.25 gives 2
            // ticks.
            return TimeSpan.FromTicks((long)(timeSpan.Ticks * factor));
        }

        public static TimeSpan Sum(this IEnumerable<TimeSpan> values)
        {
            // LINQ sums longs with overflow checks, so a total beyond long range throws
            // OverflowException; an empty sequence yields TimeSpan.Zero.
            return TimeSpan.FromTicks(values.Select(x => x.Ticks).Sum());
        }

        public static TimeSpan Sum<T>(this IEnumerable<T> values, Func<T, TimeSpan> selector)
        {
            return values.Select(x => selector(x)).Sum();
        }
    }
}
