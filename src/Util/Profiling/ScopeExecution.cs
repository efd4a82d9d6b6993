using System;
using System.Diagnostics;

namespace MeldeRix.Util.Profiling
{
    /// <summary>
    /// One run of a profiled scope, from Profiler.EnterScope until Dispose, which books the time
    /// to the scope and leaves it in the profiler.
    /// </summary>
    internal sealed class ScopeExecution : IDisposable
    {
        private readonly ScopeInfo info;
        private readonly Profiler profiler;
        private readonly Stopwatch stopwatch;
        private bool disposed;

        public ScopeExecution(ScopeInfo info, Profiler profiler)
        {
            this.info = info;
            this.profiler = profiler;
            stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Only the first call counts, so the profiler's depth stays balanced.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;

            stopwatch.Stop();
            info.AddCall(stopwatch.Elapsed.Ticks);
            profiler.LeaveScope();
        }
    }
}
