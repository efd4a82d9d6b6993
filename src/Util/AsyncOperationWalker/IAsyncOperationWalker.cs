using System;
using System.Threading;
using MeldeRix.Util.Profiling;

namespace MeldeRix.Util.AsyncOperationWalker
{
    /// <summary>
    /// This interface defines how to create and send a move through a SessionBase
    /// object.  TOperation is the defined type of operation structure that contains a partial
    /// list of the moves with verified data associated with an operation in a
    /// CL file.  The Move is a representation of the toolpath in the CL file.  
    /// </summary>
    /// <typeparam name="TOperation">Must be a defined IOperation<MoveT> </typeparam>
    /// <typeparam name="TMove">Must be a defined IMove</typeparam>
    public interface IAsyncOperationWalker<out TOperation,out TMove>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        /// <summary>
        /// Gets the WalkerSettings for this session
        /// </summary>
        IOperationWalkerSettings<TOperation,TMove> Settings { get; }
        /// <summary>
        /// blocks the current thread until the session completes or times out
        /// </summary>
        /// <param name="timeout">The amount of time to wait before it times out</param>
        /// <returns>True if this object finished. False if the timeout occured</returns>
        bool Wait(TimeSpan timeout);
        /// <summary>
        /// Blocks the current thread until the session completes.
        /// </summary>
        void Wait();
        /// <summary>
        /// Aborts the calculation and waits for it to complete if it is running.
        /// </summary>
        void AbortAndWait();
        /// <summary>
        /// This token is canceled when the session is finished.
        /// All data in the session is disposed at this time.
        /// </summary>
        CancellationToken CancellationToken { get; }
        /// <summary>
        /// Tells if thread is running or has exited normally
        /// </summary>
        bool IsRunning { get; }
        /// <summary>
        /// Tells if the task finished fully, as opposed to a crash or terminating early
        /// (for example through user interface events).
        /// </summary>
        bool IsComplete { get; }
        /// <summary>
        /// Tells if a been there completed that position in the toolpath
        /// </summary>
        /// <param name="operationIdx">operation idx</param>
        /// <param name="moveIdx">move idx</param>
        /// <returns>true if position has been rendered</returns>
        bool HasFinished(int operationIdx,int moveIdx);
    }
}
