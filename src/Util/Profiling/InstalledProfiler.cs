/*
 * Holds one profiler per AppDomain, created lazily as a Profiler or a DummyProfiler depending on
 * UbvsIniParams.EnableProfiling. Reloading those parameters clears it, so the next GetInstance
 * rebuilds it from the new setting. Performance tests can force a real Profiler into another
 * AppDomain.
 */
using System;
using System.Threading;
using System.Reflection;

namespace MeldeRix.Util.Profiling
{
    public static class InstalledProfiler
    {
        static InstalledProfiler()
        {
            UbvsIniParams.Reloaded += (s, e) =>
            {
                ResetInstance();
            };
        }

        private class CrossAppDomainInstaller : MarshalByRefObject
        {
            public CrossAppDomainInstaller()
            {
                var profiler = new Profiler();
                // Keeps a Profiler that is already installed and installs this one if none exists,
                // but refuses when a DummyProfiler or another IProfiler was already chosen.
                if (Interlocked.CompareExchange(ref instance, profiler, null) is var usedProfiler &&
                    !(usedProfiler is null || usedProfiler is Profiler))
                {
                    throw new InvalidOperationException($"Could not install {nameof(Profiler)} " +
                        $"for performance testing. Another instance was already found.");
                }

                Profiler = ((Profiler)instance);
            }

            public Profiler Profiler { get; private set; }
        }

        private static volatile IProfiler instance;

        public static IProfiler GetInstance()
        {
            if (instance is null)
            {
                var newInstance = UbvsIniParams.EnableProfiling ? (IProfiler)new Profiler() : new DummyProfiler();
                // Racing callers may each build an instance; CompareExchange stores only the
                // first, and every caller returns that stored one.
                return Interlocked.CompareExchange(ref instance, newInstance, null) ?? newInstance;
            }
            return instance;
        }

        public static Profiler InstallPerformanceTestInstance(AppDomain appDomain)
        {
            Assembly myasm = Assembly.GetAssembly(typeof(InstalledProfiler));
            // The installer's constructor runs inside the target domain, so it sets that domain's
            // static instance; Profiler derives from MarshalByRefObject, so the caller gets a
            // proxy to it.
            CrossAppDomainInstaller installer = (CrossAppDomainInstaller)appDomain.CreateInstanceAndUnwrap(
              myasm.FullName, typeof(CrossAppDomainInstaller).FullName,
              false, BindingFlags.Default, null,
              new Object[] { }, null, null);

            return installer.Profiler;
        }

        public static void ResetInstance()
        {
            instance = null;
        }

        public static IDisposable EnterScope(string name)
        {
            return GetInstance().EnterScope(name);
        }
    }
}
