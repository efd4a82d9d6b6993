/*
 * Grows a list of segments on demand. Subclasses decide when more are needed, and new segments are
 * appended after the existing ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix.Rendering.Toolpath
{
    public abstract class SegmentCache<SegmentTyp> : ISegmentCache
  {
    private readonly Func<int, int, CancellationToken, Task<SegmentTyp[]>> getSegmentsAction;
    public List<SegmentTyp> Segments { get; } = new List<SegmentTyp>();

    public SegmentCache(Func<int, int, CancellationToken, Task<SegmentTyp[]>> getSegmentsAction)
    {
      this.getSegmentsAction = getSegmentsAction;
    }

    protected abstract bool IsMissingSegments(int count);

    public async Task PreloadAsync(int count, CancellationToken cancellationToken)
    {
      if (IsMissingSegments(count))
      {
        // The fetch starts at the current Count, so each preload continues exactly where the list
        // ends.
        this.Segments.AddRange(await this.getSegmentsAction(this.Segments.Count, count, cancellationToken));
      }
    }
  }
}
