/*
 * Wraps SemaphoreSlim waits in disposable tokens so that a using block releases the semaphore on
 * exit. Each WaitAutoRelease overload first waits, synchronously or asynchronously and optionally
 * with a cancellation token, and only then creates the token. If the wait throws, for example on
 * cancellation, no token exists and nothing is released, which matches a count that was never
 * taken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix.Util.Extensions
{
    public static class SemaphoreSlimExtensions
    {
        private class AutoRelease : IDisposable
        {
            /// <summary>
            /// Makes Release happen at most once per token, so calling Dispose twice does not
            /// release twice.
            /// </summary>
            private bool disposed = false;
            private readonly SemaphoreSlim toRelease;

            public AutoRelease(SemaphoreSlim toRelease)
            {
                this.toRelease = toRelease;
            }

            /// <summary>
            /// Runs only if Dispose was skipped: it logs and still releases, but at an
            /// unpredictable time on the finalizer thread.
            /// </summary>
            ~AutoRelease()
            {
                DebugWin.WriteLine("Dispose was expected but not called for instance of AutoRelease");

                Dispose(false);
            }

            private void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    toRelease.Release();
                    disposed = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                // Suppress finalization.
                GC.SuppressFinalize(this);
            }
        }

        public static IDisposable WaitAutoRelease(this SemaphoreSlim semaphore)
        {
            semaphore.Wait();
            return new AutoRelease(semaphore);
        }
        public static IDisposable WaitAutoRelease(this SemaphoreSlim semaphore, CancellationToken token)
        {
            semaphore.Wait(token);
            return new AutoRelease(semaphore);
        }
        public static async Task<IDisposable> WaitAutoReleaseAsync(this SemaphoreSlim semaphore)
        {
            await semaphore.WaitAsync();
            return new AutoRelease(semaphore);
        }
        public static async Task<IDisposable> WaitAutoReleaseAsync(this SemaphoreSlim semaphore, CancellationToken token)
        {
            await semaphore.WaitAsync(token);
            return new AutoRelease(semaphore);
        }
    }
}
