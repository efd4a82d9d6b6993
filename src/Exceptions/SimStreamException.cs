using System;

namespace MeldeRix.Exceptions
{
    /// <summary>
    /// Base of the errors the simulation reports about the streamed session (tools, stocks, moves,
    /// nodes) and about rendering, so a handler can catch them all in one place.
    /// </summary>
    [Serializable]
    public abstract class SimStreamException : Exception
    {
        protected SimStreamException()
        {
        }

        protected SimStreamException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Takes the message of the exception it wraps.
        /// </summary>
        protected SimStreamException(Exception inner)
            : base(inner?.Message, inner)
        {
        }

        protected SimStreamException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
