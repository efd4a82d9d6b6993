/*
 * Holds the outcome of one simulated move: the collision, proximity, axis-overrun and
 * tool-orientation flags, the colliding part pairs, and the tool tip position after and before the
 * move. Every value is set once in the constructor and exposed through privately set properties.
 */
using MeldeRix.Util;

namespace MeldeRix {
    public class SimulationStepResult {
        public SimulationStepResult(IOperation<IMove> operation, IMove move, bool isInCollision, bool isInProximityAlert, bool isInAxisOverrun, bool isToolOrientationAlert, SimpleSortedList<(MachinePart part1, MachinePart part2)> collisionPairs, Optional<Vectorf> toolTipPos, Optional<Vectorf> previousToolTipPos) {
            this.IsInCollision = isInCollision;
            this.IsInProximityAlert = isInProximityAlert;
            this.IsInAxisOverrun = isInAxisOverrun;
            this.IsInToolOrientationAlert = isToolOrientationAlert;
            CollisionPairs = collisionPairs;
            Operation = operation;
            Move = move;
            ToolTipPosition = toolTipPos;
            PreviousToolTipPosition = previousToolTipPos;
            // IsMoveBreakpoint is true only for a MachineMove whose ExtMoveAttributes has a value
            // with Stop set. Any other move, or a MachineMove without attributes, leaves it at the
            // default false.
            if (move is MeldeRix.MachineMove machineMove) {
                IsMoveBreakpoint = machineMove.ExtMoveAttributes.HasValue ? machineMove.ExtMoveAttributes.Value.Stop : false;
            }
        }
        public bool IsInCollision {
            get; private set;
        }
        public bool IsInProximityAlert {
            get; private set;
        }
        public bool IsInAxisOverrun {
            get; private set;
        }
        public bool IsInToolOrientationAlert {
            get; private set;
        }
        public SimpleSortedList<(MachinePart part1, MachinePart part2)> CollisionPairs {
            get; private set;
        }
        public Optional<Vectorf> ToolTipPosition {
            get; private set;
        }
        /// <summary>
        /// Paired with ToolTipPosition so the tool tip's path across this step can be known from a
        /// single result.
        /// </summary>
        public Optional<Vectorf> PreviousToolTipPosition {
            get; private set;
        }
        public IOperation<IMove> Operation {
            get; private set;
        }
        public IMove Move {
            get; private set;
        }
        public bool IsMoveBreakpoint {
            get; private set;
        }
    }
}
