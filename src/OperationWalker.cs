/*
 * Walks a list of operations that may still be growing, on a background task, and hands each move
 * to a subclass in order, polling while items are not yet ready. Start creates a cancellation
 * source and launches the walk. AbortAndWait cancels the walk and blocks until it stops, and
 * Dispose calls AbortAndWait. For each operation the walk calls BeginOperation, then ProcessMove
 * once per move, then OperationCompleted. Completed runs once the list is complete and fully
 * visited. Cancellation ends the walk silently, and any other exception is passed to
 * ExceptionHandler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix
{
    public abstract class OperationWalker<TOperation,TMove> : IDisposable where TOperation : IOperation<TMove> where TMove : IMove
    {
        /// <summary>
        /// Serializes Start and AbortAndWait so starting and aborting cannot interleave.
        /// </summary>
        private readonly object instanceLock = new object();

        /// <summary>
        /// Delay between polls when no operation or move is ready yet.
        /// </summary>
        public TimeSpan IdleDuration { get; set; } = TimeSpan.FromMilliseconds(100);

        public OperationWalker(IOperationList<TOperation, TMove> operationList,Util.IExceptionHandler exceptionHandler, bool start = true, int moveForerun = 0 )
        {
            OperationList = operationList ?? throw new ArgumentNullException(nameof(operationList));
            ExceptionHandler = exceptionHandler ?? throw new ArgumentNullException(nameof(exceptionHandler));
            this.moveForerun = moveForerun;
            if (start)
            {
                Start();
            }
        }

        /// <summary>
        /// The finalizer path skips AbortAndWait, so a running walk is only cancelled through an
        /// explicit Dispose.
        /// </summary>
        ~OperationWalker() { Dispose(false); }


        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                AbortAndWait();
            }
            disposed = true;
        }
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public IOperationList<TOperation, TMove> OperationList { get; private set; }
        public Util.IExceptionHandler ExceptionHandler { get; private set; }

        private async Task CreateOperationWalkingTask(CancellationToken token)
       {
            try
            {

                await Task.Run(async () =>
                {
                    var opIdx = 0;
                    // Walking by index picks up operations appended after the walk began; the loop
                    // exits only when the list reports complete and every index has been visited.
                    while (!OperationList.IsComplete || opIdx < OperationList.Count)
                    {
                        token.ThrowIfCancellationRequested();
                        if (opIdx < OperationList.Count)
                        {
                            var operation = OperationList[opIdx];
                            await BeginOperation(token, operation, opIdx);
                            token.ThrowIfCancellationRequested();


                            var moveIdx = 0;
                            while (!operation.IsComplete || moveIdx < operation.Count)
                            {
                                // Moves near the end of an incomplete operation are held back. For
                                // example, with moveForerun 2, an incomplete operation and Count
                                // 5, moves 0 to 2 are processed while 3 and 4 wait until Count
                                // grows or the operation completes.
                                if (moveIdx < operation.Count && (operation.IsComplete || moveIdx < operation.Count - moveForerun))
                                {
                                    var move = operation[moveIdx];
                                    await ProcessMove(token, operation, opIdx, move, moveIdx);
                                    moveIdx++;

                                }
                                else
                                {
                                    await Task.Delay(IdleDuration);
                                }
                                token.ThrowIfCancellationRequested();
                            }
                            await OperationCompleted(token, operation, opIdx);

                            opIdx++;

                        }
                        else
                        {
                            await Task.Delay(IdleDuration);
                        }

                    }
                    // Checking here keeps a cancelled walk from setting IsComplete or calling
                    // Completed.
                    token.ThrowIfCancellationRequested();
                    IsComplete = true;
                    IsRunning = false;
                    await Completed(token);
                    return;
                }, token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Exceptions are swallowed after reporting, so the task itself finishes without
                // fault and AbortAndWait's Wait does not rethrow them.
                ExceptionHandler.ReportException(this, e);
            }

        }
        /// <summary>
        /// Number of trailing moves withheld from an operation that is not yet complete; zero
        /// processes every available move at once.
        /// </summary>
        private readonly int moveForerun;

        /// <summary>
        /// Awaited before the next move is read, so moves are processed strictly one at a time, in
        /// index order.
        /// </summary>
        protected abstract Task ProcessMove(CancellationToken token, TOperation operation, int opIdx, TMove move, int moveIdx);

        protected virtual Task Completed(CancellationToken token)
        {
            return Task.CompletedTask;
        }
        protected virtual Task BeginOperation(CancellationToken token, TOperation operation, int opIdx)
        {
            return Task.CompletedTask;
        }
        protected virtual Task OperationCompleted(CancellationToken token, TOperation operation, int opIdx)
        {
            return Task.CompletedTask;
        }

        Task collectingTask;
        CancellationTokenSource cancellationTokenSource;

        protected void Start()
        {
            lock (instanceLock)
            {
                if (IsRunning)
                {
                    throw new InvalidOperationException("OperationWalker is already running.");
                }
                IsRunning = true;
                cancellationTokenSource = new CancellationTokenSource();
                collectingTask = CreateOperationWalkingTask(cancellationTokenSource.Token);
            }
        }
        public void AbortAndWait()
        {
            lock (instanceLock)
            {
                // Nothing has been started when collectingTask is null, so there is nothing to
                // cancel.
                if (collectingTask != null)
                {
                    cancellationTokenSource.Cancel();
                    // Blocks the calling thread until the walking task has observed cancellation
                    // or finished.
                    collectingTask.Wait();
                    collectingTask.Dispose();
                    IsRunning = false;
                }
            }
        }
        /// <summary>
        /// Exposes the walking task and is null before Start.
        /// </summary>
        public IAsyncResult AsyncResult { get { return collectingTask; } }

        public bool IsRunning { get; private set; }
        public bool IsComplete { get; private set; }

    }
}
