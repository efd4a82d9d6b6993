/*
 * Records how often and how long named code scopes run, and prints the results as an aligned
 * table. EnterScope creates or reuses a ScopeInfo per name and hands it, with this profiler, to a
 * ScopeExecution; LeaveScope closes one level of nesting. A stopwatch runs only while at least one
 * scope is open, so the total counts outer scopes once even when scopes nest. All shared state is
 * guarded by instanceLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Globalization;

namespace MeldeRix.Util.Profiling
{
    /// <summary>
    /// A simple reuseable profiler class.
    /// </summary>
    public class Profiler : MarshalByRefObject, IProfiler
    {
        private readonly Dictionary<string, ScopeInfo> scopeInfos = new Dictionary<string, ScopeInfo>();
        private readonly Stopwatch totalDurationTimer = new Stopwatch();
        private TimeSpan totalDuration = TimeSpan.Zero;
        private readonly object instanceLock = new object();
        /// <summary>
        /// Number of scopes currently open; the stopwatch starts when this goes from 0 to 1 and
        /// stops when it returns to 0.
        /// </summary>
        private int callStackDepth;
        /// <summary>
        /// Longest scope name seen so far, used to pad names into one column in the report.
        /// </summary>
        private int maxNameLength;

        public IDisposable EnterScope(string name)
        {
            lock (instanceLock)
            {
                ScopeInfo info;
                if (!scopeInfos.TryGetValue(name, out info))
                {
                    info = new ScopeInfo(name);
                    scopeInfos.Add(name, info);

                    if (maxNameLength < name.Length)
                    {
                        maxNameLength = name.Length;
                    }
                }

                // Only the outermost scope starts the timer; nested entries just raise the depth.
                if (callStackDepth++ == 0)
                {
                    totalDurationTimer.Start();
                }

                return new ScopeExecution(info, this);
            }
        }

        public void Reset()
        {
            lock (instanceLock)
            {
                scopeInfos.Clear();
                totalDurationTimer.Reset();
                totalDuration = TimeSpan.Zero;
            }
        }

        public string GetReport()
        {
            lock (instanceLock)
            {
                return FormatScopeInfos(scopeInfos.Values, totalDuration, maxNameLength);
            }
        }

        public void LeaveScope()
        {
            lock (instanceLock)
            {
                if (--callStackDepth == 0)
                {
                    totalDurationTimer.Stop();
                    // Each outermost span is added to totalDuration and the stopwatch is reset, so
                    // gaps in which no scope is open are not counted.
                    totalDuration += totalDurationTimer.Elapsed;
                    totalDurationTimer.Reset();
                }
            }
        }

        public IReadOnlyDictionary<string, ScopeInfo> ScopeInfos => scopeInfos;

        /// <summary>
        /// Gets the duration in miliseconds of a profiling scope.
        /// Indicates how time spend specific method/piece of code
        /// </summary>
        public double GetMiliseconds(string name)
        {
            // Reads the dictionary under instanceLock.
            lock (instanceLock)
            {
                if (!scopeInfos.TryGetValue(name, out var info))
                {
                    // An unknown name reads as zero, as in DummyProfiler.
                    return 0;
                }

                return info.TotalDuration.TotalMilliseconds;
            }
        }

        public static string FormatScopeInfos(IEnumerable<ScopeInfo> scopeInfos, TimeSpan totalDuration, int maxNameLength)
        {
            var builder = new StringBuilder();
            var numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone(); // Clone to avoid modifying global InvariantCulture
            // With a space as the group separator, 1234567 calls print as 1 234 567.
            numberFormat.NumberGroupSeparator = " ";
            foreach (var item in scopeInfos.OrderByDescending(x => x.TotalDuration))
            {
                builder.Append(item.Name);
                // maxNameLength must be at least each name's length, otherwise the repeat count
                // goes negative and Append throws.
                builder.Append(' ', maxNameLength - item.Name.Length + 1);

                var calls = item.Calls.ToString("N0", numberFormat);
                var totalMs = item.TotalDuration.TotalMilliseconds.ToString("N0", numberFormat);
                var averageMs = (item.TotalDuration.TotalMilliseconds / item.Calls).ToString("N2", numberFormat);
                var maxMs = item.MaxDuration.TotalMilliseconds.ToString("N0", numberFormat);
                // Share of the overall total; for example 250 ms out of 1000 ms gives 0.25, shown
                // as a percentage in the current culture.
                var percent = ((double)item.TotalDuration.Ticks / (double)totalDuration.Ticks).ToString("P");

                builder.AppendLine(
                    $":{calls,15} calls, {totalMs,10} ms, {averageMs,10} ms per call, {maxMs,10} ms max, {percent:P}");
            }

            builder.AppendLine();
            // The total is cut to whole milliseconds, so 1234.9 ms prints as 1 234.
            var filteredTotalMs = ((int)totalDuration.TotalMilliseconds).ToString("N0", numberFormat);
            builder.AppendLine($"total ms: {filteredTotalMs}");

            return builder.ToString();
        }
    }
}
