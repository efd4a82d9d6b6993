/*
 * Top of a serializable machine model: a name, a RootNode created with the tree, and a replaceable
 * list of collision pairs that starts empty.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    [Serializable]
    public class MachineTree
    {
        public MachineTree()
        {
            Root = new RootNode();
            Collisions = new List<CollisionPair>();
        }

        public string MachineName { get; set; }

        /// <summary>
        /// Get-only, so the root cannot be swapped; nodes are added beneath it.
        /// </summary>
        public RootNode Root { get; }
        
        /// <summary>
        /// setter needed for unlimited clone in MachSim
        /// </summary>
        public List<CollisionPair> Collisions { get; set; }
    }
}
