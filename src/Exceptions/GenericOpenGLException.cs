/*
 * Exception subtype of SimStreamException that wraps an inner cause.
 */
using System;

namespace MeldeRix.Exceptions
{
    public class GenericOpenGLException : SimStreamException
    {
        /// <summary>
        /// Passes both arguments unchanged to the base constructor.
        /// </summary>
        public GenericOpenGLException(string message, Exception inner) : base(message, inner) {}
    }
}
