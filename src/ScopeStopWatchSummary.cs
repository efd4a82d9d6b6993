/*
 * Three stopwatches report elapsed milliseconds. The stream and toolpath watches start when the
 * object is created and can only be stopped. The scope watch runs only between StartScope and
 * StopScope and adds up time over repeated start/stop pairs.
 */
using System.Diagnostics;

namespace MeldeRix
{
    public class ScopeStopWatchSummary
    {
        public void StartScope()
        {
            scopeStopwatch.Start();
        }

        public void StopScope()
        {
            scopeStopwatch.Stop();
        }

        public void StopStream()
        {
            streamStopwatch.Stop();
        }

        public void StopToolpathWatch()
        {
            toolpathStopwatch.Stop();
        }

        public long GetScopeElapsedMilliSeconds()
        {
            return scopeStopwatch.ElapsedMilliseconds;
        }

        public long GetStreamElapsedMilliSeconds()
        {
            return streamStopwatch.ElapsedMilliseconds;
        }

        public long GetToolpathElapsedMilliSeconds()
        {
            return toolpathStopwatch.ElapsedMilliseconds;
        }

        private readonly Stopwatch scopeStopwatch = new Stopwatch();
        /// <summary>
        /// StartNew begins timing at construction, and nothing here restarts these two watches.
        /// </summary>
        private readonly Stopwatch streamStopwatch = Stopwatch.StartNew();
        private readonly Stopwatch toolpathStopwatch = Stopwatch.StartNew();
    }
}
