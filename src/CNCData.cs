using System;

namespace MeldeRix
{
    /// <summary>
    /// Describes a linear or arc move as would be seen in cutter location source (CLS) data,
    /// however, units are the same as in the model, which could be mm for example.
    /// </summary>
    [Serializable]
    public class CNCData : TriviallyClonable<CNCData>
    {
        /// <summary>
        /// In model units, such as millimetres, not CLS units.
        /// </summary>
        public Vectorf Position { get; set; }
        /// <summary>
        /// Tool axis direction at this position.
        /// </summary>
        public Vectorf Orientation { get; set; }
        public float ToolAngle { get; set; }
        public float FeedRate { get; set; }
        // Use of this field can be consulted with the MachSim development team. It is no longer used within MachSim as a proxy
        // for the dwell flag calculation. (MS-1262)
        public bool IsRapid { get; set; }
        /// <summary>
        /// Requests a collision check for this move regardless of other settings.
        /// </summary>
        public bool ForceCollisionCheck { get; set; }
    }
}
