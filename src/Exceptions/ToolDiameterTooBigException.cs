namespace MeldeRix.Exceptions
{
    /// <summary>
    /// Occurs when a tool diameter is too big for tool-animation.
    /// </summary>
    public class ToolDiameterTooBigException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ToolDiameterTooBigException"/> class.
        /// </summary>
        /// <param name="toolName">The name of the too big tool.</param>
        public ToolDiameterTooBigException(string toolName)
        {
            // Only the tool name is carried, so any message has to be built by the handler.
            this.ToolName = toolName;
        }

        /// <summary>
        /// Gets the name of the too big tool.
        /// </summary>
        public string ToolName { get; }
    }
}
