namespace MeldeRix.Exceptions
{
    /// <summary>
    /// Should be thrown when an export folder exists but needs to be empty.
    /// </summary>
    public class DestinationNeedsToBeEmptyException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DestinationNeedsToBeEmptyException"/> with a given error
        /// message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DestinationNeedsToBeEmptyException(string message)
            : base(message)
        {
        }
    }
}
