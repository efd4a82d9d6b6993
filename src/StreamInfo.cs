using System;

namespace MeldeRix
{
    /// <summary>
    /// Based on the unique stream name use your own look up table to determine what geometry or kinematics should be associated
    /// to this stream.
    /// </summary>
    [Serializable]
    public class StreamInfo
    {
        /// <summary>
        /// Unique stream name used as lookup key.
        /// </summary>
        public string Name { get; set; }
    }
}
