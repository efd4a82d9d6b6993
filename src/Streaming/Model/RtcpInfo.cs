/*
 * Holds an optional RTCP mode plus two flags: one for respecting RTCP during rapid moves, and one
 * for infinite length and angle-change limits.
 */
using System;
using System.Runtime.Serialization;

using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
	[Serializable]
    [DataContract(Namespace = "UBVS")]
	public class RtcpInfo
	{
        [DataMember]
        public Optional<RtcpMode> RtcpState { get; set; }
        [DataMember]
        public bool RespectRTCPOnDuringRapidMoves { get; set; }
        [DataMember]
        public bool InfiniteLengthAndAngleChangeLimits { get; set; }
	}
}
