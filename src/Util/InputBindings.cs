using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MeldeRix.Graphics.OpenGL.OpenGLViewer;
using MeldeRix.Streaming.Model;

namespace MeldeRix.Util
{
    /// <summary>
    /// What moving the mouse does while the buttons, modifiers and keys of a mouse binding are
    /// held (the fields of <see cref="WelrivikMouseBindings"/>).
    /// </summary>
    public enum MouseMoveAction
    {
        None,
        Pane,
        Rotate,
        RotateAxis,
        RotateX,
        RotateY,
        RotateZ,
        Zoom,
        ZoomInvert,
    }

    /// <summary>
    /// The key and mouse bindings of the session's startup info, looked up by what is pressed: a
    /// key with its modifiers gives the camera command bound to it, held mouse buttons, modifiers
    /// and keys give the mouse move action. Bindings the host did not send bind nothing, and the
    /// key bindings of the simulation's player (step, run, stops) have no camera command. A gesture
    /// that cannot be turned into an interaction (KeyInterop, which maps its key, is not
    /// implemented under Mono) binds nothing and is named in <see cref="Unavailable"/>.
    /// </summary>
    public class InputBindings
    {
        private readonly List<Tuple<MouseMoveInteraction, CameraMode>> m_keys = new List<Tuple<MouseMoveInteraction, CameraMode>>();
        private readonly List<Tuple<MouseMoveInteraction, MouseMoveAction>> m_mouseMoves = new List<Tuple<MouseMoveInteraction, MouseMoveAction>>();
        private readonly List<string> m_unavailable = new List<string>();

        public InputBindings(WelrivikKeyBindings keyBindings, WelrivikMouseBindings mouseBindings)
        {
            if (keyBindings != null)
            {
                AddKey(keyBindings.m_zoomIn, CameraMode.ZoomIn, nameof(keyBindings.m_zoomIn));
                AddKey(keyBindings.m_zoomOut, CameraMode.ZoomOut, nameof(keyBindings.m_zoomOut));
                AddKey(keyBindings.m_paneUp, CameraMode.PaneUp, nameof(keyBindings.m_paneUp));
                AddKey(keyBindings.m_paneDown, CameraMode.PaneDown, nameof(keyBindings.m_paneDown));
                AddKey(keyBindings.m_paneLeft, CameraMode.PaneLeft, nameof(keyBindings.m_paneLeft));
                AddKey(keyBindings.m_paneRight, CameraMode.PaneRight, nameof(keyBindings.m_paneRight));
                AddKey(keyBindings.m_centerRotateLeft, CameraMode.RotateCenterLeft, nameof(keyBindings.m_centerRotateLeft));
                AddKey(keyBindings.m_centerRotateRight, CameraMode.RotateCenterRight, nameof(keyBindings.m_centerRotateRight));
                AddKey(keyBindings.m_centerRotateUp, CameraMode.RotateCenterUp, nameof(keyBindings.m_centerRotateUp));
                AddKey(keyBindings.m_centerRotateDown, CameraMode.RotateCenterDown, nameof(keyBindings.m_centerRotateDown));
                AddKey(keyBindings.m_fitToScreen, CameraMode.ViewFit, nameof(keyBindings.m_fitToScreen));
                AddKey(keyBindings.m_viewFront, CameraMode.ViewFront, nameof(keyBindings.m_viewFront));
                AddKey(keyBindings.m_viewBack, CameraMode.ViewBack, nameof(keyBindings.m_viewBack));
                AddKey(keyBindings.m_viewLeft, CameraMode.ViewLeft, nameof(keyBindings.m_viewLeft));
                AddKey(keyBindings.m_viewRight, CameraMode.ViewRight, nameof(keyBindings.m_viewRight));
                AddKey(keyBindings.m_viewTop, CameraMode.ViewTop, nameof(keyBindings.m_viewTop));
                AddKey(keyBindings.m_viewBottom, CameraMode.ViewBottom, nameof(keyBindings.m_viewBottom));
                AddKey(keyBindings.m_viewIso, CameraMode.ViewIso, nameof(keyBindings.m_viewIso));
            }
            if (mouseBindings != null)
            {
                AddMouseMove(mouseBindings.m_paneMouse, MouseMoveAction.Pane, nameof(mouseBindings.m_paneMouse));
                AddMouseMove(mouseBindings.m_rotateMouse, MouseMoveAction.Rotate, nameof(mouseBindings.m_rotateMouse));
                AddMouseMove(mouseBindings.m_rotateMouseAxis, MouseMoveAction.RotateAxis, nameof(mouseBindings.m_rotateMouseAxis));
                AddMouseMove(mouseBindings.m_rotateMouseX, MouseMoveAction.RotateX, nameof(mouseBindings.m_rotateMouseX));
                AddMouseMove(mouseBindings.m_rotateMouseY, MouseMoveAction.RotateY, nameof(mouseBindings.m_rotateMouseY));
                AddMouseMove(mouseBindings.m_rotateMouseZ, MouseMoveAction.RotateZ, nameof(mouseBindings.m_rotateMouseZ));
                AddMouseMove(mouseBindings.m_zoomMouse, MouseMoveAction.Zoom, nameof(mouseBindings.m_zoomMouse));
                AddMouseMove(mouseBindings.m_zoomInvertMouse, MouseMoveAction.ZoomInvert, nameof(mouseBindings.m_zoomInvertMouse));
            }
        }

