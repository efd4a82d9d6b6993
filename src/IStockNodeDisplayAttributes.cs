using MeldeRix.Util;
using System.Windows.Media;

namespace MeldeRix {
    /// <summary>
    /// Holds initial stock visibility and color, as well as opacity and visibility and color.
    /// </summary>
    public interface IStockNodeDisplayAttributes : IGeometryNodeDisplayAttributes, INodeDisplayAttributes {
        /// <summary>
        /// Gets or sets the initial stock opacity.
        /// </summary>
        /// <value>
        /// The initial stock opacity.
        /// </value>
        float InitialStockOpacity { get; set; }
        /// <summary>
        /// Gets or sets the initial stock visibility.
        /// </summary>
        /// <value>
        /// The initial stock visibility.
        /// </value>
        ComponentVisibility InitialStockVisibility { get; set; }
        /// <summary>
        /// Gets the initial stock color value.
        /// </summary>
        /// <value>
        /// The initial stock color value.
        /// </value>
        Color InitialStockColorValue { get; }
    }
}
