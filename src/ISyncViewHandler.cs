/*
 * Takes view updates as center, view and up vectors with a width, and can request a view.
 */
namespace MeldeRix {
    public interface ISyncViewHandler {
        void UpdateView (Vectorf center, Vectorf view, Vectorf up, float width);
        void RequestView ();
        void UpdateCodeExpertIOFInputView (Vectorf center, Vectorf view, Vectorf up, float width);

    }
}
