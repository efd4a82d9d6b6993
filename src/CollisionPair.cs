/*
 * Named, serializable pairing of two CollisionGroup instances with a read-only flag; MachineTree
 * keeps a list of these, and ToString returns just the name.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class CollisionPair
    {
        /// <summary>
        /// The groups are held by reference, so later edits to either CollisionGroup show through
        /// this pair.
        /// </summary>
        public CollisionPair(string name, CollisionGroup first, CollisionGroup second, bool readOnly)
        {
            Name = name;
            First = first;
            Second = second;
            ReadOnly = readOnly;
        }

        public string Name { get; set; }
        public CollisionGroup First { get; set; }
        public CollisionGroup Second { get; set; }       
        public bool ReadOnly { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
