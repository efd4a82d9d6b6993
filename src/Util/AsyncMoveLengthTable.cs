/*
 * Turns per-move totals, looked up by operation and move index, into values at a point part way
 * through the move.
 */
using System;
using System.Threading.Tasks;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;

namespace MeldeRix.Util
{
    public class AsyncMoveLengthTable : AsyncResultTable<Tuple<int, int>, MoveLengthData>, IAsyncMoveLengthTable
    {
        public async Task<MoveLengthData> GetResult(SimulationPosition position)
        {
            var result = await base.GetResult(Tuple.Create(position.OperationIndex, position.MoveIndex));

            // The unfinished share of the move is subtracted: length 10, elapsed 50 and factor 0.3
            // give 50 - 10 × 0.7 = 43; in-cut time is reduced only for in-cut moves.
            return new MoveLengthData(
                    result.Length,
                    result.Duration,
                    result.ElapsedLength - (result.Length * (1f - position.InterpolationFactor)),
                    result.ElapsedTime - (result.Duration.Multiply(1f - position.InterpolationFactor)),
                    result.InCutTime - (result.InCutMove ? result.Duration.Multiply(1f - position.InterpolationFactor) : System.TimeSpan.Zero),
                    result.InCutMove
                    );
        }
    }
}
