using System;


namespace MeldeRix
{
   /// <summary>
   /// Arc part of a move; absent for plain linear moves in VerifyMoveData.
   /// </summary>
   [Serializable]
    public class ArcData:TriviallyClonable<ArcData>
    {
        /// <summary>
        /// Same model units as CNCData positions.
        /// </summary>
        public Vectorf Center { get; set; }
        /// <summary>
        /// Right-handed normal of the arc.
        /// </summary>
        public Vectorf Normal { get; set; }
        /// <summary>
        /// Positive and in radians.
        /// </summary>
        public float SweepAngle { get; set; }
        /// <summary>
        /// Change along the normal over the sweep, used for helical moves.
        /// </summary>
        public float HeightChange { get; set; }
        /// <summary>
        /// Change in radius over the sweep, for spiral arcs.
        /// </summary>
        public float RadiusChange { get; set; }
        /// <summary>
        /// True if the normal was defined left-handed.
        /// </summary>
        public bool IsClockwise { get; set; }
        /// <summary>
        /// Marks an arc that also changes height along the normal.
        /// </summary>
        public bool IsHelix { get; set; }
    }
}
