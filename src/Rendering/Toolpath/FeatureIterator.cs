/*
 * Splits a stream of toolpath points, fed one Increment call at a time, into consecutive index
 * ranges and passes each range to the completion callback. A range closes when it reaches the size
 * limit or the last point. When an attribute lookup is supplied, a range also closes when the next
 * point's display attributes differ. Each range starts at the previous range's end index.
 */
using MeldeRix.Streaming.Model;
using System;

namespace MeldeRix.Rendering.Toolpath
{
    public class FeatureIterator
    {
        private readonly int maxItemsPerGroup;
        private readonly Action<int, int, LineDisplayAttributes> completedBufferAction;
        private readonly Func<int, LineDisplayAttributes> getLineDisplayAttributesFunc;

        private int fromIdx = 0;
        private int toIdx = 0;
        private LineDisplayAttributes lineDisplayAttributes;

        public FeatureIterator(int maxItemsPerGroup, Action<int, int, LineDisplayAttributes> completedBufferAction, Func<int, LineDisplayAttributes> getLineDisplayAttributes = null)
        {
            this.maxItemsPerGroup = maxItemsPerGroup;
            this.completedBufferAction = completedBufferAction;
            this.getLineDisplayAttributesFunc = getLineDisplayAttributes;
        }

        /// <summary>
        /// the iterator skips the first segments every time since the first one connects to the previous one.
        /// </summary>
        public bool Increment(bool isLast)
        {
            if (this.toIdx == 0)
            {
                // Only the very first call fetches attributes itself; every later range inherits
                // the look-ahead value stored when the previous range closed.
                this.lineDisplayAttributes = getLineDisplayAttributesFunc?.Invoke(1);
            }

            this.toIdx += 1;
            // Counts points including the shared start index, so with maxItemsPerGroup 3 the
            // ranges come out as (0,2), (2,4) and so on.
            int segs = this.toIdx - this.fromIdx + 1;

            LineDisplayAttributes nextLineDisplayAttributes = isLast ? null : getLineDisplayAttributesFunc?.Invoke(this.toIdx + 1);

            if (segs >= this.maxItemsPerGroup || isLast || getLineDisplayAttributesFunc != null && !LineDisplayAttributesEqual(this.lineDisplayAttributes, nextLineDisplayAttributes))
            {
                // When a lookup exists, ranges whose attributes are null are dropped, not
                // reported.
                if (getLineDisplayAttributesFunc == null || this.lineDisplayAttributes != null)
                {
                    completedBufferAction(this.fromIdx, this.toIdx, this.lineDisplayAttributes);
                }

                this.fromIdx = this.toIdx;
                this.lineDisplayAttributes = nextLineDisplayAttributes;

                return true;
            }

            return false;
        }

        private static bool LineDisplayAttributesEqual(LineDisplayAttributes left, LineDisplayAttributes right)
        {
            return left == null ? right == null : left.Equals(right);
        }
    }
}
