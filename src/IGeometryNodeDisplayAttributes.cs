using System.Windows.Media;

namespace MeldeRix {
    /// <summary>
    /// Holds geometry visibility and color settings.
    /// </summary>
    public interface IGeometryNodeDisplayAttributes : INodeDisplayAttributes {
        /// <summary>
        /// Gets the color value.
        /// </summary>
        /// <value>
        /// The color value.
        /// </value>
        Color ColorValue { get; }
    }
}
