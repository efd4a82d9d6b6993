/*
 * A length calculator for verify moves, started without parameters.
 */
using MeldeRix.Util;

namespace MeldeRix {
    public interface IVerifyMoveLengthCalculator : IMoveLengthCalculator<VerifyOperation, VerifyMove> {
        void Start();
    }
}
