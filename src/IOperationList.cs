using System;
using System.Collections.Generic;

namespace MeldeRix {
    /// <summary>Represents a sequential operation list.</summary>
    /// <typeparam name="OperationT">Type of the operation t.</typeparam>
    /// <typeparam name="MoveT">Type of the move t.</typeparam>
    /// <remarks>
    /// Allows access of the operation list provided by one of WelriVikApplication toolpath simulation functions.
    /// The list provides read-only access suitable for the current internal representation, on which
    /// the simulation was based.
    /// For external representations of the list, use the respective WelriVikToolpathFileExport classes instead.
    /// An operation list is a sequence of operations. At the latest after evaluation of the program, all loaded programs are serialized to one single
    /// operation list instance, so that the list can be consumed sequentially. Between the evaluated programs, "short" operations are interpolated to ensure continuous linear movement.
    /// The original programs are retained in memory and can be accessed again by InverseMove, the pathpoint backup, and debugging functionality. McCFunctions and MCustomCode
    /// are not supported.
    /// This allows the stream to be pulse-bursted toward the simulation, without an overwhelming amount of memory being required, as might be the case with the much larger evaluated move list.
    /// </remarks>
    public interface IOperationList<out OperationT, out MoveT> : IReadOnlyList<OperationT>, IDisposable where OperationT : IOperation<MoveT> where MoveT : IMove {
        /// <summary>Gets the number of move in the whole list</summary>
        /// <value>The number of move.</value>
        int NumMoves { get; }
        /// <summary>
        /// Returns whether the list holds all of its operations.
        /// </summary>
        bool IsComplete { get; }
        /// <summary>Indicates that the current list will become an incomplete operation list.</summary>
        void Incopmlete();
        /// <summary>
        /// Raised when the list is set to incomplete.
        /// </summary>
        event EventHandler SetToIncomplete;
        /// <summary>
        /// Maps tool identifiers to color indices.
        /// </summary>
        IReadOnlyDictionary<int, int> ToolColorIndex { get; }
        /// <summary>Returns a map that contains transformation matrices of all work coordinate system in the operation list. <see cref="IOperation{MoveT}.WCSMatrix"/></summary>
        IReadOnlyDictionary<TransformationMatrixManaged, int> WCSColorIndex { get; }
    }
}
