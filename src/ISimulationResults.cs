/*
 * Declares contracts for results that arrive asynchronously: tables that return a task per key,
 * with length and duration tables keyed by an int or an int pair, two overall duration tasks, and
 * a per-move interpolation step count.
 */
using System;
using System.Threading.Tasks;

namespace MeldeRix
{
    public interface IMoveLengthCalculatorData
    {
        IAsyncResultTable<int, double> OperationLengthResults { get; }
        IAsyncResultTable<Tuple<int, int>, double> MoveLengthResults { get; }

        IAsyncResultTable<int, TimeSpan> OperationDurationResults { get; }
        IAsyncResultTable<Tuple<int, int>, TimeSpan> MoveDurationResults { get; }

        Task<TimeSpan> DurationTask { get; }
        Task<TimeSpan> RapidDurationTask { get; }

    }

    public interface IAsyncResultTable<TKey, TResult>
    {
        Task<TResult> GetResult(TKey index);
    }

    public interface ISimulationPositionInterpolator
    {
        int GetNumInterpolationSteps(int operationIndex, int moveIndex);
    }
}
