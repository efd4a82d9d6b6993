namespace MeldeRix.Util.AsyncOperationWalker
{
    /// <summary>
    /// This interface defines how to create and send a move through a SessionBase
    /// object.  TOperation is the defined type of operation structure that contains a partial
    /// list of the moves with verified data associated with an operation in a
    /// CL file.  The Move is a representation of the toolpath in the CL file.  
    /// </summary>
    /// <typeparam name="TOperation">Must be a defined IOperation</typeparam>
    /// <typeparam name="TMove">Must be a defined IMove</typeparam>
     public interface IOperationWalkerSettings<out TOperation, out TMove>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        /// <summary>
        /// A READ ONLY list operation iterator to access operation list
        /// </summary>
        IOperationList<TOperation, TMove> OperationList { get; }
        /// <summary>
        /// The exception handler to be used by the SessionBase in the event
        /// of an error
        /// </summary>
        IExceptionHandler ExceptionHandler { get; }
        /// <summary>
        /// How many moves this session will look ahead at a given time
        /// </summary>
        int MoveForerun { get; }
    }
}
