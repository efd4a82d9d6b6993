/*
 * Resolves a machine node by name. When several nodes share the name, only head nodes are kept.
 */
using System;
using System.Linq;
using MeldeRix.CNCSim;

namespace MeldeRix.Util
{
    public static class SimulatorUtils
    {
        public static MachineItemNode GetMountingEntity(this Simulator simulator, string name)
        {
            // For example, two nodes named "A" where one is a head node returns that head node. No
            // match at all, or two head nodes, throws.
            var candidates = simulator.GetNodesByName(name);
            if (candidates.Count() == 0)
                throw new Exception($"Mounting point \"{name}\" not found.");
            if (candidates.Count() > 1)
                candidates = candidates.Where(x => CNCSimNodeUtils.IsHeadNode(x));
            if (candidates.Count() != 1)
                throw new Exception($"Mounting point \"{name}\" is not unique.");
            return candidates.First();
        }

        /// <summary>
        /// Follows the same filtering rule, but returns null instead of throwing when no node
        /// matches or no single node remains.
        /// </summary>
        public static MachineItemNode TryGetMountingEntity(this Simulator simulator, string name)
        {
            var candidates = simulator.GetNodesByName(name);
            if (candidates.Count() > 1)
                candidates = candidates.Where(x => CNCSimNodeUtils.IsHeadNode(x));
            if (candidates.Count() != 1)
                return null;
            return candidates.First();
        }
    }
}
