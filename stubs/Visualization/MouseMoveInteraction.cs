// Stand-in for the maker's OpenGL viewer (mouse interaction description): plain stand-in written
// from the project's calls.
using System.Collections.Generic;
using System.Windows.Forms;

namespace MeldeRix.Graphics.OpenGL.OpenGLViewer
{
    /// <summary>
    /// The buttons, modifiers and keys that select a mouse move interaction (rotate, pan...).
    /// </summary>
    public class MouseMoveInteraction
    {
        public bool LeftButtonPressed { get; set; }
        public bool MiddleButtonPressed { get; set; }
        public bool RightButtonPressed { get; set; }
        public bool Alt { get; set; }
        public bool Control { get; set; }
        public bool Shift { get; set; }
        public List<Keys> Keys { get; } = new List<Keys>();
    }
}
