/*
 * Accumulates the call count and the total and longest durations, in ticks, for one named scope.
 * AddCall updates all three under a lock, and the second constructor rebuilds an entry from stored
 * values. The class is serializable and does not derive from MarshalByRefObject, so it crosses
 * AppDomain boundaries as a copy.
 */
using System;

namespace MeldeRix.Util.Profiling
{
    [Serializable]
    public class ScopeInfo
    {
        private readonly object instanceLock = new object();
        private long totalDurationInTicks;
        private long maxDurationInTicks;

        public ScopeInfo(string name)
        {
            Name = name;
        }

        public ScopeInfo(string name, int calls, long totalDurationInTicks, long maxDurationInTicks)
        {
            Name = name;
            Calls = calls;
            this.totalDurationInTicks = totalDurationInTicks;
            this.maxDurationInTicks = maxDurationInTicks;
        }

        public string Name { get; private set; }
        public int Calls { get; private set; }

        public TimeSpan TotalDuration => TimeSpan.FromTicks(totalDurationInTicks);
        public TimeSpan MaxDuration => TimeSpan.FromTicks(maxDurationInTicks);

        public void AddCall(long durationInTicks)
        {
            lock (instanceLock)
            {
                ++Calls;
                this.totalDurationInTicks += durationInTicks;
                // Max keeps only the single longest call; for example, calls of 5 and 3 ticks give
                // a total of 8 and a max of 5.
                if (durationInTicks > this.maxDurationInTicks)
                {
                    this.maxDurationInTicks = durationInTicks;
                }
            }
        }
    }
}
