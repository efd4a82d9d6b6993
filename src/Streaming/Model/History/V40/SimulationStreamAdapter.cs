using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace MeldeRix.Streaming.Model.History.V40
{
    /*
     * 
     * This class is an Adapter shaped enough like MeldeRix.Streaming.Model.ISimulationStream to allow iteration over different
     * versions of it as far as the full proxy chain supports, but it will take history data and adapt (backwards) into the QueueProtocol
     * understood by MeldeRix.Streaming.Core.SimulationStream
     * 
     */
    [TargetsVersion("Added SeepAngle in Arc attribute used by CncSim for EPE")]
    class SimulationStreamAdapter : Model.History.V41.SimulationStreamAdapter, ISimulationStream
    {

        public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy)
            : base(proxy)
        {
        }

        /// <summary>
        /// Converts each V40 move to the current model before handing it to the base adapter.
        /// </summary>
        public new void AddMove(VerifyMoveData moveData, MoveInfo moveInfo)
        {
            base.AddMove(ForwardConverter.Convert<Model.VerifyMoveData, VerifyMoveData>(moveData), moveInfo);
        }

        public new void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos)
        {
            // Converts the moves one by one, so the result keeps the same count and order as
            // moveInfos.
            base.FlushMoves(moveDatas.Select(x=>ForwardConverter.Convert<Model.VerifyMoveData, VerifyMoveData>(x)).ToList(), moveInfos);
        }
    }
}
