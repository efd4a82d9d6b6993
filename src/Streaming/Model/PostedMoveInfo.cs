/*
 * Carries the details of one posted move: an optional RTCP setting, the move number and move type
 * as text, the feed rate, and a list of comments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using MeldeRix.Util;

namespace MeldeRix.Streaming.Model
{
	[Serializable]
    [DataContract(Namespace = "UBVS")]
	public class PostedMoveInfo
	{
        [DataMember]
        public Optional<RtcpInfo> RtcpInfo { get; set; }
		[DataMember]
		public string MoveNumber { get; set; }
        [DataMember]
        public float FeedRate { get; set; }
        [DataMember]
        public string MoveType { get; set; }
        [DataMember]
        public List<string> Comments { get; set; }
	}
}
