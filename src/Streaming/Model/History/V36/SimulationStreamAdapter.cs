/*
 * Lets callers of this version pass their IOFMoveAttributes when adding IOF and posted moves. Each
 * method converts the attributes to the V41 IOFMoveAttributes with ForwardConverter and calls the
 * overload taking that type, passing all other arguments unchanged. The class derives from the V37
 * adapter, whose constructor receives the proxy directly.
 */
using MeldeRix.Streaming.Model.History.V36;
using MeldeRix.Streaming.Model.History.V37;
using System;

namespace MeldeRix.Streaming.Model.History
{
    namespace V36
    {
        [TargetsVersion("Added visual meshes for 3d tools")]
        internal class SimulationStreamAdapter : MeldeRix.Streaming.Model.History.V37.SimulationStreamAdapter, ISimulationStream
        {
            #region Construction and Initialization

            public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
            {
            }

            #endregion Construction and Initialization

            #region Public Methods

            public void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, System.Collections.Generic.List<MeldeRix.Streaming.Model.MachineMoveSegment> segments)
            {
                // The call has no base prefix; overload resolution picks the method for the
                // converted V41 type rather than this one, because the argument's static type
                // differs.
                AddIOFMove(moveInfo, ForwardConverter.Convert<MeldeRix.Streaming.Model.History.V41.IOFMoveAttributes, IOFMoveAttributes>(attributes), segments);
            }

            public void AddPostedMove(System.Collections.Generic.List<MeldeRix.Streaming.Model.MachineMoveSegment> segments, MeldeRix.Streaming.Model.Enums.MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
            {
                AddPostedMove(segments, flags, postedMoveInfo, ForwardConverter.Convert<MeldeRix.Streaming.Model.History.V41.IOFMoveAttributes, IOFMoveAttributes>(attributes), extMoveAttributes);
            }

            /// <summary>
            /// This overload differs from the one above only in taking the original move index
            /// instead of MoveFlags; the attributes are converted the same way.
            /// </summary>
            public void AddPostedMove(System.Collections.Generic.List<MeldeRix.Streaming.Model.MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
            {
                AddPostedMove(segments, originalMoveIdx, postedMoveInfo, ForwardConverter.Convert<MeldeRix.Streaming.Model.History.V41.IOFMoveAttributes, IOFMoveAttributes>(attributes), extMoveAttributes);
            }

            #endregion Public Methods
        } // End of class
    } // End of V36 namespace
} // End of MeldeRix.Streaming.Model.History
