using System;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Util.Extensions;

namespace MeldeRix.Util.AsyncOperationWalker
{
    /// <summary>
    /// A generic base class for implementing an asynchronous operation walker.
    /// It provides a mechanism to walk through a series of moves and operations at a configurable pace.
    /// The walker hereby supplies safety measurements so that even in concurrent use, the walker can
    /// only be accessed in a thread safe fashion.
    /// </summary>
    /// <remarks>
    /// This walker is specifically geared towards the processing of large lists with falls enabled
    /// where having a fixed step count would be inefficient or even practically undoable.
    /// </remarks>
    public class AsyncOperationWalker<TOperation, TMove> : IAsyncOperationWalker<TOperation, TMove>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        /// <summary>
        /// Acts as a non-reentrant mutex for the session, the task and the token source. Code that
        /// already holds it must not call HasFinished, AbortAndWait or the locked-session getters,
        /// or it deadlocks.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Poll interval used when the list or the current operation has no processable entry yet.
        /// </summary>
        private readonly TimeSpan idleDuration = TimeSpan.FromMilliseconds(100);

        private bool disposed = false;

        private CancellationTokenSource cancellationTokenSource;
        private readonly OperationWalkerSettings<TOperation, TMove> settings;
        /// <summary>
        /// Volatile because Wait(opIdx, moveIdx) and GetUnsafeSession read it without taking the
        /// semaphore.
        /// </summary>
        private volatile OperationWalk<TOperation, TMove> currentSession;

