/*
 * Defines the V32 arc data and move attributes, and an adapter that accepts V32 calls and hands
 * them to the later adapter chain. IOFMoveAttributes is filled from the V16 attributes by
 * ConvertFrom, which takes most lists over by reference and converts only the clamp commands. The
 * adapter's three methods each turn their V32 attributes into V36 attributes with ForwardConverter
 * and then call the matching method that takes the V36 type. The adapter keeps no state of its
 * own; everything goes through the proxy given to its V33 base.
 */
using MeldeRix.Streaming.Model.History.V16;
using MeldeRix.Streaming.Model.History.V32;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History
{
    namespace V32
    {
        /// <summary>
        /// Arc data carried in a move; StepIdx and StepCount give the position within the steps of
        /// the arc.
        /// </summary>
        [Serializable]
        public class ArcCommand
        {
            /// <summary>
            /// The six properties are plain stored values; nothing here checks that StepIdx lies
            /// below StepCount or that either is non-negative.
            /// </summary>
            [DataMember]
            public String StockName { get; set; }
            [DataMember]
            public String ToolName { get; set; }
            [DataMember]
            public Vectorf ArcCenter { get; set; }
            [DataMember]
            public Vectorf PlaneNormal { get; set; }
            [DataMember]
            public Int32 StepIdx { get; set; }
            [DataMember]
            public Int32 StepCount { get; set; }
        }

        /// <summary>
        /// V32 move attributes; ConvertFrom fills them from V16.
        /// </summary>
        [DataContract(Namespace = "UBVS")]
        [NewVersionOf(typeof(V16.IOFMoveAttributes))]
        public class IOFMoveAttributes : IConvertibleFrom<V16.IOFMoveAttributes>
        {
            /// <summary>
            /// Spindle axes listed by name; ConvertFrom takes the V16 list itself, so later changes
            /// through either attributes object show in both.
            /// </summary>
            [DataMember]
            public List<String> RapidSpindleAxes
            {
                get;
                set;
            }
            /// <summary>
            /// Stream numbers kept as ints; like the other shared lists, it becomes null after
            /// ConvertFrom if the V16 source held null, even though the constructor never leaves it
            /// null.
            /// </summary>
            [DataMember]
            public List<int> RapidStreams
            {
                get;
                set;
            }
            [DataMember]
            public List<String> UncheckedAxes
            {
                get;
                set;
            }
            [DataMember]
            public List<ClampCommand> ClampCommands
            {
                get;
                set;
            }
            /// <summary>
            /// Optional wrapper rather than a list; the constructor leaves it at its default and
            /// only ConvertFrom assigns it.
            /// </summary>
            [DataMember]
            public Optional<StockTransferCommand> StockTransferCommand
            {
                get;
                set;
            }
            [DataMember]
            public List<ShortestPathRotationCommand> ShortestPathRotationCommands
            {
                get;
                set;
            }
            [DataMember]
            public List<PairAndKindOfIgnorance> IgnoredCollisionPairsCommands
            {
                get;
                set;
            }
            [DataMember]
            public List<ThreadCommand> ThreadCommands
            {
                get;
                set;
            }

            /// <summary>
            /// All lists start empty, never null; StockTransferCommand is left at its default.
            /// </summary>
            public IOFMoveAttributes()
            {
                ClampCommands = new List<ClampCommand>();
                RapidSpindleAxes = new List<string>();
                RapidStreams = new List<Int32>();
                UncheckedAxes = new List<string>();
                ShortestPathRotationCommands = new List<ShortestPathRotationCommand>();
                IgnoredCollisionPairsCommands = new List<PairAndKindOfIgnorance>();
                ThreadCommands = new List<ThreadCommand>();
            }

            /// <summary>
            /// Calling this with a null source throws NullReferenceException on the first property
            /// read, before any field is changed.
            /// </summary>
            public void ConvertFrom(V16.IOFMoveAttributes source)
            {
                // The lists are shared with the source, not copied; only ClampCommands is
                // converted to the new type.
                RapidSpindleAxes = source.RapidSpindleAxes;
                RapidStreams = source.RapidStreams;
                UncheckedAxes = source.UncheckedAxes;
                // Convert takes the target type first and the source type second, so this builds a
                // new list of converted clamp commands from the V16 list.
                ClampCommands = ForwardConverter.Convert<ClampCommand, V16.ClampCommand>(source.ClampCommands);
                StockTransferCommand = source.StockTransferCommand;
                ShortestPathRotationCommands = source.ShortestPathRotationCommands;
                IgnoredCollisionPairsCommands = source.IgnoredCollisionPairsCommands;
                ThreadCommands = source.ThreadCommands;
            }
        }

        /// <summary>
        /// Adapter for streams where some functions took int instead of LatheComponents.
        /// </summary>
        [TargetsVersion("Change parameter type from int to LatheComponents for some functions")]
        internal class SimulationStreamAdapter : V33.SimulationStreamAdapter, ISimulationStream
        {
            #region Construction and Initialization

            /// <summary>
            /// The proxy goes straight to the V33 base; this class adds only the V32 signatures on
            /// top of it.
            /// </summary>
            public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
            {
            }

            #endregion Construction and Initialization

            #region Public Methods

            /// <summary>
            /// The call inside binds to the AddIOFMove that takes V36 attributes, not back to this
            /// method, because the converted argument has the V36 type.
            /// </summary>
            public void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, System.Collections.Generic.List<MeldeRix.Streaming.Model.MachineMoveSegment> segments)
            {
                // Attributes are upgraded to V36 and then go through the V36 adapter chain up to
                // the current format.
                AddIOFMove(moveInfo, ForwardConverter.Convert<MeldeRix.Streaming.Model.History.V36.IOFMoveAttributes, IOFMoveAttributes>(attributes), segments);
            }

            /// <summary>
            /// The overload that takes MoveFlags; the only change before forwarding is the V32 to
            /// V36 upgrade of the attributes, and the segments, flags and other arguments pass
            /// through unchanged.
            /// </summary>
            public void AddPostedMove(System.Collections.Generic.List<MeldeRix.Streaming.Model.MachineMoveSegment> segments, MeldeRix.Streaming.Model.Enums.MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
            {
                AddPostedMove(segments, flags, postedMoveInfo, ForwardConverter.Convert<MeldeRix.Streaming.Model.History.V36.IOFMoveAttributes, IOFMoveAttributes>(attributes), extMoveAttributes);
            }

            /// <summary>
            /// Same as the MoveFlags overload, but for a posted move tied to an original move by
            /// index; originalMoveIdx is passed on unchecked.
            /// </summary>
            public void AddPostedMove(System.Collections.Generic.List<MeldeRix.Streaming.Model.MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
            {
                AddPostedMove(segments, originalMoveIdx, postedMoveInfo, ForwardConverter.Convert<MeldeRix.Streaming.Model.History.V36.IOFMoveAttributes, IOFMoveAttributes>(attributes), extMoveAttributes);
            }

            #endregion Public Methods
        } // End of class
    } // End of V32 namespace
} // End of MeldeRix.Streaming.Model.History
