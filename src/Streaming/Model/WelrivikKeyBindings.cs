/*
 * Holds one key gesture per viewer command: zoom, pane moves, center rotations, preset views,
 * fit-to-screen, stepping, run/pause and stop navigation. Each gesture is a data contract member.
 * ToString lists the gestures through reflection, so a new public WelrivikKeyGesture field appears
 * in the text without any change to that method.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
	[Serializable]
    [DataContract(Namespace = "UBVS")]
	public class WelrivikKeyBindings
	{
		[DataMember]
		public WelrivikKeyGesture m_zoomIn;
		[DataMember]
		public WelrivikKeyGesture m_zoomOut;
		[DataMember]
		public WelrivikKeyGesture m_paneUp;
		[DataMember]
		public WelrivikKeyGesture m_paneDown;
		[DataMember]
		public WelrivikKeyGesture m_paneLeft;
		[DataMember]
		public WelrivikKeyGesture m_paneRight;
		[DataMember]
		public WelrivikKeyGesture m_centerRotateLeft;
		[DataMember]
		public WelrivikKeyGesture m_centerRotateRight;
		[DataMember]
		public WelrivikKeyGesture m_centerRotateUp;
		[DataMember]
		public WelrivikKeyGesture m_centerRotateDown;
		[DataMember]
		public WelrivikKeyGesture m_fitToScreen;
		[DataMember]
		public WelrivikKeyGesture m_viewFront;
		[DataMember]
		public WelrivikKeyGesture m_viewBack;
		[DataMember]
		public WelrivikKeyGesture m_viewLeft;
		[DataMember]
		public WelrivikKeyGesture m_viewRight;
		[DataMember]
		public WelrivikKeyGesture m_viewTop;
		[DataMember]
		public WelrivikKeyGesture m_viewBottom;
		[DataMember]
		public WelrivikKeyGesture m_viewIso;
		[DataMember]
		public WelrivikKeyGesture m_stepForward;
		[DataMember]
		public WelrivikKeyGesture m_stepBackwards;
		[DataMember]
		public WelrivikKeyGesture m_runAndPause;
		[DataMember]
		public WelrivikKeyGesture m_previousStop;
		[DataMember]
		public WelrivikKeyGesture m_nextStop;
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // GetFields with no arguments returns only public fields, so a binding must stay
            // public to be listed. The runtime does not promise that the fields come back in
            // declaration order.
            foreach (var f in this.GetType().GetFields())
            {
                if (f.FieldType == typeof(WelrivikKeyGesture))
                {
                    object o = f.GetValue(this);
                    // A line break goes before every entry except the first. An unset binding
                    // prints as its name and a colon with nothing after it, because concatenating
                    // null yields an empty string.
                    if (sb.Length != 0)
                        sb.AppendLine();
                    sb.Append(f.Name + ": " + o);

                }
            }
            return sb.ToString();
        }
	}
}