        protected AsyncOperationWalker(OperationWalkerSettings<TOperation, TMove> settings)
        {
            InstanceTracker.Register(GetType());

            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));

            cancellationTokenSource = new CancellationTokenSource();
            settings.OperationList.SetToIncomplete += OperationList_SetToIncomplete;
            // A session exists before Start, so progress queries answer "nothing finished" instead
            // of failing.
            currentSession = CreateWalk(settings);
        }

        ~AsyncOperationWalker()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            InstanceTracker.Unregister(GetType());

            if (disposing)
            {
                // Unsubscribed before aborting, so a reset arriving during disposal cannot chain a
                // new walk after the abort.
                settings.OperationList.SetToIncomplete -= OperationList_SetToIncomplete;

                using (semaphore.WaitAutoRelease())
                {
                    try
                    {
                        AbortAndWaitUnlocked();
                    }
                    catch (AggregateException ex)
                    {
                        // Only the first inner exception of the flattened aggregate is reported.
                        settings.ExceptionHandler.ReportException(ex.Flatten().InnerException);
                    }
                    catch (Exception ex)
                    {
                        settings.ExceptionHandler.ReportException(ex);
                    }

                    currentSession.Dispose();
                    // From here on, GetUnsafeSession and GetLockedResultAsync throw
                    // OperationCanceledException.
                    currentSession = null;
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private Task CreateOperationWalkingTask(CancellationToken token)
        {
            // The task keeps the session it was created with. A list reset replaces
            // currentSession, but this run finishes on its own copy.
            var copiedResultData = currentSession;
            // Session call order is SetUpAsync, then per operation OperationBeginAsync,
            // ProcessMoveAsync per move and OperationCompleteAsync. On success Complete and then
            // TearDown follow. On cancellation Cancel and then TearDown run, and on any other
            // failure only Exception runs.
            return Task.Run(async () =>
            {
                var needsToUnlock = false;
                try
                {
                    await copiedResultData.SetUpAsync(token);

                    int opIdx = 0;
                    // Count and IsComplete are re-read on every pass, so operations appended while
                    // walking are picked up. An empty list that is complete goes straight to
                    // completion.
                    while (!settings.OperationList.IsComplete || opIdx < settings.OperationList.Count)
                    {
                        token.ThrowIfCancellationRequested();

                        if (opIdx < settings.OperationList.Count)
                        {
                            var operation = settings.OperationList[opIdx];

                            await copiedResultData.OperationBeginAsync(operation, opIdx, token);
                            token.ThrowIfCancellationRequested();

                            int moveIdx = 0;
                            while (!operation.IsComplete || moveIdx < operation.Count)
                            {
                                // Unless the operation is complete, MoveForerun moves are kept
                                // back. With Count 10 and MoveForerun 3, moves 0 to 6 are
                                // processed and index 7 waits for more moves or completion.
                                if (moveIdx < operation.Count && (operation.IsComplete || moveIdx < operation.Count - settings.MoveForerun))
                                {
                                    var move = operation[moveIdx];
                                    await copiedResultData.ProcessMoveAsync(operation, opIdx, move, moveIdx, token);
                                    // Progress advances only after the move is fully processed, so
                                    // HasFinished never reports a move still in progress.
                                    copiedResultData.FinishedMove();
                                    ++moveIdx;
                                }
                                else
                                {
                                    // A cancelled delay throws TaskCanceledException, which the
                                    // OperationCanceledException handler catches.
                                    await Task.Delay(idleDuration, token);
                                }
                                token.ThrowIfCancellationRequested();
                            }

                            await copiedResultData.OperationCompleteAsync(operation, opIdx, token);
                            copiedResultData.FinishedOperation();
                            ++opIdx;
                        }
                        else
                        {
                            await Task.Delay(idleDuration, token);
                        }
                    }

                    // Polls with a timeout instead of blocking. Dispose and AbortAndWait hold the
                    // semaphore while waiting for this task, and only the token check lets it
                    // leave instead of deadlocking.
                    do
                    {
                        token.ThrowIfCancellationRequested();
                        needsToUnlock = semaphore.Wait(100);
                    } while (!needsToUnlock);

                    // A reset or abort may have cancelled the run while the lock was being
                    // acquired.
                    token.ThrowIfCancellationRequested();
                    copiedResultData.Complete();
                    IsComplete = true;
                    copiedResultData.TearDown();
                    if (copiedResultData != currentSession)
                    {
                        // This session was copied within the loop due to a list update.
                        // Hence, old session emptiness was communicated to session 
                        // observers in the loop, and if it runs until completion here,
                        // the still running task might mark the operation walker as
                        // complete, because the new session is tied to the new list.
                        // Thus, the completion state is not necessarily exact in this
                        // case.
                        copiedResultData.Dispose();
                    }

                    // Cleared while still holding the semaphore; the finally block releases it
                    // afterwards.
                    IsRunning = false;
                }
                catch (OperationCanceledException)
                {
                    copiedResultData.Cancel();
                    copiedResultData.TearDown();
                    IsRunning = false;
                }
                catch (Exception ex)
                {
                    copiedResultData.Exception(ex);
                    IsRunning = false;
                    // Rethrowing faults the task, so Wait() and Dispose see the exception.
                    // TearDown is not called on this path.
                    throw;
                }
                finally
                {
                    if (needsToUnlock)
                        semaphore.Release();
                }
            }, token);
        }

        /// <summary>
        /// Waits for the collecting task to finish.
        /// </summary>
        public bool Wait(TimeSpan timeout)
        {
            // False when the walker was never started.
            if (CollectingTask == null)
                return false;
            
            return CollectingTask.Wait(timeout);
        }

        /// <summary>
        /// Waits for the collecting task to finish.
        /// </summary>
        public void Wait()
        {
            if (CollectingTask == null)
                return;
            
            CollectingTask.Wait();
        }

        /// <summary>
        /// Waits until a certain move in an operation has been processed.
        /// </summary>
        /// <param name="session">The most current session to operate on.</param>
        /// <exception cref="OperationCanceledException">
        /// This exception is throw if the last operation has finished without having reached the
        /// specified move.
        /// </exception>
        public void Wait(int opIdx, int moveIdx, out OperationWalk<TOperation, TMove> session)
        {
            var currentSession = GetUnsafeSession();
            var hasFinished = currentSession.HasFinished(opIdx, moveIdx);
            while (!hasFinished)
            {
                // Spins without the lock; the session is re-read each pass to follow a session
                // replaced by a list reset.
                Thread.Yield();

                // IsRunning is read before progress. Once it reads false, the following progress
                // check is final, so a walk finishing between the two reads cannot raise a
                // spurious cancellation.
                var isRunning = IsRunning;
                currentSession = GetUnsafeSession();
                hasFinished = currentSession.HasFinished(opIdx, moveIdx);
                
                if (!isRunning && !hasFinished)
                    throw new OperationCanceledException();
            }

            // No lock is held, so the returned session may be replaced or disposed by the time the
            // caller uses it.
            session = currentSession;
        }

        /// <summary>
        /// Abort current collection of tool moves and wait for its completion.
        /// </summary>
        public void AbortAndWait()
        {
            using(semaphore.WaitAutoRelease())
            {
                AbortAndWaitUnlocked();
            }
        }

        public CancellationToken CancellationToken => cancellationTokenSource.Token;

        public bool IsRunning { get; private set; }

        public bool IsComplete { get; private set; }

        public IOperationWalkerSettings<TOperation, TMove> Settings => settings;

        public bool HasFinished(int operationIdx, int moveIdx)
        {
            using (semaphore.WaitAutoRelease())
            {
                return currentSession.HasFinished(operationIdx, moveIdx);
            }
        }

        /// <summary>
        /// Unlocked read; the result can be replaced by a reset or disposed at any time.
        /// </summary>
        public OperationWalk<TOperation, TMove> GetUnsafeSession()
        {
            if(currentSession == null)
                throw new OperationCanceledException();

            return currentSession;
        }

        /// <summary>
        /// Starts the operation walker in a separate thread.
        /// </summary>
        /// <remarks>
        /// The optionally passed action allows to update the settings in a thread safe fashion.
        /// </remarks>
        protected void Start(Action<OperationWalkerSettings<TOperation, TMove>> settingsUpdate = null)
        {
            using (semaphore.WaitAutoRelease())
            {
                if (IsRunning)
                    throw new InvalidOperationException("AsyncOperationWalker is already running.");

                // Runs under the semaphore, so a concurrent list reset never sees half-updated
                // settings.
                if (settingsUpdate != null)
                    settingsUpdate(settings);

                IsRunning = true;
                CollectingTask = CreateOperationWalkingTask(cancellationTokenSource.Token);
            }
        }    



        /// <summary>
        /// The caller must hold the semaphore. The task's own lock wait ends through the
        /// cancellation, which keeps this blocking Wait from deadlocking.
        /// </summary>
        protected void AbortAndWaitUnlocked()
        {
            if (CollectingTask != null)
            {
                cancellationTokenSource.Cancel();
                ExceptionUtils.EatCancellation(() => CollectingTask.Wait(), out bool _);
                CollectingTask.Dispose();
                IsRunning = false;
                cancellationTokenSource.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
            }
        }

        protected Task CollectingTask { get; private set; }

  

        protected virtual OperationWalk<TOperation, TMove> CreateWalk(OperationWalkerSettings<TOperation, TMove> settings) =>
            new OperationWalk<TOperation, TMove>(settings);

        /// <summary>
        /// Blocks until the semaphore is free. The caller must dispose the result, and the cast
        /// throws if the session is not a TType.
        /// </summary>
        protected ILockedData<TType> GetLockedSession<TType>() where TType : OperationWalk<TOperation, TMove> =>
            new LockedData<TType>(semaphore.WaitAutoRelease(), (TType)currentSession);

        protected async Task<ILockedData<TType>> GetLockedResultAsync<TType>() where TType : OperationWalk<TOperation, TMove>
        {
            var copiedSession = (TType)currentSession;
            var autoRelease = await semaphore.WaitAutoReleaseAsync();
            if (copiedSession == null)
            {
                // The semaphore is released before throwing, so a disposed walker does not leave
                // it held.
                autoRelease.Dispose();
                throw new OperationCanceledException();
            }

            return new LockedData<TType>(autoRelease, (TType)currentSession);
        } 

        private void OperationList_SetToIncomplete(object sender, EventArgs e)
        {
            CancellationToken token;
            using (semaphore.WaitAutoRelease())
            {
                // A walker that was never started ignores resets and keeps its current session.
                if (CollectingTask == null)
                    return;

                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();

                cancellationTokenSource = new CancellationTokenSource();
                token = cancellationTokenSource.Token;

                // Set at once so Wait(opIdx, moveIdx) callers do not see a stopped walker while
                // the old task winds down.
                IsRunning = true;
                IsComplete = false;
                currentSession = CreateWalk(settings);
                // The new walk is chained after the old task whatever its outcome, so two walks
                // never run on the list at once. If a further reset cancels the token first, the
                // continuation is cancelled once the old task has ended, and the unwrapped task ends cancelled.
                var task = CollectingTask.ContinueWith((_) => CreateOperationWalkingTask(token), token,
                    TaskContinuationOptions.LazyCancellation, TaskScheduler.Default);
                CollectingTask = task.Unwrap();
            }
        }

        /// <summary>
        /// Holds the semaphore until disposed. The finalizer does not release it, so an undisposed
        /// instance keeps the walker locked.
        /// </summary>
        private class LockedData<TType> : ILockedData<TType>
        {
            private readonly IDisposable autoRelease;
            private bool disposed = false;

            public LockedData(IDisposable autoRelease, TType data)
            {
                this.autoRelease = autoRelease;
                Data = data;
            }

            ~LockedData()
            {
                Dispose(false);
            }

            public TType Data { get; private set; }

            private void Dispose(bool disposing)
            {
                if (disposed)
                    return;

                if (disposing)
                    autoRelease.Dispose();
                
                disposed = true;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

        }
    }
}
