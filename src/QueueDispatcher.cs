using System;
using System.Collections.Concurrent;
using System.Threading;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// A dispatcher with a thread of its own that runs the queued actions one after the other, in
    /// the order they were queued. Called from its own thread, an action runs at once, so an
    /// action may queue further work without waiting for itself.
    /// </summary>
    public class QueueDispatcher : IDispatcher, IDisposable
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly IExceptionHandler exceptionHandler;
        private readonly Thread thread;
        private bool disposed;

        /// <summary>
        /// Starts the thread (a background thread, so it does not keep the process alive).
        /// Exceptions thrown by actions go to the exception handler and the next action runs.
        /// </summary>
        public QueueDispatcher(string name, IExceptionHandler exceptionHandler)
        {
            this.exceptionHandler = exceptionHandler ?? throw new ArgumentNullException(nameof(exceptionHandler));
            thread = new Thread(Run)
            {
                Name = name,
                IsBackground = true,
            };
            thread.Start();
        }

        /// <summary>
        /// True on the dispatcher's own thread.
        /// </summary>
        public bool CheckAccess() => Thread.CurrentThread == thread;

        /// <summary>
        /// Runs the action now on the dispatcher thread, otherwise queues it and returns without
        /// waiting for it. After Dispose, new actions are dropped.
        /// </summary>
        public void InvokeIfRequired(Action action)
        {
            if (CheckAccess())
            {
                action();
                return;
            }

            if (!queue.IsAddingCompleted)
            {
                try
                {
                    queue.Add(action);
                }
                catch (InvalidOperationException)
                {
                    // Dispose completed the queue between the check and the add.
                }
            }
        }

        public void InvokeIfRequired(Action<object> action, object param)
        {
            InvokeIfRequired(() => action(param));
        }

        private void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    exceptionHandler.ReportException(e);
                }
            }
        }

        /// <summary>
        /// Lets the actions already queued run, then ends the thread. Called from another thread,
        /// it waits for the end; called from an action, it returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            queue.CompleteAdding();
            if (!CheckAccess())
            {
                thread.Join();
            }
        }
    }
}
