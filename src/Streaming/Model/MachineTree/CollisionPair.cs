/*
 * Describes collision checks between two sets of machine-tree nodes named by id string: a
 * CollisionGroup holds the ids, and a CollisionPair names two groups and carries a read-only flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V34;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.CollisionGroup))]
    public class CollisionGroup
    {
        public CollisionGroup()
        {
            // Nodes starts empty, so ToString and callers can use it without a null check after
            // construction.
            Nodes = new List<string>();
        }

        [DataMember]
        public List<string> Nodes;

        public override string ToString()
        {
            // Ids are joined with a comma and a space, so ["x", "y"] gives "x, y" and an empty
            // group gives an empty string.
            return string.Join(", ", Nodes);
        }

    }

    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.CollisionPair))]
    public class CollisionPair
    {
        public CollisionPair(string name, CollisionGroup first, CollisionGroup second, bool readOnly)
        {
            Name = name;
            First = first;
            Second = second;
            ReadOnly = readOnly;
        }

        [DataMember]
        public string Name {get; set;}

        [DataMember]
        public CollisionGroup First { get; set; }

        [DataMember]
        public CollisionGroup Second { get; set; }

        [DataMember]
        public bool ReadOnly { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
