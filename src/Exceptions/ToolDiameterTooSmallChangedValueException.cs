namespace MeldeRix.Exceptions
{
    /// <summary>
    /// <seealso cref="ToolDiameterTooSmallChangedValueException"/> is to be thrown by the <see cref="VerifyWork"/> and
    /// the <see cref="VerifyTool"/> if the CollTol value per tool and operation is applied. The checkSelection value is
    /// changed and the verification is done.
    /// </summary>
    public class ToolDiameterTooSmallChangedValueException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ToolDiameterTooSmallChangedValueException"/> class.
        /// </summary>
        /// <param name="toolDiam">Diameter of the tool.</param>
        /// <param name="collTol">Collision tolerance value of Operation parameter.</param>
        /// <param name="newCollTol">Collision tolerance value the tool has to be verified.</param>
        /// <param name="opNumber">Operation number.</param>
        public ToolDiameterTooSmallChangedValueException(float toolDiam, float collTol,
                                                                float newCollTol, int opNumber)
        {
            // Keeps both tolerances, so the caller can report the change from CollTol to
            // NewCollTol.
            this.ToolDiam = toolDiam;
            this.CollTol = collTol;
            this.NewCollTol = newCollTol;
            this.OpNumber = opNumber;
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
        /// Gets the Operation number.
        /// </summary>
        public int OpNumber { get; private set; }

        /// <summary>
        /// Gets the collision tolerance value the tool has to be verified.
        /// </summary>
        public float NewCollTol { get; private set; }
    }
}
