/*
 * Defines a serializable node, child of a magazine node, that adds nothing beyond Node.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History.V27
{
	[Serializable]
	[DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MeldeRix.Streaming.Model")]
	public class HeadNode : Node
	{
		/// <summary>
		/// Passes parent and id unchanged to the Node constructor.
		/// </summary>
		public HeadNode(MagazineNode parent, string id): base(parent, id)
		{
		}
	}
}
