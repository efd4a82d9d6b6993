namespace MeldeRix.Exceptions
{
    /// <summary>
    /// <seealso cref="ToolDiameterTooSmallException"/> is to be thrown by the <see cref="VerifyWork"/> and the
    /// <see cref="VerifyTool"/> if the checkSelection collTol is too big, the tool diameter is too small. CollTol would
    /// he half tool diameter when onlyContact = false and top or bottom selected or it will equal tool diameter when
    /// onlyContact = false and top or bottom is no selected; and when onlyContact = true. 
    /// </summary>
    public class ToolDiameterTooSmallException : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ToolDiameterTooSmallException"/> class.
        /// </summary>
        /// <param name="toolDiam">Diameter of the tool.</param>
        /// <param name="collTol">Collision tolerance value of Operation parameter.</param>
        /// <param name="opNumber">Operation number.</param>
        public ToolDiameterTooSmallException(float toolDiam, float collTol,
                                                                int opNumber)
        {
            // No replacement tolerance is carried. Unlike the changed-value variants, verification
            // is not adjusted.
            this.ToolDiam = toolDiam;
            this.CollTol = collTol;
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
    }
}
