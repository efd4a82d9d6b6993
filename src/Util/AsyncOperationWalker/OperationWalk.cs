using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix.Util.AsyncOperationWalker
{
    /// <summary>
    /// This class defines a session for an <see cref="AsyncOperationWalker{TOperation, TMove}"/>.
    /// Therefore, it is tied to a specific list of operations.
    /// </summary>
    /// <remarks>
    /// Specific processing tasks result in subclassed instances of this class.
    /// </remarks>
    public class OperationWalk<TOperation, TMove> : IDisposable
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        /// <summary>
        /// Progress is replaced as a whole, never mutated, so readers on other threads always see a
        /// matching pair. (-1, -1) means nothing is finished. Only the walking task writes it.
        /// </summary>
        private volatile Progress progress = new Progress(-1,-1);

        /// <summary>
        /// Constructs an instance of <see cref="OperationWalk{TOperation, TMove}"/>
        /// </summary>
        public OperationWalk(OperationWalkerSettings<TOperation, TMove> settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        ~OperationWalk()
        {
            // Derived classes receive false here and must not touch other managed objects on that
            // path.
            Dispose(false);
        }

        /// <summary>
        /// The derived class can optionally handle disposal here.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stores the settings fro the <see cref="AsyncOperationWalker{TOperation, TMove}"/> that created this session.
        /// </summary>
        protected OperationWalkerSettings<TOperation, TMove> Settings { get; set; }

        /// <summary>
        /// Processes a move.
        /// </summary>
        public virtual Task ProcessMoveAsync(TOperation operation, int opIdx, TMove move, int moveIdx, CancellationToken token) => Task.CompletedTask;

        /// <summary>
        /// Processes functionality that is needed before the first move is processed.
        /// </summary>
        public virtual Task SetUpAsync(CancellationToken token) => Task.CompletedTask;

        /// <summary>
        /// Processes functionality that needs to happen before a new operation is started.
        /// </summary>
        public virtual Task OperationBeginAsync(TOperation operation, int opIdx, CancellationToken token) => Task.CompletedTask;

        /// <summary>
        /// Process functionality that needs to happen after an operation has completed.
        /// </summary>
        public virtual Task OperationCompleteAsync(TOperation operation, int opIdx, CancellationToken token) => Task.CompletedTask;

        /// <summary>
        /// Processes functionality that needs to happen after processing the last move.
        /// </summary>
        public virtual void TearDown() { }

        /// <summary>
        /// This method is executed if the walker has finished processing successfully.
        /// </summary>
        public virtual void Complete() { }

        /// <summary>
        /// This method is excecuted if the walker finished because it was cancelled.
        /// </summary>
        public virtual void Cancel() { }

        /// <summary>
        /// This method is executed if the walker is cancelled due to an exception.
        /// </summary>
        public virtual void Exception(Exception e) { }

        /// <summary>
        /// Marks a move form the current operation as processed.
        /// </summary>
        public void FinishedMove()
        {
            // MoveIdx is the index of the last finished move in the operation after OperationIdx.
            // The first finished move turns -1 into 0.
            progress = new Progress(progress.OperationIdx, progress.MoveIdx + 1);
        }

        /// <summary>
        /// Marks an operation as processed.
        /// </summary>
        public void FinishedOperation()
        {
            // OperationIdx is the index of the last fully finished operation; the move index
            // restarts at -1 for the next one.
            progress = new Progress(progress.OperationIdx + 1, -1);
        }

        public bool HasFinished(int operationIdx, int moveIdx)
        {
            var localProgress = progress;
            // With progress (1, 4), operations 0 and 1 are done and operation 2 has moves 0 to 4
            // done. HasFinished(1, 100) and HasFinished(2, 4) are true, while HasFinished(2, 5)
            // and HasFinished(3, 0) are false.
            return localProgress.OperationIdx >= operationIdx || (localProgress.OperationIdx == operationIdx - 1 && localProgress.MoveIdx >= moveIdx);
        }

        /// <summary>
        /// Container class for holding the progress indices
        /// </summary>
        private class Progress
        {
            public int OperationIdx;
            public int MoveIdx;

            public Progress(int operationIdx, int moveIdx)
            {
                OperationIdx = operationIdx;
                MoveIdx = moveIdx;
            }
        }
    }
}
