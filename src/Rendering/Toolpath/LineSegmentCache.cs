/*
 * Caches line segments, each optionally holding a vector array.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Util;

namespace MeldeRix.Rendering.Toolpath
{
    public class LineSegmentCache : SegmentCache<Optional<Vectorf[]>>
    {
        public LineSegmentCache(Func<int, int, CancellationToken, Task<Optional<Vectorf[]>[]>> getSegmentsAction) : base(getSegmentsAction)
        {
        }

        protected override bool IsMissingSegments(int count)
        {
            // Fetches only when the cache holds fewer than count-1 entries: for count 5, Count 4
            // gives 5 < 5, so no fetch, while Count 3 triggers one.
            return this.Segments.Count+1 < count;
        }
    }
}
