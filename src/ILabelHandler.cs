/*
 * Edits labels by window coordinates: move, reset a move, remove and clear.
 */
namespace MeldeRix {
    public interface ILabelHandler {
        void Move(int winX, int winY, int lastWinX, int lastWinY);
        void ResetMove();
        bool Remove(int winX, int winY);
        void ClearLabels();
    }
}
