/*
 * Builds a machine move from a segment list plus optional context, through factory methods that
 * each fill a different set of optionals: move info alone, move info with verify index and posting
 * data, posting data without move info, or a copy of an existing move with new segments. The
 * protected constructor starts every command and axis list empty and the stock transfer as none,
 * so callers fill them through the setters afterwards. GetAllRapidAxes merges the rapid spindle
 * axes with the axes of each arm or turret group whose stream id appears in RapidStreams.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.Util;

namespace MeldeRix
{
    public class MachineMove : Move
    {
        /// <summary>
        /// To be used in an IOF context
        /// </summary>
        public static MachineMove CreateForIOF(MoveInfo moveInfo, List<MachineMoveSegment> segments, MoveFlags flags)
        {
            // Verify index, posting info and extended attributes stay none; only move info,
            // segments and flags come from the caller.
            return new MachineMove(moveInfo, flags, segments, Optional.None<int>(), Optional.None<PostedMoveInfo>(), Optional.None<ExtMoveAttributes>());
        }

        /// <summary>
        /// To be used when in an internal posting context (ISV)
        /// </summary>        
        public static MachineMove CreateForInternalPosting(MoveInfo moveInfo, List<MachineMoveSegment> segments, MoveFlags flags, int verifyMoveIdx, PostedMoveInfo postedMoveInifo, ExtMoveAttributes extMoveAttributes)
        {
            return new MachineMove(moveInfo, flags, segments, verifyMoveIdx, postedMoveInifo, extMoveAttributes);
        }

        /// <summary>
        /// To be used when in an external posting context (Api/standalone)
        /// </summary>
        public static MachineMove CreateForExternalPosting(List<MachineMoveSegment> segments, MoveFlags flags, PostedMoveInfo postedMoveInifo, ExtMoveAttributes extMoveAttributes)
        {
            // Move info is none here, unlike the other factories, while posting info and extended
            // attributes are supplied.
            return new MachineMove(Optional.None<MoveInfo>(), flags, segments, Optional.None<int>(), postedMoveInifo, extMoveAttributes);
        }

        /// <summary>
        /// To be used when internal posting in the ISV (MI-52565 Inserted commands)
        /// </summary>
        public static MachineMove CreateFrom(MachineMove machineMove, List<MachineMoveSegment> segments)
        {
            // The copied lists are assigned by reference, so both moves share them and a change
            // through one shows in the other; ClampCommands, StockTransferCommand and
            // ShortestPathRotationCommands are not carried over and restart empty or none.
            return new MachineMove(
                machineMove.MoveInfo,
                machineMove.Flags,
                segments,
                machineMove.VerifyMoveIdx,
                machineMove.PostedMoveInfo,
                machineMove.ExtMoveAttributes)
            {
                RapidSpindleAxes = machineMove.RapidSpindleAxes,
                RapidStreams = machineMove.RapidStreams,
                UncheckedAxes = machineMove.UncheckedAxes,
                AxesWithDisabledWarnings = machineMove.AxesWithDisabledWarnings,
                IgnoredCollisionPairsCommands = machineMove.IgnoredCollisionPairsCommands,
                ThreadCommands = machineMove.ThreadCommands,
                ArcCommands = machineMove.ArcCommands,
                AdditiveCommands = machineMove.AdditiveCommands
            };
        }

        protected MachineMove(
             Optional<MoveInfo> moveInfo,
             MoveFlags flags,
             List<MachineMoveSegment> segments,
             Optional<int> verifyMoveIdx,
             Optional<PostedMoveInfo> postedMoveInifo,
             Optional<ExtMoveAttributes> extMoveAttributes
            )
            : base(moveInfo, flags)
        {
            // The segment list is stored as given, not copied.
            Segments = segments;
            VerifyMoveIdx = verifyMoveIdx;
            PostedMoveInfo = postedMoveInifo;
            ExtMoveAttributes = extMoveAttributes;
            // Every list starts empty and the stock transfer as none, so readers see no null
            // unless a setter assigns one.
            StockTransferCommand = Optional.None<StockTransferCommand>();
            ClampCommands = new List<ClampCommand>();
            UncheckedAxes = new List<string>();
            AxesWithDisabledWarnings = new List<string>();
            RapidSpindleAxes = new List<string>();
            RapidStreams = new List<int>();
            ShortestPathRotationCommands = new List<ShortestPathRotationCommand>();
            IgnoredCollisionPairsCommands = new List<PairAndKindOfIgnorance>();
            ThreadCommands = new List<ThreadCommand>();
            ArcCommands = new List<ArcCommand>();
            AdditiveCommands = new List<AdditiveCommand>();
        }

        public List<MachineMoveSegment> Segments { get; }

        /// <summary>
        /// Set only by internal posting, or inherited through CreateFrom; the other factories leave
        /// it none.
        /// </summary>
        public Optional<int> VerifyMoveIdx { get; }
        /// <summary>
        /// The IOF factory leaves this none; both posting factories supply it.
        /// </summary>
        public Optional<PostedMoveInfo> PostedMoveInfo { get; }

        public Optional<ExtMoveAttributes> ExtMoveAttributes { get; }

        public List<ClampCommand> ClampCommands { get; set; }

        public Optional<StockTransferCommand> StockTransferCommand { get; set; }

        public List<ShortestPathRotationCommand> ShortestPathRotationCommands { get; set; }

        public List<PairAndKindOfIgnorance> IgnoredCollisionPairsCommands { get; set; }

        public List<ThreadCommand> ThreadCommands { get; set; }

        public List<ArcCommand> ArcCommands { get; set; }

        public List<AdditiveCommand> AdditiveCommands { get; set; }

        public List<string> RapidSpindleAxes { get; set; }
        /// <summary>
        /// Stream ids rather than axis names; GetAllRapidAxes turns each into the axes of the arm
        /// or turret group with that id.
        /// </summary>
        public List<int> RapidStreams { get; set; }

        /// <summary>
        /// Collection containing all rapid axes in this move (spindle and streams)
        /// </summary>
        public List<string> GetAllRapidAxes(IEnumerable<ArmOrTurretAxisGroup> armOrTurretGroups)
        {
            // Spindle axes come first, then the axes of each matching group in enumeration order;
            // nothing removes duplicates, so an axis listed in both sources appears twice.
            var rapidAxes = new List<string>();

            rapidAxes.AddRange(RapidSpindleAxes);

            // Example: RapidSpindleAxes [S1], groups for streams 1 and 2, RapidStreams [2] gives
            // S1 followed by the axes of the stream 2 group.
            foreach (var group in armOrTurretGroups)
            {
                // A group whose stream is not listed adds nothing, and a listed stream with no
                // matching group is silently ignored.
                if (RapidStreams.Contains(group.StreamId))
                {
                    rapidAxes.AddRange(group.AxesInOrderAsFoundInMachine);
                }
            }

            return rapidAxes;
        }

        public List<string> UncheckedAxes { get; set; }

        public List<string> AxesWithDisabledWarnings { get; set; }
    }
}
