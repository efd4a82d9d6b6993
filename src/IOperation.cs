using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using System;
using System.Collections.Generic;

namespace MeldeRix {
    /// <summary>Represents an inseparable operation.</summary>
    /// <typeparam name="MoveT">An operation is strictly bound to one tool. It contains additional information.</typeparam>
    /// <remarks>
    /// An operation contains its preamble and postamble moves and is self-contained, so the list iterator is completely fulfilled by the getter method `operationList[i]`. Other classes might
    /// lend an operation to the caller, e.g. the concrete operation list. All members are provided across different access variants, and specialized in terms of the internal/exported representation of currently evaluated program.
    /// </remarks>
    public interface IOperation<out MoveT> : IReadOnlyList<MoveT> where MoveT : IMove {
        /// <summary>Tool information about the operation</summary>
        /// <value>Information about the cutter tool.</value>
        /// <remarks>Please use lathe tool, arm tool or turret tool for more specific information</remarks>
        Optional<ITool> Tool { get; }
        /// <summary>Gets the operation information</summary>
        /// <value>The operation information.</value>
        OperationInfo OperationInfo { get; }
        /// <summary>
        /// Information about a tool change, if this operation has one.
        /// </summary>
        Optional<ToolChangeInfo> ToolChange { get; }
        /// <summary>Gets the startup duration of this operation, i.e. the idle time between the program start of the original program is until the first feedrate is specified. </summary>
        /// <value>Duration of the spindle start.</value>
        TimeSpan StartupDuration { get; }
        /// <summary>
        /// Returns whether the operation holds all of its moves.
        /// </summary>
        bool IsComplete { get; }
        /// <summary>Gets the number moves in operation list to this operation.</summary>
        /// <value>The number of move in the whole list to this operation.</value>
        int NumMovesBefore { get; }
        /// <summary>Returns the transformation matrix of the current work coordinate system. May return the machine matrix, which equals no shift. </summary>
        /// <value>The WCS matrix.</value>
        Optional<TransformationMatrixManaged> WCSMatrix { get; }
        /// <summary>Returns the name of a custom view, in case a custom view was specified for this operation. It returns null otherwise.
        /// It is set to a valid value, only once for preamble moves related to an operation.
        /// All operations subsequent to an operation with valid transform view shares the same <see cref="IOperation{MoveT}.WCSMatrix"/>.
        /// This means that the custom view is set to <see langword="null" />, until a new custom view is specified (currently not supported in NCCode and other formats yet).
        /// All operations are supposed to be in work coordinate system or machine coordinate system. Internally, all coordinates are represented in the internal
        /// representation in machine coordinates.
        /// </summary>
        /// <value>The name of the custom view.</value>
        Optional<string> TransformViewName { get; }

        /// <summary>Gets all tools involved in an operation</summary>
        /// <returns>all tools involved in an operation</returns>
        IEnumerable<ITool> GetTools();
    }
}
