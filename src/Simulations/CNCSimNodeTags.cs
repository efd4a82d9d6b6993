/*
 * Integer-keyed dictionary of nodes that can re-key or duplicate an entry under another id.
 */
using MeldeRix.Streaming.Model.MachineTree;
using System.Collections.Generic;

namespace MeldeRix.Simulations
{
	public class CNCSimNodeTags : Dictionary<int, Node>
	{
		public void Move(int fromId, int toId)
		{
			// Adding first means an existing toId or missing fromId throws before removal, so
			// nothing is lost.
			Add(toId, this[fromId]);
			Remove(fromId);
		}

		public void Copy(int fromId, int toId)
		{
			Add(toId, this[fromId]);
		}
	}
}
