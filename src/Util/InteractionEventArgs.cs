/*
 * Plain data holders for touch gestures. One class configures a gesture type together with wanted
 * and blocked subtypes. The others carry event data for zoom, pan, rotation, two-finger tap and
 * press-and-tap, with positions as integer System.Drawing points and amounts as doubles.
 */
using System.Drawing;

namespace MeldeRix.Util
{
    public class GestureConfiguration
    {
        public GestureType GestureType { get; set; }
        public GestureSubType WantedTypes { get; set; }
        public GestureSubType BlockedTypes { get; set; }
    }

    public class ZoomGestureEventArgs : System.EventArgs
    {
        public Point ZoomCenter { get; set; }
        public double Length { get; set; }
    }

    public class PanGestureEventArgs : System.EventArgs
    {
        public Point PanPosition { get; set; }
        public double Length { get; set; }
    }

    public class RotationGestureEventArgs : System.EventArgs
    {
        public bool IsAbsoluteAngle { get; set; }
        public double Angle { get; set; }
        public Point RotationCenter { get; set; }
    }

    public class TwoFingerTapGestureEventArgs : System.EventArgs
    {
        public Point Center { get; set; }
    }

    public class PressAndTapGestureEventArgs : System.EventArgs
    {
        public Point Location { get; set; }
    }
}
