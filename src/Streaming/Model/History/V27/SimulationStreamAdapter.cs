/*
 * Adapter for the V27 stream interface: it accepts a V27 MachineTree, converts it forward to the
 * V34 model and hands it to the inherited overload.
 */
using System;

namespace MeldeRix.Streaming.Model.History.V27
{
    [JetBrains.Annotations.UsedImplicitly]
    [TargetsVersion("Make MW_STOP a flag inside ExtMoveAttributes")]
    class SimulationStreamAdapter
        : History.V28.SimulationStreamAdapter, V27.ISimulationStream
    {
        public SimulationStreamAdapter(Model.ISimulationStream proxy)
            : base(proxy)
        {
        }

        public virtual void SetIOFMachineDefinition(V27.MachineTree machineTree)
        {
            SetIOFMachineDefinition(ForwardConverter.Convert<V34.MachineTree, V27.MachineTree>(machineTree));
        }
    }
}
