namespace MeldeRix
{
    using MeldeRix.Measure;

    // Our visualization module cannot see this key being pressed since the smart measure is stealing
    // the focus from the control and reacting on the key instead, so we replace this hook function
    // so that our visualization module knows if the shift key was pressed so zooming etc. can still work
    public class MouseControlCallbacks : IMouseControlCallbacks
    {
        /// <summary>
        /// Set from outside through SetIsModifierKeyPressed, because the control itself never sees
        /// the key while the smart measure holds focus.
        /// </summary>
        private bool m_isPressed = false;

        public override bool IsModifierKeyPressed()
        {
            return m_isPressed;
        }

        /// <summary>
        /// Deliberately empty, so the cursor shape is left unchanged.
        /// </summary>
        public override void SetCursor(CursorType type)
        {

        }

        public void SetIsModifierKeyPressed(bool isPressed)
        {
            m_isPressed = isPressed;
        }
    }
}
