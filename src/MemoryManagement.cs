/*
 * Runs a forced full garbage collection on a background job queue and then reports through the
 * debug window which tracked instances survived it. Callers enqueue the collection with
 * BeginFullGarbageCollection and can block on Wait until the queue signals that its jobs are done.
 */
using System;
using System.Runtime.CompilerServices;

using MeldeRix.Util;

namespace MeldeRix
{
    public class MemoryManagement
    {
        private static readonly AsyncJobQueue<Action> queue;

        private MemoryManagement() { }

        static MemoryManagement()
        {
            queue = new AsyncJobQueue<Action>(ExceptionHandler.GlobalInstance);
            // Each queued item is a delegate, so processing an item just means invoking it.
            queue.ProcessItem += (s, action) => action.Invoke();
        }

        public static void BeginFullGarbageCollection()
        {
            DebugWin.WriteLine("Registered Cleanup");
            queue.EnqueueItem(() => FullGarbageCollection());
        }


        public static void Wait()
        {
            queue.FinishedAllJobs.WaitOne();
        }

        private static void FullGarbageCollection()
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

            GC.WaitForFullGCComplete();

            // Wait for all finalizers to run, this should help finalize all objects
            GC.WaitForPendingFinalizers();

            // Check which objects are still reachable
            string stillAliveObjects = InstanceTracker.ToString(false);
            // An empty report means the tracker listed no surviving objects after finalizers ran;
            // anything else is printed as a leak.
            if (string.IsNullOrEmpty(stillAliveObjects))
            {
                DebugWin.WriteLine("All tracked managed memory has been freed");
            }
            else
            {
                DebugWin.WriteLine("Memory leak detected: Still referenced objects: " + Environment.NewLine + stillAliveObjects);
            }
        }
    }
}
