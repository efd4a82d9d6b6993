/*
 * Serves as the profiler when profiling is off: scopes record nothing, every duration reads as
 * zero, and the report is a fixed hint.
 */
using System;

namespace MeldeRix.Util.Profiling
{
    public class DummyProfiler : MarshalByRefObject, IProfiler
    {
        public IDisposable EnterScope(string name)
        {
            // A using statement accepts null and skips Dispose, so callers need no check.
            return null;
        }

        public void Reset() { }

        public string GetReport()
        {
            return "Profiling is disabled, please enable UbvsIniParams.EnableProfiling";
        }

        public double GetMiliseconds(string name)
        {
            return 0;
        }
    }
}
