/*
 * Holds the inputs for one arc-command step as read-only values: a move index, a step count, the
 * arc commands, and stock transformation matrices keyed by string. The constructor stores the
 * caller's list and dictionary as given.
 */
using System.Collections.Generic;
using MeldeRix.Streaming.Model;

namespace MeldeRix.Simulations
{
    public class ArcCommandParameters
    {
        public ArcCommandParameters(
            int moveIdx,
            int stepCount,
            List<ArcCommand> arcCommands,
            Dictionary<string, TransformationMatrixManaged> stocksMatrix)
        {
            MoveIdx = moveIdx;
            StepCount = stepCount;
            ArcCommands = arcCommands;
            StocksMatrix = stocksMatrix;
        }

        public int MoveIdx { get; }
        public int StepCount { get; }
        public List<ArcCommand> ArcCommands { get; }
        public Dictionary<string, TransformationMatrixManaged> StocksMatrix { get; }
    }
}
