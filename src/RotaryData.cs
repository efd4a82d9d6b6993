/*
 * Clonable, serializable rotary move description: an angle, an axis vector, a base point and an
 * inside-rotary-move flag.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class RotaryData:TriviallyClonable<RotaryData>
    {
        public float Angle { get; set; }
        public Vectorf Axis { get; set; }
        public Vectorf BasePoint { get; set; }
        public bool IsInsideRotaryMove { get; set; }
    }
}
