/*
 * Holds the results of an operation walk that calculates lengths: one table of per-operation
 * lengths, one of per-move lengths, and two awaitable durations. Subclasses fill these through the
 * protected members. Callers read the same objects through the public interface views.
 */
using System;
using System.Threading.Tasks;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;

namespace MeldeRix
{
    /// <summary>
    /// Util to calculate the length of operations and moves
    /// </summary>
    public class MoveLengthCalculatorWalk<TOperation, TMove>
        : OperationWalk<TOperation, TMove>
          , IMoveLengthCalculatorData
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        private bool disposed;

        public MoveLengthCalculatorWalk(OperationWalkerSettings<TOperation, TMove> settings) : base(settings)
        {
            OperationLengthResultTable = new AsyncOperationLengthTable();
            MoveLengthResultTable = new AsyncMoveLengthTable();
            // The duration tasks stay pending until a result, exception or cancellation is set on
            // these sources.
            DurationTaskSource = new TaskCompletionSource<TimeSpan>();
            RapidDurationTaskSource = new TaskCompletionSource<TimeSpan>();
        }

        /// <summary>
        /// Disposes both result tables at most once, and only on explicit disposal; the base method
        /// is still called every time so its own cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    OperationLengthResultTable.Dispose();
                    MoveLengthResultTable.Dispose();
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        protected AsyncOperationLengthTable OperationLengthResultTable { get; private set; }
        protected AsyncMoveLengthTable MoveLengthResultTable { get; private set; }

        protected TaskCompletionSource<TimeSpan> DurationTaskSource { get; private set; }

        protected TaskCompletionSource<TimeSpan> RapidDurationTaskSource { get; private set; }


        public IAsyncOperationLengthTable OperationResults => OperationLengthResultTable;

        public IAsyncMoveLengthTable MoveResults => MoveLengthResultTable;

        public Task<TimeSpan> DurationTask => DurationTaskSource.Task;

        public Task<TimeSpan> RapidDurationTask => RapidDurationTaskSource.Task;
    }
}
