namespace MeldeRix.Exceptions
{
    /// <summary>
    /// <seealso cref="StockTooThinException"/> is to be thrown by the <see cref="VerifyWork"/> and the 
    /// <see cref="VerifyTool"/> if the choosen stock is too thin for the actual operation.
    /// </summary>
    public class StockTooThinException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StockTooThinException"/> with a given error
        /// message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public StockTooThinException(string message)
            : base(message)
        {
        }
    }
}
