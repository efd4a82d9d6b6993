/*
 * Caches segments of optional vectors that are loaded through the supplied asynchronous function,
 * and treats the cache as incomplete while it holds fewer segments than the requested count.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix.Rendering.Toolpath
{
    public class VectorSegmentCache : SegmentCache<Optional<Vectorf>>
    {
        public VectorSegmentCache(Func<int, int, CancellationToken, Task<Optional<Vectorf>[]>> getSegmentsAction)
            : base(getSegmentsAction)
        {
        }

        protected override bool IsMissingSegments(int count)
        {
            return this.Segments.Count < count;
        }
    }
}
