/*
 * Adapts V41 callers onto the V42 adapter chain. The constructor switches on legacy arc handling.
 * Each IOF or posted move call converts its V41 IOFMoveAttributes to the current model type
 * through ForwardConverter, then passes it on with the other arguments unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace MeldeRix.Streaming.Model.History.V41
{
    [TargetsVersion("Added NoCuttingOrCC flag to each CNCData move")]
    class SimulationStreamAdapter : Model.History.V42.SimulationStreamAdapter, ISimulationStream
    {

        public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy)
            : base(proxy)
        {
            SetLegacyArcs(true);
        }

        /// <summary>
        /// Declared with new, so it hides rather than overrides the base method and is chosen only
        /// when the call binds to this type or an interface it implements.
        /// </summary>
        public new void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments)
        {
          base.AddIOFMove(moveInfo, ForwardConverter.Convert<Model.IOFMoveAttributes, IOFMoveAttributes>(attributes), segments);
        }

        public new void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx,
                                    PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            base.AddPostedMove(segments, originalMoveIdx, postedMoveInfo, ForwardConverter.Convert<Model.IOFMoveAttributes, IOFMoveAttributes>(attributes), extMoveAttributes);
        }

        public new void AddPostedMove(List<MachineMoveSegment> segments, Model.Enums.MoveFlags moveFlags,
                                   PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            base.AddPostedMove(segments, moveFlags, postedMoveInfo, ForwardConverter.Convert<Model.IOFMoveAttributes, IOFMoveAttributes>(attributes), extMoveAttributes);
        }
    }
}
