using MeldeRix.Util;
using System;

namespace MeldeRix
{
    /// <summary>
    ///  RTCP Info passed in IOFSupportPlugin::ShortestRotaryPath and IOFSupportPlugin::MoveRotaryAxes
    /// </summary>
    [Serializable]
    public class RtcpInfo
    {
        /// <summary>
        /// Optional, so an unset RTCP state can be told apart from any mode.
        /// </summary>
        public Optional<RtcpMode> RtcpState { get; set; }
        public bool RespectRTCPOnDuringRapidMoves { get; set; }
        public bool InfiniteLengthAndAngleChangeLimits { get; set; }
    }
}
