using System;

namespace MeldeRix
{
    /// <summary>
    /// Per-pass flags telling the renderers whether this pass is a normal draw or a picking pass,
    /// and what to draw in it.
    /// </summary>
    public class RenderingOptions
    {
        /// <summary>
        /// For OpenGl we want to do picking of our own areas of interest 
        /// </summary>
        public Boolean IsPicking { get; set; }

        /// <summary>
        /// In order to find which object was picked, the objects to identify should be rendered with a color to identify object
        /// </summary>
        public bool IdentifyObject { get; set; }

        /// <summary>
        /// If this is enabled then only those objects capable of being picked for selecting the toolpath line will be rendered
        /// </summary>
        public bool DrawToolpathLinesOnly { get; set; }

        /// <summary>
        /// If this is enabled then higher priority for circles is needed in order to pick circles of visualized spheres
        /// </summary>
        public bool IdentifyToolpathPosition { get; set; }

        /// <summary>
        /// The toolpath line to visualize any customer requested results for
        /// </summary>
        public int? ToolpathLine { get; set; }

        /// <summary>
        /// Ratio of the actual device  Pixels to the logically declared device independent pixels.
        /// </summary>
        public float DIPScalingFactor { get; set; }
    }
}
