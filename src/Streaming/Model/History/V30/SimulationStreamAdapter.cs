/*
 * Adapter for the V30 stream interface: AddMove converts V30 move data forward to the V40 model
 * and hands it, with the move info, to the inherited overload.
 */
using System;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V23;
using MeldeRix.Streaming.Model.History.V27;
using MeldeRix.Streaming.Model.History.V31;
using MeldeRix.Streaming.Model.History.V32;
using MeldeRix.Streaming.Model.History.V36;
using MeldeRix.Streaming.Model.History.V37;
using MeldeRix.Streaming.Model.History.V42;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.History.V30
{
    [JetBrains.Annotations.UsedImplicitly]
    [TargetsVersion("Remove Solid Works")]
    class SimulationStreamAdapter
        : History.V31.SimulationStreamAdapter, V30.ISimulationStream
    {
        public SimulationStreamAdapter(Model.ISimulationStream proxy)
            : base(proxy)
        {
        }

        public void AddMove(V30.VerifyMoveData moveData, Model.MoveInfo moveInfo)
        {
            // Only moveData is converted; moveInfo is already of the current Model type and is
            // passed on unchanged.
            AddMove(ForwardConverter.Convert<V40.VerifyMoveData, V30.VerifyMoveData>(moveData), moveInfo);
        }
    }
}
