/*
 * Top-level model of a machine: a name, a node hierarchy under one RootNode and a list of
 * collision pairs, which ConvertFrom rebuilds from the V34 history form.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MeldeRix.Streaming.Model.History.V34;

namespace MeldeRix.Streaming.Model.MachineTree
{
    [DataContract(Namespace = "UBVS")]
    [NewVersionOf(typeof(History.V34.MachineTree))]
    public class MachineTree : IConvertibleFrom<History.V34.MachineTree>
    {
        public MachineTree()
        {
            Root = new RootNode();
            Collisions = new List<CollisionPair>();
        }

        public void ConvertFrom(History.V34.MachineTree source)
        {
            MachineName = source.MachineName;
            // A fresh root is made before copying, so nodes already in this tree are dropped
            // rather than merged with the converted ones.
            Root = new RootNode();
            MachineTreeConverter.ConvertNodesChildren(source.Root, Root);
            Collisions = MachineTreeConverter.ConvertCollisionPairs(source.Collisions);
        }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public RootNode Root { get; private set; }

        [DataMember]
        public List<CollisionPair> Collisions { get; set; }
    }
}
