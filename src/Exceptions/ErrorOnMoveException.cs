using System;

namespace MeldeRix.Exceptions
{
    /// <summary>
    /// <seealso cref="ErrorOnMoveException"/> is to be thrown if there was an error during verification that pertains
    /// to a concrete move.
    /// </summary>
    public class ErrorOnMoveException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorOnMoveException"/> class.
        /// </summary>
        /// <param name="opNo">The operation number of the faulty move.</param>
        /// <param name="moveNo">The move number of the faulty move.</param>
        /// <param name="inner">The inner exception that represents the original error message.</param>
        public ErrorOnMoveException(int opNo, long moveNo, Exception inner)
            : base(inner)
        {
            // Stores where the failure happened. The cause is kept as the inner exception.
            this.OpNo = opNo;
            this.MoveNo = moveNo;
        }

        /// <summary>
        /// Gets the operation number of the faulty move.
        /// </summary>
        public int OpNo { get; private set; }

        /// <summary>
        /// Gets the move number of the faulty move.
        /// </summary>
        public long MoveNo { get; private set; }
    }
}
