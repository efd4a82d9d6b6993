/*
 * Looks up mount points in a simulator by name and re-parents nodes according to a MountInfo. Both
 * lookups fetch the nodes with that name and, when more than one matches, keep only those that
 * CNCSimNodeUtils.IsHeadNode accepts; exactly one remaining node is the result. GetMountingEntity
 * throws when none or several remain, while TryGetMountingEntity returns null instead. Mount moves
 * the entity under the target and Unmount moves it back under the original parent, optionally
 * keeping its global position.
 */
using MeldeRix.CNCSim;
using MeldeRix.Simulations;
using System;
using System.Linq;

namespace MeldeRix.Util.Extensions
{
    public static class SimulatorExtensions
    {
        public static MachineItemNode GetMountingEntity(this Simulator simulator, string name)
        {
            var nodesByName = simulator.GetNodesByName(name);

            if (nodesByName.Count() == 0)
            {
                // No match at all gives the not found message; a filter that leaves zero nodes
                // gives the not unique message below instead.
                throw new Exception($"Mounting point \"{name}\" not found.");
            }
            else if (nodesByName.Count() > 1)
            {
                // Deal with duplicate names by discarding names that refer to the machine or axis head
                nodesByName = nodesByName.Where(x => CNCSimNodeUtils.IsHeadNode(x));
            }
            // Example: three matches of which two are head nodes still throw here, while three
            // matches with exactly one head node pass.
            if (nodesByName.Count() != 1)
            {
                throw new Exception($"Mounting point \"{name}\" is not unique.");
            }

            return nodesByName.First();
        }

        public static MachineItemNode TryGetMountingEntity(this Simulator simulator, string name)
        {
            var nodesByName = simulator.GetNodesByName(name);

            if (nodesByName.Count() > 1)
            {
                // Deal with duplicate names by discarding names that refer to the machine or axis head
                nodesByName = nodesByName.Where(x => CNCSimNodeUtils.IsHeadNode(x));
            }
            if (nodesByName.Count() != 1)
            {
                // Both no match and an ambiguous name end here, so a null result does not tell
                // these cases apart.
                return null;
            }
            else
            {
                return nodesByName.First();
            }
        }

        public static void Mount(this Simulator simulator, MountInfo mount, bool keepGlobalPosition = false)
        {
            if (keepGlobalPosition)
            {
                simulator.SetParentNodeKeepCurrentGlobalPosition(mount.Entity, mount.Target);
            }
            else
            {
                simulator.SetParentNode(mount.Entity, mount.Target);
            }
        }

        public static void Unmount(this Simulator simulator, MountInfo mount, bool keepGlobalPosition = false)
        {
            if (keepGlobalPosition)
            {
                simulator.SetParentNodeKeepCurrentGlobalPosition(mount.Entity, mount.OriginalParent);
            }
            else
            {
                simulator.SetParentNode(mount.Entity, mount.OriginalParent);
            }
        }
    }
}
