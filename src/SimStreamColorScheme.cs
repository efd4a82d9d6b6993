using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// Holds all the different colors for materials and collisions, as well as how they are
    /// generated. The <see cref="Colors"/> property is expected to list the colors to display
    /// along with the heights at which to display them.
    /// </summary>
    public class SimStreamColorScheme
    {
        /// <summary>
        /// Create the color scheme object.
        /// </summary>
        /// <param name="drawMode">How the workpiece should be colored based on heights.</param>
        public SimStreamColorScheme(WorkpieceDrawMode drawMode)
        {
            DrawMode = drawMode;
            Colors = new List<System.Tuple<float, Color>>();
        }

        /// <summary>
        /// The color with which collisions should be displayed.
        /// </summary>
        public Color CollisionColor { get; set; }

        /// <summary>
        /// How the workpiece should be colored based on heights.
        /// </summary>
        public WorkpieceDrawMode DrawMode { get; }

        /// <summary>
        /// The list of colors to display along with the heights at which to
        /// display them. All tuple's item1's must be in ascending order.
        /// </summary>
        public List<System.Tuple<float, Color>> Colors { get; }

        /// <summary>
        /// Adds a color at a certain end value.
        /// </summary>
        /// <param name="endValue">At which the color ends. Must be larger
        /// than the end value of the previous color and always larger than 0.0
        /// (i.e., let's set a default higher than 0.0 for the first rule).</param>
        /// <param name="color">The color to add.</param>
        public void Add(float endValue, Color color)
        {
            // Nothing is checked here; the caller must keep end values ascending and above 0.0.
            Colors.Add(new System.Tuple<float, Color>(endValue, color));
        }

        public override bool Equals(object obj)
        {
            var other = obj as SimStreamColorScheme;

            if (other != null)
            {
                // Colors are compared in order, so the same bands added in a different order make
                // the schemes unequal.
                return ((DrawMode == other.DrawMode) &&
                        (Colors.SequenceEqual(other.Colors)) &&
                        (CollisionColor.Equals(other.CollisionColor)));
            }

            return false;
        }

        // A bit pointless, but won't be tested because not used in Dictionaries, etc...
        public override int GetHashCode()
        {
            // A constant hash keeps equal schemes hashing alike, but puts every scheme in one
            // bucket.
            return 1;
        }
    }
}
