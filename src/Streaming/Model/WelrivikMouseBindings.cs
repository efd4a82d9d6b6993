/*
 * Holds the gestures for mouse-driven viewer actions: pane, several rotate variants, zoom and
 * inverted zoom. ToString lists every public WelrivikKeyGesture field by reflection, one per line,
 * the same way WelrivikKeyBindings does.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
	[Serializable]
    [DataContract(Namespace = "UBVS")]
	public class WelrivikMouseBindings
	{
		[DataMember]
		public WelrivikKeyGesture m_paneMouse;
		[DataMember]
		public WelrivikKeyGesture m_rotateMouse;
		[DataMember]
		public WelrivikKeyGesture m_rotateMouseAxis;
		[DataMember]
		public WelrivikKeyGesture m_rotateMouseX;
		[DataMember]
		public WelrivikKeyGesture m_rotateMouseY;
		[DataMember]
		public WelrivikKeyGesture m_rotateMouseZ;
		[DataMember]
		public WelrivikKeyGesture m_zoomMouse;
		[DataMember]
		public WelrivikKeyGesture m_zoomInvertMouse;
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var f in this.GetType().GetFields())
            {
                if (f.FieldType == typeof(WelrivikKeyGesture))
                {
                    object o = f.GetValue(this);
                    // No break is added before the first entry, and a null binding prints with an
                    // empty value.
                    if (sb.Length != 0)
                        sb.AppendLine();
                    sb.Append(f.Name + ": " + o);

                }
            }
            return sb.ToString();
        }
	}
}
