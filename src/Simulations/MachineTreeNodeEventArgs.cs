namespace MeldeRix.Simulations
{
    /// <summary>
    /// Event data that carries only the id of a machine node.
    /// </summary>
    public class MachineTreeNodeEventArgs : System.EventArgs
    {     

        /// <summary>
        /// Id of the machine node.
        /// </summary>
        public int NodeId { get; set; }

        public MachineTreeNodeEventArgs(int nodeId) {
            this.NodeId = nodeId;
        }
    }
}
