// Stand-in for the maker's measure library (mouse handling of the measure tool): plain stand-in written from the project's calls.
using System;

namespace MeldeRix.Measure
{
    /// <summary>Cursor shapes the mouse control asks the host for.</summary>
    public enum CursorType
    {
        Arrow,
        Cross,
    }

    /// <summary>What the mouse control asks the host: modifier key state and cursor changes.</summary>
    public abstract class IMouseControlCallbacks
    {
        public abstract bool IsModifierKeyPressed();

        public abstract void SetCursor(CursorType type);
    }

    /// <summary>Turns mouse positions into highlights of the measure tool.</summary>
    public class MouseControl : IDisposable
    {
        private readonly Tool tool;
        private readonly IMouseControlCallbacks callbacks;

        public MouseControl(Tool tool, IMouseControlCallbacks callbacks)
        {
            this.tool = tool;
            this.callbacks = callbacks;
        }

        /// <summary>
        /// Highlights what lies under the mouse (within tolerance pixels) and shows a cross cursor
        /// over it. While the modifier key is held the view is being moved, so nothing is
        /// highlighted.
        /// </summary>
        public void Highlight(System.Windows.Point mousePosition, int tolerance)
        {
            if (callbacks.IsModifierKeyPressed())
            {
                tool.ResetHighlight();
            }
            else
            {
                tool.Highlight(mousePosition, tolerance);
            }
            callbacks.SetCursor(tool.GetHightlightedGeometry() != null ? CursorType.Cross : CursorType.Arrow);
        }

        public void Dispose()
        {
        }
    }
}
