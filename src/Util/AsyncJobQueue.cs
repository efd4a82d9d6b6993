/*
 * Runs queued items one at a time on a single worker thread, handing each to the ProcessItem
 * subscribers. EnqueueItem appends to an enqueue list under a lock and starts the worker if none
 * exists. The worker drains a separate dequeue list without locking, and swaps the two lists under
 * the lock once the dequeue list is empty. A manual reset event is reset on each enqueue and set
 * when both lists are empty, which is what WaitForQueue blocks on. Dispose sets a flag that the
 * loop checks before each item, then joins the worker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace MeldeRix.Util
{
    public class AsyncJobQueue<T> : IDisposable
    {
        public delegate void AsyncJobQueueProcessHandler(object sender, T item);
        public event AsyncJobQueueProcessHandler ProcessItem;
        /// <summary>
        /// True from any enqueue until the worker finds both lists empty.
        /// </summary>
        public bool JobInProgress { get; private set; }
        /// <summary>
        /// When false, an idle worker clears its thread field and exits, so the next enqueue starts
        /// a new thread. When true, the idle worker keeps looping with Thread.Sleep(0).
        /// </summary>
        public bool KeepBackgroundThreadRunning { get; set; }

        Thread queueProcessingThread;
        private readonly object syncObjectForJobQueue = new object();
        private readonly object syncObjectForThreadLoop = new object();
        /// <summary>
        /// Callers only touch jobQueueEnqueue, under syncObjectForJobQueue. Only the worker reads
        /// jobQueueDequeue, which is why it can be drained without the lock.
        /// </summary>
        LinkedList<T> jobQueueEnqueue = new LinkedList<T>(), jobQueueDequeue = new LinkedList<T>();
        bool JobInEnqueue;
        /// <summary>
        /// Starts signalled, so waiting on a queue that never received an item returns at once.
        /// </summary>
        ManualResetEvent jobInProgressEvent = new ManualResetEvent(true);
        bool disposingStarted;
        bool disposingCompleted;

        #region for using in processItem in synchronized way
        /// <summary>
        /// When true, EnqueueItem waits for the queue to drain and then runs the handler on the
        /// caller's thread instead of queuing.
        /// </summary>
        public bool SynchronizedProcessing = false;
        #endregion

        private readonly IExceptionHandler exceptionHandler;

        /// <summary>
        /// Signalled while no item is queued or in progress.
        /// </summary>
        public WaitHandle FinishedAllJobs => jobInProgressEvent;

        public AsyncJobQueue(IExceptionHandler exceptionHandler)
        {
            this.exceptionHandler = exceptionHandler;
        }

        public void EnqueueItem(T item)
        {
            if (SynchronizedProcessing)
            {
                WaitForQueue();
                if (ProcessItem != null) ProcessItem(this, item);
                return;
            }
            // enqueues item and starts thread if not already started
            lock (syncObjectForJobQueue)
            {
                if (queueProcessingThread == null)
                {
                    queueProcessingThread = new Thread(ThreadCallback);
                    queueProcessingThread.Start();
                }
                jobQueueEnqueue.AddLast(item);
                JobInEnqueue = true;
                JobInProgress = true;
                // The reset happens under the same lock the worker holds when it checks for
                // emptiness and sets the event, so the event cannot be set between adding this
                // item and resetting it.
                jobInProgressEvent.Reset();
            }
        }

        public void WaitForQueue()
        {
            jobInProgressEvent.WaitOne();
        }

        public bool WaitForQueue(TimeSpan span)
        {
            return jobInProgressEvent.WaitOne(span);
        }

        #region IDisposable methods

        ~AsyncJobQueue()
        {
            Dispose(false);
        }

        void Dispose(bool disposing)
        {
            if (!disposingCompleted)
            {
                // The flag stops the loop before its next item, so items still queued are not
                // processed. Join waits only for the item currently in the handler.
                disposingStarted = true;
                Thread threadToJoin;
                lock (syncObjectForJobQueue)
                {
                    threadToJoin = queueProcessingThread;
                }
                if (threadToJoin != null)
                {
                    threadToJoin.Join();
                }
                disposingCompleted = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion

        #region thread functions

        void ThreadCallback()
        {
            // A new worker blocks here until a previous worker, which has already cleared
            // queueProcessingThread, finishes its last iteration, so two loops never run at once.
            lock (syncObjectForThreadLoop)
            {
                ThreadLoop();
            }
        }

        void ThreadLoop()
        {
            bool mustRaiseEmptyQueue = false;
            while (true)
            {
                if (disposingStarted)
                {
                    break;
                }
                bool areMoreObjectsInQueue = true;

                bool isBackgroundRunningTask = false;

                T jobItem = default(T);
                if (jobQueueDequeue.Count != 0)
                {
                    jobItem = jobQueueDequeue.First.Value;
                    jobQueueDequeue.RemoveFirst();
                }
                else
                {
                    lock (syncObjectForJobQueue)
                    {
                        if (JobInEnqueue)
                        {
                            // swap queue
                            LinkedList<T> helperQueue = jobQueueEnqueue;
                            jobQueueEnqueue = jobQueueDequeue;
                            jobQueueDequeue = helperQueue;
                            JobInEnqueue = false;
                            // After the swap, the enqueue list is the old, empty dequeue list.
                            // Looping back reads the swapped-in items and rechecks
                            // disposingStarted first.
                            continue;
                        }
                        else
                        {
                            JobInProgress = false;
                            jobInProgressEvent.Set();
                            areMoreObjectsInQueue = false;
                            if (!KeepBackgroundThreadRunning)
                            {
                                // Clearing this under the enqueue lock means a later EnqueueItem
                                // sees null and starts a fresh thread, while this worker breaks
                                // out below.
                                queueProcessingThread = null;
                                isBackgroundRunningTask = true;
                            }
                        }
                    }
                }
                if (areMoreObjectsInQueue)
                {
                    mustRaiseEmptyQueue = true;
                    try
                    {
                        if (ProcessItem != null) ProcessItem(this, jobItem);
                    }
                    catch (Exception e)
                    {
                        // A throwing handler is reported and the loop moves on to the next item.
                        exceptionHandler.ReportException(e);
                    }
                }
                else
                {
                    if (mustRaiseEmptyQueue)
                    {
                        mustRaiseEmptyQueue = false;
                    }
                    if (isBackgroundRunningTask)
                    {
                        break;
                    }
                    // Reached only when KeepBackgroundThreadRunning is true; the idle worker
                    // yields its time slice and polls again instead of blocking.
                    Thread.Sleep(0);
                }
            }
        }
        #endregion
    }
}