        /// <summary>
        /// The names of the bindings that bind nothing because their gesture could not be turned
        /// into an interaction.
        /// </summary>
        public IEnumerable<string> Unavailable => m_unavailable;

        /// <summary>
        /// The camera command bound to the key with exactly these modifiers (keyData as in
        /// KeyEventArgs.KeyData); null if none is.
        /// </summary>
        public CameraMode? FindCameraMode(Keys keyData)
        {
            Keys keyCode = keyData & Keys.KeyCode;
            foreach (var binding in m_keys)
            {
                if (binding.Item1.Keys.Contains(keyCode) && ModifiersMatch(binding.Item1, keyData))
                {
                    return binding.Item2;
                }
            }
            return null;
        }

        /// <summary>
        /// The action of the binding whose buttons and modifiers are exactly the pressed ones and
        /// whose keys are all held; of several, the one that asks for the most keys.
        /// </summary>
        public MouseMoveAction FindMouseMoveAction(MouseButtons buttons, Keys modifiers, IEnumerable<Keys> heldKeys)
        {
            var held = new HashSet<Keys>(heldKeys);
            return m_mouseMoves
                .Where(x => x.Item1.LeftButtonPressed == buttons.HasFlag(MouseButtons.Left)
                            && x.Item1.MiddleButtonPressed == buttons.HasFlag(MouseButtons.Middle)
                            && x.Item1.RightButtonPressed == buttons.HasFlag(MouseButtons.Right)
                            && ModifiersMatch(x.Item1, modifiers)
                            && x.Item1.Keys.All(held.Contains))
                .OrderByDescending(x => x.Item1.Keys.Count)
                .Select(x => x.Item2)
                .FirstOrDefault();
        }

        private static bool ModifiersMatch(MouseMoveInteraction interaction, Keys modifiers)
        {
            return interaction.Control == modifiers.HasFlag(Keys.Control)
                   && interaction.Shift == modifiers.HasFlag(Keys.Shift)
                   && interaction.Alt == modifiers.HasFlag(Keys.Alt);
        }

        /// <summary>
        /// A key binding needs a key and no mouse button.
        /// </summary>
        private void AddKey(WelrivikKeyGesture gesture, CameraMode mode, string name)
        {
            MouseMoveInteraction interaction = ToInteraction(gesture, name);
            if (interaction != null && interaction.Keys.Count > 0
                && !interaction.LeftButtonPressed && !interaction.MiddleButtonPressed && !interaction.RightButtonPressed)
            {
                m_keys.Add(Tuple.Create(interaction, mode));
            }
        }

        /// <summary>
        /// A mouse move binding needs a mouse button.
        /// </summary>
        private void AddMouseMove(WelrivikKeyGesture gesture, MouseMoveAction action, string name)
        {
            MouseMoveInteraction interaction = ToInteraction(gesture, name);
            if (interaction != null && (interaction.LeftButtonPressed || interaction.MiddleButtonPressed || interaction.RightButtonPressed))
            {
                m_mouseMoves.Add(Tuple.Create(interaction, action));
            }
        }

        private MouseMoveInteraction ToInteraction(WelrivikKeyGesture gesture, string name)
        {
            if (gesture == null)
            {
                return null;
            }
            try
            {
                return gesture.ToInteraction();
            }
            catch (NotImplementedException)
            {
                m_unavailable.Add(name + " (" + gesture + ")");
                return null;
            }
        }
    }
}
