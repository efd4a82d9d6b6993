namespace MeldeRix.Exceptions
{
    /// <summary>
    /// <seealso cref="GlobalToolDiameterTooSmallChangedValueException"/> is to be thrown by the <see cref="VerifyTool"/>
    /// if the CollTol value per tool and operation is applied. The checkSelection value is changed and the verification
    /// is choosen. The tool is a atool definition and the operation number is unknown. Therefor the global CollTol value
    /// is set where necesseray. 
    /// </summary>
    public class GlobalToolDiameterTooSmallChangedValueException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GlobalToolDiameterTooSmallChangedValueException"/> class.
        /// </summary>
        /// <param name="toolDiam">Diameter of the tool.</param>
        /// <param name="collTol">Collision tolerance value of Operation parameter.</param>
        /// <param name="newCollTol">Collision tolerance value the tool has to be verified.</param>
        /// <param name="toolName">Name of the tool</param>
        public GlobalToolDiameterTooSmallChangedValueException(float toolDiam, float collTol,
                                                                float newCollTol, string toolName)
        {
            // NewCollTol is the tolerance the check will use instead of the configured CollTol.
            this.ToolDiam = toolDiam;
            this.CollTol = collTol;
            this.NewCollTol = newCollTol;
            this.ToolName = toolName;
        }

        /// <summary>
        /// Gets the diameter of the tool.
        /// </summary>
        public float ToolDiam { get; private set; }

        /// <summary>
        /// Gets the collision tolerance value of Operation parameter.
        /// </summary>
        public float CollTol { get; private set; }

        /// <summary>
        /// Gets the name of the tool.
        /// </summary>
        public string ToolName { get; private set; }

        /// <summary>
        /// Gets the collision tolerance value the tool has to be verified.
        /// </summary>
        public float NewCollTol { get; private set; }
    }
}
