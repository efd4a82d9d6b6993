/*
 * Implemented by objects whose graphics resources are released through FreeResources.
 */
namespace MeldeRix {
    public interface IGraphicsResource {
        void FreeResources();
    }
}
