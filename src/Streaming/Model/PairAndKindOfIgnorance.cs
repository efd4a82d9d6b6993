/*
 * Names two objects and the kind of ignorance that applies between them, serialized as a data
 * contract.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
	[Serializable]
    [DataContract(Namespace = "UBVS")]
	public class PairAndKindOfIgnorance
	{
		[DataMember]
		public KindOfIgnorance Kind { get; set; }
		[DataMember]
		public string ObjectNameOne { get; set; }
		[DataMember]
		public string ObjectNameTwo { get; set; }
	}
}
