/*
 * Serializable list of node names used as one side of a CollisionPair; ToString joins them with
 * commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    [Serializable]
    public class CollisionGroup
    {
        public List<string> Nodes;

        /// <summary>
        /// Starts with an empty list rather than null.
        /// </summary>
        public CollisionGroup()
        {
            Nodes = new();
        }

        public override string ToString()
        {
            return string.Join(", ", Nodes);
        }
    }
}
