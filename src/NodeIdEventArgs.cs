/*
 * Event data carrying a single node id string, stored as given.
 */
using System;

namespace MeldeRix
{
    public class NodeIdEventArgs : EventArgs
    {
        public NodeIdEventArgs(string nodeId)
        {
            NodeId = nodeId;
        }

        public string NodeId { get; private set; }
    }
}
