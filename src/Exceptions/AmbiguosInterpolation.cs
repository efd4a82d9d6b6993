namespace MeldeRix.Exceptions
{
    /// <summary>
    /// <seealso cref="AmbiguosInterpolation"/> is to be thrown, if the interim position during wire verification is
    /// ambiguous and no depth increment is specified.
    /// </summary>
    public class AmbiguosInterpolation : SimStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AmbiguosInterpolation"/> class.
        /// </summary>
        public AmbiguosInterpolation()
        {
        }
    }
}
