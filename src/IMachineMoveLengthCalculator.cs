/*
 * A length calculator for machine moves, started with a machine tree, a flavour flag, and a
 * maximum move length and angle.
 */
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;

namespace MeldeRix {
    public interface IMachineMoveLengthCalculator : IMoveLengthCalculator<MachineOperation, MachineMove> {
        void Start(MachineTree machineTree, bool iofFlavour, float maxMoveLength, float maxMoveAngle);
    }
}
