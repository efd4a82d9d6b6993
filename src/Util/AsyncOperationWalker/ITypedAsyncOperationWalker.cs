using System;
using MeldeRix.Util.Profiling;

namespace MeldeRix.Util.AsyncOperationWalker
{
    /// <summary>
    /// This interface defines how to create and send a move through a SessionBase
    /// object.  TOperation is the defined type of operation structure that contains a partial
    /// list of the moves with verified data associated with an operation in a
    /// CL file.  The Move is a representation of the toolpath in the CL file.  
    /// The TResult is the expected structure of part of the output of a String of Authority 
    /// object in this case an IMoveLengthResults object that is a forward read only data 
    /// structure of the results of move lengths as calculation progresses.
    /// </summary>
    /// <typeparam name="TOperation">Must be a defined IOperation<MoveT> </typeparam>
    /// <typeparam name="TMove">Must be a defined IMove</typeparam>
    /// <typeparam name="TResult">A defined move length result data structure</typeparam>
    public interface ITypedAsyncOperationWalker<out TOperation, out TMove, out TResult>
        : IAsyncOperationWalker<TOperation, TMove>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        /// <summary>
        /// Safely accesses data returned from session through this function.
        /// throws an exception if thread fails.
        /// </summary>
        /// <returns>the structure produced by the wrapping sentence object</returns>
        ILockedData<TResult> GetLockedSession();
    }
}
