using System;

namespace MeldeRix
{
    /// <summary>
    /// Counts the expensive areas entered and not yet left, from any thread, and raises
    /// ProgressChanged on each entry and exit: IsRunning tells whether any area is still open
    /// afterwards, Job is the job of the area entered or left. The event is raised on the thread
    /// that enters or leaves. Whether the caller is the UI thread, and the id of the job's owner,
    /// do not change the count.
    /// </summary>
    public class ExpensiveComputationHandler : IExpensiveComputationHandler
    {
        private readonly object sync = new object();
        private int openAreas;

        public event EventHandler<ExpensiveComputationProgressEventArgs> ProgressChanged;

        public ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread)
        {
            return Enter(null);
        }

        public ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread, ExpensiveComputationJobType job, object id)
        {
            return Enter(job);
        }

        private ExpensiveAreaLeaveNotifier Enter(ExpensiveComputationJobType? job)
        {
            lock (sync)
            {
                openAreas++;
            }

            ProgressChanged?.Invoke(this, new ExpensiveComputationProgressEventArgs(true, job));
            return new LeaveNotifier(this, job);
        }

        private void Leave(ExpensiveComputationJobType? job)
        {
            bool isRunning;
            lock (sync)
            {
                openAreas--;
                isRunning = openAreas > 0;
            }

            ProgressChanged?.Invoke(this, new ExpensiveComputationProgressEventArgs(isRunning, job));
        }

        /// <summary>
        /// Leaves the area once, on LeaveExpensiveArea or Dispose.
        /// </summary>
        private class LeaveNotifier : ExpensiveAreaLeaveNotifier
        {
            private readonly ExpensiveComputationHandler handler;
            private readonly ExpensiveComputationJobType? job;

            public LeaveNotifier(ExpensiveComputationHandler handler, ExpensiveComputationJobType? job)
            {
                this.handler = handler;
                this.job = job;
            }

            protected override void DoLeaveExpensiveArea()
            {
                handler.Leave(job);
            }
        }
    }
}
