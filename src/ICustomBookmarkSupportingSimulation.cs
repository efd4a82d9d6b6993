/*
 * Adds custom bookmarks derived from an existing bookmark, with their own apply call and position
 * lookup.
 */
namespace MeldeRix {
    public interface ICustomBookmarkSupportingSimulation : IBookmarkSupportingSimulation {
        IBookmark CreateCustomBookmark(IBookmark originalBookmark);
        void ApplyCustomBookmark(IBookmark bookmark);
        SimulationPosition GetBookmarkPosition();
    }
}
