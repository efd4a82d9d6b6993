using System;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// This is some additional information about how a move was generated. It is usually
    /// generated during cam verification process, for example.
    /// </summary>
    [Serializable]
    public class MoveInfo
    {
        /// <summary>
        /// This tells whether the linear or arc move was a type of engage, retract, traverse or cutting
        /// and it indicates which cutter compensation direction was used (left/right) and whether the move was a dry run move.
        /// You can check if a move is part of a dry run operation using the MoveType.DryRun == (type & MoveType.DryRun) test.
        /// The mask MoveType.NonDryRun can be used to eliminate the Dry Run flag from the type. but still keeping the other
        /// part of the info (engage, retract, cut, traverse, cutter compensation, etc).
        /// </summary>

        public MoveType type = MoveType.Unspecified;
        /// <summary>
        /// Cutter compensation side for the move.
        /// </summary>
        public CutterCompensationDir ccDir;

    }
}
