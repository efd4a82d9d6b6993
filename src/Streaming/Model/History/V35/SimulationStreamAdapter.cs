/*
 * Derives from the V36 adapter but overrides its three 3D visual tool setters with empty bodies,
 * so through this version those tool calls are dropped rather than forwarded; every other member
 * comes from V36.
 */
using MeldeRix.Streaming.Model.History.V35;
using MeldeRix.Streaming.Model.History.V36;
using System;

namespace MeldeRix.Streaming.Model.History
{
    namespace V35
    {
        [TargetsVersion("Added metal textures to UBVS")]
        internal class SimulationStreamAdapter : V36.SimulationStreamAdapter, ISimulationStream
        {
            #region Construction and Initialization

            public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
            {
            }

            #endregion Construction and Initialization

            /// <summary>
            /// Because the base method is never called, a tool passed here has no effect on the
            /// stream.
            /// </summary>
            public override void Set3dVisualTool(Serializable<Tool> tool)
            {
                //Do Nothing
            }

            public override void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode)
            {
                //Do Nothing
            }

            public override void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode)
            {
                //Do Nothing
            }
        }
    }
}
