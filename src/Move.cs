using System;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using mwt = MeldeRix.Streaming.Model;

namespace MeldeRix
{
    ///<summary>
    /// Abstract class for IMove implementation.
    /// </summary>
    public abstract class Move : IMove
    {
        /// <summary>
        /// Optional field to retrieve information associated with the move.
        /// </summary>
        public Optional<MoveInfo> MoveInfo { get; set; }

        ///<summary>
        /// Gets or sets the move flags associated with the concrete IMove implementation.
        /// </summary>
        public mwt.Enums.MoveFlags Flags { get; set; }

        ///<summary>
        /// Constructor. 
        /// </summary>
        public Move(Optional<MoveInfo> moveInfo, mwt.Enums.MoveFlags flags)
        {
            // Move info is optional, so callers must check for a value before reading it.
            MoveInfo = moveInfo;
            // The flags are stored as given and can be changed later through the public setter.
            Flags = flags;
        }
    }
}
