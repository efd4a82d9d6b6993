/*
 * Adapts V28 stream calls to the next version while tracking which operation and posted move are
 * current. SetMachineSimulationOperation advances the operation counter and resets the move
 * counter. Each AddPostedMove converts the attributes, marks the move as Start when its
 * (operation, move) pair equals the position given to SetMachineSimulationStartAt, forwards it and
 * then advances the move counter, so the start position must be set before the matching move is
 * posted.
 */
using System;
using System.Collections.Generic;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V29;
using MeldeRix.Streaming.Model.History.V31;
using MeldeRix.Streaming.Model.History.V34;
using MeldeRix.Streaming.Model.History.V37;

namespace MeldeRix.Streaming.Model.History.V28
{
    [JetBrains.Annotations.UsedImplicitly]
    [TargetsVersion("Fix MachineTree serialization namespaces")]
    class SimulationStreamAdapter
        : History.V29.SimulationStreamAdapter, V28.ISimulationStream
    {
        /// <summary>
        /// Starts at -1 so that the first SetMachineSimulationOperation call makes it 0.
        /// </summary>
        int opIdx = -1;
        int postedMoveIdx = 0;
        /// <summary>
        /// Empty until SetMachineSimulationStartAt is called, so no move is marked Start before
        /// then.
        /// </summary>
        MeldeRix.Util.Optional<(int opIndex, int moveIndex)> startPosition = default(MeldeRix.Util.Optional<(int opIndex, int moveIndex)>);

        public SimulationStreamAdapter(Model.ISimulationStream proxy)
            : base(proxy)
        {
        }

        public void AddPostedMove(System.Collections.Generic.List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes, V28.ExtMoveAttributes extMoveAttributes)
        {
            var newExtMoveAttributes = ForwardConverter.Convert<Model.ExtMoveAttributes, V28.ExtMoveAttributes>(extMoveAttributes);
            // Trace: after SetMachineSimulationStartAt(1, 2), the third move posted in the second
            // operation has opIdx 1 and postedMoveIdx 2 and so gets Start = true.
            if (this.startPosition.Has(y => (y.opIndex == opIdx && y.moveIndex == postedMoveIdx)))
            {
                newExtMoveAttributes.Start = true;
            }
            AddPostedMove(segments, originalMoveIdx, postedMoveInfo, attributes, newExtMoveAttributes);
            // Incremented after forwarding, so the index tested above is zero-based within the
            // current operation.
            postedMoveIdx ++;
        }

        public void AddPostedMove(System.Collections.Generic.List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo, History.V32.IOFMoveAttributes attributes, V28.ExtMoveAttributes extMoveAttributes)
        {
            var newExtMoveAttributes = ForwardConverter.Convert<Model.ExtMoveAttributes, V28.ExtMoveAttributes>(extMoveAttributes);
            if (this.startPosition.Has(y => (y.opIndex == opIdx && y.moveIndex == postedMoveIdx)))
            {
                newExtMoveAttributes.Start = true;
            }
            AddPostedMove(segments, moveFlags, postedMoveInfo, attributes, newExtMoveAttributes);
            postedMoveIdx ++;
        }

        public override void SetMachineSimulationOperation(OperationId operationId, MachType machType, System.Collections.Generic.List<string> moveCommentHeaders, System.Collections.Generic.List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, MeldeRix.Util.Optional<IColumnId[]> moveListFormat)
        {
            base.SetMachineSimulationOperation(operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);

            opIdx++;
            postedMoveIdx = 0;
        }

        public void SetMachineSimulationStartAt(int operationIdx, int moveIdx)
        {
            // Only one start position is held; a later call replaces the earlier one.
            startPosition = (operationIdx, moveIdx);
            EnableMachineSimulationStart();
        }
    }
}
