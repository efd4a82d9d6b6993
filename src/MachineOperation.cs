using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using System.Collections.Generic;

namespace MeldeRix
{
    /// <summary>
    /// An operation of a machine (IOF) simulation: its moves, plus the machine setup that applies
    /// while it runs. All dictionaries are keyed by machine node name and start empty.
    /// </summary>
    public class MachineOperation : Operation<MachineMove>
    {
        public MachineOperation(OperationInfo opInfo, Optional<ToolWithMetaData> tool, Optional<ToolChangeInfo> toolChangeInfo)
            : base(opInfo, tool, toolChangeInfo)
        {
            Tools = new Dictionary<string, ToolJob>();
            Mounts = new Dictionary<string, string>();
            Transforms = new Dictionary<string, TransformationMatrixManaged>();
            SpindleModes = new Dictionary<string, SpindleMode>();
            MeshReplacements = new Dictionary<string, Meshf>();
        }

        /// <summary>
        /// The tools of the operation, by the name of the tool node they are loaded on.
        /// </summary>
        public Dictionary<string, ToolJob> Tools { get; set; }

        /// <summary>
        /// Mounting entity (head) name to the name of the node it is mounted on.
        /// </summary>
        public Dictionary<string, string> Mounts { get; set; }

        /// <summary>
        /// Base matrices of transformation nodes, by node name.
        /// </summary>
        public Dictionary<string, TransformationMatrixManaged> Transforms { get; set; }

        /// <summary>
        /// Spindle modes, by the name of the stock whose spindle turns.
        /// </summary>
        public Dictionary<string, SpindleMode> SpindleModes { get; set; }

        /// <summary>
        /// Meshes that replace a geometry node's meshes during the operation; an empty mesh hides
        /// the node.
        /// </summary>
        public Dictionary<string, Meshf> MeshReplacements { get; set; }

        /// <summary>
        /// The operation owns its tool jobs, so they are released with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                Tools?.Values.DisposeAll();
            }
        }
    }
}
