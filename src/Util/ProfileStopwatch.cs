/*
 * Accumulates timings over many Start/Stop pairs. Each Stop adds the finished interval to running
 * totals, records the longest interval and resets the inner stopwatch for the next pair.
 */
using System;
using System.Diagnostics;

namespace MeldeRix.Util
{
    public class ProfileStopwatch
    {
        /// <summary>
        /// How often Start has been called
        /// </summary>
        public int StartCount { get; private set; }
        public long ElapsedTicks { get; private set; }
        public long ElapsedMilliseconds { get; private set; }
        public long MaxTicks { get; private set; }

        readonly Stopwatch watch = new Stopwatch();

        public void Start()
        {
            this.StartCount++;
            watch.Start();
        }

        public void Stop()
        {
            watch.Stop();
            this.ElapsedTicks += watch.ElapsedTicks;
            // Whole milliseconds are truncated per interval, so two 1.6 ms intervals add up to 2,
            // not 3.
            this.ElapsedMilliseconds += watch.ElapsedMilliseconds;
            this.MaxTicks = Math.Max(this.MaxTicks, watch.ElapsedTicks);
            watch.Reset();
        }

        public void Reset()
        {
            this.StartCount = 0;
            this.ElapsedTicks = 0;
            this.ElapsedMilliseconds = 0;
            this.MaxTicks = 0;
        }

        /// <summary>
        /// Integer division by StartCount throws DivideByZeroException before the first Start or
        /// after Reset. Intervals of 100 and 300 ticks give an average of 200.
        /// </summary>
        public long AverageTicks { get { return this.ElapsedTicks / this.StartCount; } }
        public long AverageMilliseconds { get { return this.ElapsedMilliseconds / this.StartCount; } }

    }
}
