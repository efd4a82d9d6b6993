/*
 * Runs a background loop that walks a list of operations, and each operation's list of moves, in
 * index order, calling overridable hooks as each item becomes ready. Both lists may still be
 * growing while walked: the loop rechecks Count and IsComplete and waits IdleDuration whenever
 * nothing is ready. The constructor checks its dependencies and starts the loop unless start is
 * false. Start, AbortAndWait and Dispose share one lock, the cancellation source and the running
 * task. Cancellation ends in the Cancel hook; any other exception goes to the Exception hook and
 * then to the exception handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Util;

namespace MeldeRix {
    public abstract class AsyncOperationWalker<TOperation, TMove> : IDisposable where TOperation : IOperation<TMove> where TMove : IMove {
        private bool disposed;
        private Task collectingTask;
        private readonly object instanceLock = new object();
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Number of newest moves held back while their operation is incomplete, e.g. with 2, an
        /// incomplete operation holding 5 moves has only indices 0 to 2 processed.
        /// </summary>
        private readonly int moveForerun;

        /// <summary>
        /// Delay between polls when no operation or move is ready; it is read at each wait, so a
        /// change applies from the next wait on.
        /// </summary>
        public TimeSpan IdleDuration { get; set; } = TimeSpan.FromMilliseconds(100);


        public AsyncOperationWalker(IOperationList<TOperation, TMove> operationList, IExceptionHandler exceptionHandler, bool start = true, int moveForerun = 0) {
            InstanceTracker.Register(GetType());

            OperationList = operationList ?? throw new ArgumentNullException(nameof(operationList));
            ExceptionHandler = exceptionHandler ?? throw new ArgumentNullException(nameof(exceptionHandler));

            this.moveForerun = moveForerun;

            cancellationTokenSource = new CancellationTokenSource();
            if (start) {
                Start();
            }
        }

        /// <summary>
        /// The finalizer only unregisters the type; it does not cancel or wait for the loop.
        /// </summary>
        ~AsyncOperationWalker() {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposed) {
                return;
            }
            // The disposed flag ensures this unregister happens at most once.
            InstanceTracker.Unregister(GetType());
            if (disposing) {
                AbortAndWait();
            }
            disposed = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public IOperationList<TOperation, TMove> OperationList { get; private set; }

        public IExceptionHandler ExceptionHandler { get; private set; }

        private async Task CreateOperationWalkingTask(CancellationToken token) {
            try {
                await Task.Run(async () => {
                    int opIdx = 0;
                    // The loop keeps going while more operations may arrive or some are
                    // unprocessed; a list that is already complete and empty goes straight to
                    // Completed.
                    while (!OperationList.IsComplete || opIdx < OperationList.Count) {
                        token.ThrowIfCancellationRequested();
                        if (opIdx < OperationList.Count) {
                            TOperation operation = OperationList[opIdx];
                            await BeginOperation(operation, opIdx);
                            token.ThrowIfCancellationRequested();
                            int moveIdx = 0;
                            while (!operation.IsComplete || moveIdx < operation.Count) {
                                // A move is taken once it exists and either the operation is
                                // complete or it lies outside the held-back forerun, e.g. Count 5,
                                // forerun 2: indices below 3.
                                if (moveIdx < operation.Count && (operation.IsComplete || moveIdx < operation.Count - moveForerun)) {
                                    TMove move = operation[moveIdx];
                                    await ProcessMove(operation, opIdx, move, moveIdx);
                                    moveIdx++;
                                }
                                else {
                                    await Task.Delay(IdleDuration);
                                }
                                token.ThrowIfCancellationRequested();
                            }
                            await OperationCompleted(operation, opIdx);
                            opIdx++;
                        }
                        else {
                            await Task.Delay(IdleDuration);
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    await Completed();

                    // IsComplete becomes true only after the Completed hook returns; the cancel
                    // and exception paths leave it false.
                    IsComplete = true;
                    IsRunning = false;
                }, token);
            }
            catch (OperationCanceledException) {
                await Cancel();
            }
            catch (Exception e) {
                await Exception(e);
                ExceptionHandler.ReportException(e);
            }
        }

        protected virtual Task Completed() {
            return Task.CompletedTask;
        }

        protected virtual Task BeginOperation(TOperation operation, int opIdx) {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Awaited for each move before the next one is read, so moves are processed one at a time.
        /// </summary>
        protected abstract Task ProcessMove(TOperation operation, int opIdx, TMove move, int moveIdx);

        protected virtual Task OperationCompleted(TOperation operation, int opIdx) {
            return Task.CompletedTask;
        }

        protected virtual Task Cancel() {
            return Task.CompletedTask;
        }

        protected virtual Task Exception(Exception e) {
            return Task.CompletedTask;
        }

        protected void Start() {
            lock(instanceLock) {
                if (OperationList == null)
                    throw new InvalidOperationException("OperationList is not set");
                if (IsRunning) {
                    throw new InvalidOperationException("AsyncOperationWalker is already running.");
                }
                // IsRunning is set under the lock before the task starts, so a second Start call
                // throws.
                IsRunning = true;
                collectingTask = CreateOperationWalkingTask(cancellationTokenSource.Token);
            }
        }

        public void AbortAndWait() {
            lock(instanceLock) {
                if (collectingTask != null) {
                    cancellationTokenSource.Cancel();
                    // The walking task handles cancellation and other exceptions itself, so this
                    // wait normally returns once the loop and its hooks have finished.
                    collectingTask.Wait();
                    collectingTask.Dispose();
                    IsRunning = false;
                    cancellationTokenSource.Dispose();
                    // A fresh source lets Start run again; the CancellationToken property then
                    // returns the new token.
                    cancellationTokenSource = new CancellationTokenSource();
                }
            }
        }

        /// <summary>
        /// Null until Start has run.
        /// </summary>
        public IAsyncResult AsyncResult => collectingTask;
        public CancellationToken CancellationToken => cancellationTokenSource.Token;
        public bool IsRunning { get; private set; }
        public bool IsComplete { get; private set; }
    }
}
