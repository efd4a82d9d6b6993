using System;

namespace MeldeRix
{
    /// <summary>
    /// Raised by an IExpensiveComputationHandler when an expensive area is entered or left, so a
    /// listener can show or hide that a long job is running.
    /// </summary>
    public class ExpensiveComputationProgressEventArgs : EventArgs
    {
        public ExpensiveComputationProgressEventArgs(bool isRunning, ExpensiveComputationJobType? job)
        {
            IsRunning = isRunning;
            Job = job;
        }

        /// <summary>
        /// Whether an expensive computation is running after this change.
        /// </summary>
        public bool IsRunning { get; }

        /// <summary>
        /// The kind of job, when the area was entered with one.
        /// </summary>
        public ExpensiveComputationJobType? Job { get; }
    }
}
