using System;
using System.Collections;
using System.Collections.Generic;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// Operation holds information about the current operation and the moves.
    /// </summary>
    /// <typeparam name="MoveT"></typeparam>
    public abstract class Operation<MoveT> : IOperation<MoveT>, IDisposable where MoveT : Move
    {
        private readonly bool disposed;
        /// <summary>
        /// Preallocated so typical operations do not regrow the list while moves stream in.
        /// </summary>
        private readonly List<MoveT> moves = new(1000);

        /// <summary>
        /// Operation holds information about the current operation and the moves.
        /// </summary>
        /// <param name="opInfo"></param>
        /// <param name="tool"></param>
        /// <param name="toolChangeInfo"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public Operation(OperationInfo opInfo, Optional<ToolWithMetaData> tool, Optional<ToolChangeInfo> toolChangeInfo)
        {
            OperationInfo = opInfo;
            Tool = tool;
            ToolChange = toolChangeInfo;
            if (opInfo == null)
            {
                throw new ArgumentNullException("opInfo");
            }
            // Startup time comes only from a tool change whose state is set; no tool change, or an
            // unset one, gives zero.
            StartupDuration = ToolChange.HasValue && ToolChange.Value.ToolChangeState ? ToolChange.Value.ToolChangeDelay : TimeSpan.Zero;
        }

        /// <summary>
        /// Destructor called when ResourceManager fails to do so.
        /// </summary>
        ~Operation()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes the tool.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            // The tool is disposed only on an explicit Dispose, never from the finalizer.
            if (disposing)
            {
                Tool.Match(x => x.Dispose());
            }
        }

        /// <summary>
        /// Disposes the tool.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public OperationInfo OperationInfo { get; }

        /// <inheritdoc />
        public Optional<ToolWithMetaData> Tool { get; private set; }

        /// <inheritdoc />
        public Optional<ToolChangeInfo> ToolChange { get; private set; }

        /// <summary>
        /// Current WCS matrix. Stays the same unless it is changed via event.
        /// </summary>
        public Optional<TransformationMatrixManaged> WCSMatrix { get; set; }

        /// <summary>
        /// Current TransformView name of the job. Stays the same unless it changes.
        /// </summary>
        public Optional<string> TransformViewName { get; set; }

        /// <inheritdoc />
        public TimeSpan StartupDuration { get; set; }

        /// <summary>
        /// Adds a move at the end of the list.
        /// </summary>
        /// <param name="move"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public void AddMove(MoveT move)
        {
            // After Complete, adding a move throws.
            if (IsComplete)
            {
                throw new InvalidOperationException("Operation was marked as complete.");
            }
            lock (this)
            {
                moves.Add(move);
            }
            // Raised after the lock is released, so handlers such as the list's move counter run
            // without holding this operation's lock.
            MoveAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        public virtual int Count { get { lock (this) return moves.Count; } }

        /// <inheritdoc />
        public virtual MoveT this[int index] { get { lock (this) return moves[index]; } }

        /// <summary>
        /// Whether this operation was marked as complete.
        /// </summary>
        public virtual bool IsComplete { get; private set; }

        /// <summary>
        /// Sets this operation as complete.
        /// </summary>
        public void Complete()
        {
            lock (this)
            {
                IsComplete = true;
            }
        }

        /// <inheritdoc />
        public IEnumerator<MoveT> GetEnumerator() { return MutableListEnumerator.Create(this); }

        /// <summary>
        /// Triggered each time when a move was added. Calls the callback of its contents.
        /// </summary>
        public event EventHandler MoveAdded;

        /// <inheritdoc />
        Optional<ITool> IOperation<MoveT>.Tool => Tool.HasValue ? Optional.Some<ITool>(Tool.Value) : Optional.None<ITool>();

        /// <summary>
        /// Non-generic enumeration forwards to the generic enumerator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <inheritdoc />
        public virtual IEnumerable<ITool> GetTools()
        {
            // The optional tool doubles as the sequence of this operation's tools.
            return Tool;
        }

        /// <summary>
        /// Number of moves until this operation.
        /// Is used as offset when indices of all moves from all operations should be counted.
        /// </summary>
        public int NumMovesBefore { get; set; }
    }
}
