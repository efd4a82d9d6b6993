/*
 * Graphics resources shared between renderings, initialized with a redraw broadcaster, exposing
 * overlay draw callbacks for the XYZ and UVW gnomons and the translation and rotation axis
 * indications.
 */
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;

namespace MeldeRix {
    public interface ISharedGraphicsResources : IGraphicsResource {
        void Initialize(IRedrawRequiredBroadcaster broadcaster);
        IOverlayDrawCallback XYZGnomon { get; }
        IOverlayDrawCallback UVWGnomon { get; }
        IOverlayDrawCallback TranslationAxisIndication { get; }
        IOverlayDrawCallback RotationAxisIndication { get; }
    }
}
