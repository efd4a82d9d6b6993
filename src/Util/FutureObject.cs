using System;
using System.Threading;

namespace MeldeRix.Util
{
    /// <summary>
    /// Represens data that is computed or read somewhere in the future.
    /// You can call <code>DoSync</code> or <code>DoAsync</code> to get a <code>FutureObject</code>, which has a <code>ready</code> state.
    /// </summary>
    /// <typeparam name="T">The type of the future result.</typeparam>
    public class FutureObject<T>
    {
        /// <summary>
        /// Set exactly once, in the finally block, after either retVal or occuredException has been
        /// written.
        /// </summary>
        private readonly ManualResetEvent executedEvent = new ManualResetEvent(false);
        private Exception occuredException;
        private T retVal;

        /// <summary>
        /// Initializes a new instance of the <see cref="FutureObject{T}"/> class.
        /// </summary>
        private FutureObject()
        {
        }
        /// <summary>
        /// Gets a value indicating whether this instance is ready.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is ready; otherwise, <c>false</c>.
        /// </value>
        public bool IsReady
        {
            get
            {
                // A zero timeout polls without blocking.
                return this.executedEvent.WaitOne(0);
            }
        }

        /// <summary>
        /// Gets the value of the future object. The function blocks, if the value is not ready. It can also throw an
        /// exception that has occured in the asynchronous moment, where the action was executed.
        /// </summary>
        /// <returns>The computed or read values.</returns>
        public T Get()
        {
            // Blocks with no timeout, so Get does not return while the function is still running.
            this.executedEvent.WaitOne();

            if (this.occuredException != null)
            {
                // Every Get call rethrows the same stored exception on the caller's thread.
                throw this.occuredException;
            }

            return this.retVal;
        }

        /// <summary>
        /// Does the specified function.
        /// The function call blocks, until the computation has finished. The resulting <see cref="FutureObject{T}"/> is already <see cref="IsReady"/>, when this methods returns.
        /// </summary>
        /// <param name="function">The function, that computes the result.</param>
        /// <returns>
        /// A <see cref="FutureObject{T}"/> which hod the computed and ready data.
        /// </returns>
        public static FutureObject<T> DoSync(Func<T> function)
        {
            // Runs on the calling thread. Exceptions are captured rather than thrown here and
            // surface on Get.
            return Do(function, false);
        }

        /// <summary>
        /// Does wich the given function by using <see cref="ThreadPool"/> to compute the value.
        /// The function returns immediately, without waiting for the computation to finish.
        /// Wait on the computed on the retunred <see cref="FutureObject{T}"/> instance by calling <see cref="Get"/>.
        /// </summary>
        /// <param name="function">The function, that computes the result.</param>
        /// <returns>
        /// A <see cref="FutureObject{T}"/>, where the <see cref="Get"/> methods wait for self-made computation to finish.
        /// </returns>
        public static FutureObject<T> DoAsync(Func<T> function)
        {
            return DoAsync(function, true);
        }

        /// <summary>
        /// Does wich the given function asynchronously and uses <see cref="ThreadPool"/> to compute the value.
        /// The function returns immediately, without waiting for the computation to finish.
        /// Wait on the computed on the retunred <see cref="FutureObject{T}" /> instance by calling <see cref="Get" />.
        /// </summary>
        /// <param name="function">The function, that computes the result.</param>
        /// <param name="useThreadPool">if set to <c>true</c>, it uses <see cref="ThreadPool" /> to compute the result.
        /// Else, it creates a new thread for computation.</param>
        /// <returns>
        /// A <see cref="FutureObject{T}" />, where the <see cref="Get" /> methods wait for self-made computation to finish.
        /// </returns>
        public static FutureObject<T> DoAsync(Func<T> function, bool useThreadPool)
        {
            return Do(function, true, useThreadPool);
        }

        /// <summary>
        /// With this overload, asynchronous work always goes to the thread pool.
        /// </summary>
        public static FutureObject<T> Do(Func<T> function, bool doAsync)
        {
            return Do(function, doAsync, true);
        }

        /// <summary>
        /// Does the specified  function.
        /// </summary>
        /// <param name="function">The function, that computes the result.</param>
        /// <param name="doAsync">if set to <c>true</c>, the method call returns directly and computes the result in a seperate thread.</param>
        /// <param name="useThreadPool">if set to <c>true</c> and <code>doAsync</code> is true , it uses <see cref="ThreadPool" /> to compute the result.
        /// Else, it creates a new thread for computation.</param>
        /// <returns>
        /// A <see cref="FutureObject{T}" />, where the <see cref="Get" /> methods wait for self-made computation to finish.
        /// </returns>
        public static FutureObject<T> Do(Func<T> function, bool doAsync, bool useThreadPool)
        {
            FutureObject<T> res = new FutureObject<T>();

            // actions that computes T asynchronously 
            var asyncAction = new Action(() =>
            {
                try
                {
                    // Both result fields are written before the event is set, so a reader woken by
                    // Get or IsReady sees them.
                    res.retVal = function.Invoke();
                }
                catch (Exception e)
                {
                    ExceptionUtils.PreserveStackTrace(e);
                    res.occuredException = e;
                }
                finally
                {
                    res.executedEvent.Set();
                }
            });

            // start the action
            if (doAsync)
            {
                if (useThreadPool)
                {
                    ThreadPool.QueueUserWorkItem((object x) =>  asyncAction()  );
                }
                else
                {
                    // A new Thread is a foreground thread by default and keeps the process alive
                    // until the function returns. Thread-pool threads are background threads.
                    new Thread((object x) => asyncAction()).Start();
                }
            }
            else
            {
                // The object returned below is already ready.
                asyncAction(); // call in terms of blocking
            }

            return res; // return the FutureObject
        }
    }
}
