using MeldeRix.Util;

namespace MeldeRix {
    /// <summary>Holds visibility and opacity settings for nodes</summary>
    public interface INodeDisplayAttributes {
        /// <summary>Gets or sets the opacity.</summary>
        /// <value>The opacity. 0 is transparent, 1 is opaque.</value>
        float Opacity { get; set; }

        /// <summary>Gets or sets the visibility.</summary>
        /// <value>The visibility.</value>
        ComponentVisibility Visibility { get; set; }
    }
}
