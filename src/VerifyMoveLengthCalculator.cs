using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;

namespace MeldeRix
{
  /// <summary>
  /// Asynchronously calculates the length (distance) of all moves and operations for verify operations.
  /// If an operation or move can not be started or finished for move length calculation, the results
  /// are not complete. This might be the case right at the start of the operation or in case of
  /// an exception. In this cases the value may try to use very small values for lengths and durations.
  /// </summary>
  public class VerifyMoveLengthCalculator : TypedAsyncOperationWalker<VerifyOperation, VerifyMove, OperationWalkerSettings<VerifyOperation, VerifyMove>, VerifyMoveLengthCalculator.Walk, IMoveLengthCalculatorData>, IVerifyMoveLengthCalculator
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="VerifyMoveLengthCalculator"/> class.
    /// </summary>
    /// <param name="operationList">The operation list.</param>
    /// <param name="exceptionHandler">The exception handler.</param>
    public VerifyMoveLengthCalculator(IOperationList<VerifyOperation, VerifyMove> operationList, IExceptionHandler exceptionHandler) : base(new OperationWalkerSettings<VerifyOperation, VerifyMove>(operationList, exceptionHandler, 0))
    {
    }

    protected override Walk CreateTypedWalk(OperationWalkerSettings<VerifyOperation, VerifyMove> settings)
    {
      return new Walk(settings);
    }

    /// <summary>
    /// Starts the asynchronous calculation.
    /// </summary>
    public void Start()
    {
      Start(null);
    }

    #region Walk

    /// <summary>
    /// Hold state, asynchronously calculate move length durations for individual verify operations.
    /// </summary>
    public class Walk : MoveLengthCalculatorWalk<VerifyOperation, VerifyMove>
    {
      private double length;
      private double currentOperationLength;
      private TimeSpan currentOperationDuration;
      private TimeSpan duration;
      private TimeSpan rapidDuration;
      private TimeSpan inCutDuration;

      public Walk(OperationWalkerSettings<VerifyOperation, VerifyMove> settings) : base(settings)
      {
      }

      /// <inheritdoc />
      public override Task ProcessMoveAsync(VerifyOperation operation, int opIdx, VerifyMove move, int moveIdx, CancellationToken token)
      {
        double moveLength = 0;

        // The first move of an operation has zero length, and so does any move where either end
        // lacks MoveData.
        if (moveIdx > 0)
        {
          var prev = operation[moveIdx - 1];
          if (move.MoveData.HasValue && prev.MoveData.HasValue)
          {
            moveLength = ToolpathGeometry.GetLength(prev, move, operation.OperationInfo, false);
          }
        }

        this.length += moveLength;
        this.currentOperationLength += moveLength;

        float feedrate = move.MoveData.HasValue ? move.MoveData.Value.CNCData.FeedRate : 0;

        // Feed rate is per minute: a length of 50 at feed rate 100 takes 0.5 minutes, or 30 s. A
        // zero feed rate, including missing MoveData, gives zero duration rather than dividing by
        // zero.
        var moveDuration = feedrate == 0 ? TimeSpan.Zero : TimeSpan.FromMinutes(moveLength / feedrate);
        this.currentOperationDuration += moveDuration;
        // The overall duration sums move durations only, so operation startup time is not included
        // in it.
        this.duration += moveDuration;
        if ((move.Flags & MoveFlags.Rapid) != 0)
        {
          // Rapid time is a part of duration, not added on top of it.
          this.rapidDuration += moveDuration;
        }

        var inCut = false;
        if (move.MoveInfo.HasValue)
        {
          var moveType = move.MoveInfo.Value.type;
          switch (moveType)
          {
            case MoveType.Feed:
            case MoveType.Exit:
              // Also count exit moves. Entry moves are not considered in cut, because our cut
              // detection can't detect partial cuts in the same move after the move has completed.
              this.inCutDuration += moveDuration;
              inCut = true;
              break;
          }
        }

        // Keyed by (opIdx, moveIdx). Besides the move's own values, each entry carries the running
        // length, duration and in-cut duration up to and including this move.
        this.MoveLengthResultTable.SetResult(Tuple.Create(opIdx, moveIdx), new MoveLengthData(moveLength, moveDuration, this.length, this.duration, this.inCutDuration, inCut));

        return Task.CompletedTask;
      }

      /// <inheritdoc />
      public override Task SetUpAsync(CancellationToken token)
      {
        // The per-operation fields are reset in OperationBeginAsync, not here.
        this.length = 0;
        this.duration = TimeSpan.Zero;
        this.rapidDuration = TimeSpan.Zero;
        this.inCutDuration = TimeSpan.Zero;
        return Task.CompletedTask;
      }

      /// <inheritdoc />
      public override Task OperationBeginAsync(VerifyOperation operation, int opIdx, CancellationToken token)
      {
        this.currentOperationLength = 0.0;
        // Each operation's duration starts at its startup time, so it can exceed the sum of its
        // move durations.
        this.currentOperationDuration = operation.StartupDuration;
        return Task.CompletedTask;
      }

      /// <inheritdoc />
      public override Task OperationCompleteAsync(VerifyOperation operation, int opIdx, CancellationToken token)
      {
        this.OperationLengthResultTable.SetResult(opIdx, new OperationLengthData(this.currentOperationLength, this.currentOperationDuration));
        return Task.CompletedTask;
      }

      /// <inheritdoc />
      public override void Complete()
      {
        // Results are published only here. Cancel and Exception touch only the two duration
        // sources.
        this.DurationTaskSource.SetResult(this.duration);
        this.RapidDurationTaskSource.SetResult(this.rapidDuration);
        this.OperationLengthResultTable.Complete();
        this.MoveLengthResultTable.Complete();
      }

      /// <inheritdoc />
      public override void Cancel()
      {
        DurationTaskSource.SetCanceled();
        RapidDurationTaskSource.SetCanceled();
      }

      /// <inheritdoc />
      public override void Exception(Exception e)
      {
        DurationTaskSource.SetException(e);
        RapidDurationTaskSource.SetException(e);
      }
    }

    #endregion
  }
}
