/*
 * Describes one input gesture as a WPF key, modifier flags, the state of three mouse buttons and a
 * native text form. ToInteraction turns the gesture into a MouseMoveInteraction, converting the
 * WPF key to a Windows Forms virtual key. ToString renders a readable form. The members are set
 * only by the constructor or by data contract deserialization, since their setters are private.
 */
using MeldeRix.Graphics.OpenGL.OpenGLViewer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Forms;
using System.Runtime.Serialization;


namespace MeldeRix.Streaming.Model
{
	[Serializable]
    [DataContract(Namespace = "UBVS")]
	public class WelrivikKeyGesture
	{
        public WelrivikKeyGesture(Key key, ModifierKeys modifierKeys, MouseButtonState leftMouseButton, MouseButtonState middleMouseButton, MouseButtonState rightMouseButton, string nativeString)
		{
			this.Key = key;
			this.ModifierKeys = modifierKeys;
			this.LeftMouse = leftMouseButton;
			this.MiddleMouse = middleMouseButton;
			this.RightMouse = rightMouseButton;
			this.NativeString = nativeString;
		}

        [DataMember]
        public Key Key { get; private set; }
        [DataMember]
        public ModifierKeys ModifierKeys { get; private set; }
        [DataMember]
        public MouseButtonState LeftMouse { get; private set; }
        [DataMember]
        public MouseButtonState MiddleMouse { get; private set; }
        [DataMember]
        public MouseButtonState RightMouse { get; private set; }
        /// <summary>
        /// This property is private but still a data member, so it round-trips through
        /// serialization while being visible outside only through ToString.
        /// </summary>
        [DataMember]
        private string NativeString { get; set; }

        public MouseMoveInteraction ToInteraction()
        {
            // Each mouse flag is true only for Pressed. Each modifier is tested by masking, so a
            // combined value such as Control|Shift sets both flags.
            MouseMoveInteraction mi = new MouseMoveInteraction()
            {
                LeftButtonPressed = this.LeftMouse == MouseButtonState.Pressed,
                MiddleButtonPressed = this.MiddleMouse == MouseButtonState.Pressed,
                RightButtonPressed = this.RightMouse == MouseButtonState.Pressed,
                Alt = (this.ModifierKeys & ModifierKeys.Alt) == ModifierKeys.Alt,
                Control = (this.ModifierKeys & ModifierKeys.Control) == ModifierKeys.Control,
                Shift = (this.ModifierKeys & ModifierKeys.Shift) == ModifierKeys.Shift,
            };
            // Key.None maps to no virtual key; KeyInterop is not asked (Mono does not implement it).
            Keys key = this.Key == Key.None ? Keys.None : (Keys)KeyInterop.VirtualKeyFromKey(this.Key);
            // A key that maps to virtual key 0 adds nothing, which leaves Keys empty for
            // mouse-only gestures.
            if (key != Keys.None)
                mi.Keys.Add(key);
            return mi;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if ((this.ModifierKeys & ModifierKeys.Control) == ModifierKeys.Control)
                sb.Append("CTRL+");
            if ((this.ModifierKeys & ModifierKeys.Shift) == ModifierKeys.Shift)
                sb.Append("SHIFT+");
            if ((this.ModifierKeys & ModifierKeys.Alt) == ModifierKeys.Alt)
                sb.Append("ALT+");

            if (this.Key != Key.None)
                sb.Append(Enum.GetName(typeof(System.Windows.Input.Key), this.Key) + "+");
            if (this.LeftMouse == MouseButtonState.Pressed)
                sb.Append("LeftMouse+");
            if (this.MiddleMouse == MouseButtonState.Pressed)
                sb.Append("MiddleMouse+");
            if (this.RightMouse == MouseButtonState.Pressed)
                sb.Append("RightMouse+");
            // Each part ends with '+', so the last '+' is trimmed. Control, Shift, key A and the
            // left button give "CTRL+SHIFT+A+LeftMouse"; with nothing set the text becomes "No
            // input defined".
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            else
                sb.Append("No input defined");
            // The native string is always appended after " - ", even when no input is defined.
            sb.Append(" - " + this.NativeString);
           
            return sb.ToString();
        }
	}
}
