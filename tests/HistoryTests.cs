/*
 * Builds API logs the way older interface versions wrote them and checks that ApiLogReader replays
 * them into current streams. OldLog writes a version header and then each call's signature and
 * arguments with that version's serialize strategy, and rewinds the stream for reading. The tests
 * replay such logs into the headless start or into a RecordingStream and compare the resulting
 * data or recorded call names. Other tests check that logs naming a type outside the model are
 * refused, that old type names still bind, and that a V17 header alone is rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using MeldeRix.Example;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using Xunit;
using V21 = MeldeRix.Streaming.Model.History.V21;
using V23 = MeldeRix.Streaming.Model.History.V23;
using Version = MeldeRix.Streaming.Version;

namespace MeldeRix.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// Writes calls of an older interface version the way that version's log writer did.
        /// </summary>
        private static MemoryStream OldLog(Version version, Type oldInterface, params (string Name, object[] Args)[] calls)
        {
            var stream = new MemoryStream();
            // The strategy comes from the same version that is written in the header, so the
            // encoding matches what the reader picks for that version.
            var strategy = SerializeStrategyFactory.Create(version);
            // The header goes first because the reader chooses its strategy and adapter chain from
            // it before reading any call.
            SerializeStrategyBase.AppendVersion(stream, version);
            foreach (var call in calls)
            {
                // Type.GetMethod(string) returns null for an unknown name and throws for an
                // overloaded one, so each call name must be unique on the old interface.
                var method = oldInterface.GetMethod(call.Name);
                strategy.WriteMethodSignature(stream, method);
                strategy.WriteParameters(stream, method, call.Args);
            }
            // Rewound so ApiLogReader starts at the version header rather than at the end of what
            // was written.
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void V21LogReplaysIntoTheStartAsConvertedSessionWithLegacyArcs()
        {
            // Only X differs between the two moves, so the second move's position (4, 2, 3) can be
            // told apart from the first's (1, 2, 3).
            V23.VerifyMoveData Move(float x, bool isRapid) => new V23.VerifyMoveData
            {
                CNCData = new V23.CNCData { Position = new Vectorf(x, 2, 3), Orientation = new Vectorf(0, 0, 1), FeedRate = 250, IsRapid = isRapid }
            };
            var log = OldLog((Version)Version.V21, typeof(V21.ISimulationStream),
                             ("StartSession", new object[] { Unit.INCH, new UbvsStartupInfo() }),
                             ("AddOperation", new object[] { new OperationInfo { OperationNo = 1 }, Optional.None<IColumnId[]>() }),
                             ("AddMove", new object[] { Move(1, true), new MoveInfo { type = MoveType.Rapid } }),
                             ("AddMove", new object[] { Move(4, false), new MoveInfo { type = MoveType.Feed } }),
                             ("EndOfToolpath", new object[0]),
                             ("EndOfWelrivikData", new object[0]),
                             ("SetUsageMode", new object[] { SimulationType.Backplot, SimulationTypes.Backplot }),
                             ("EndSession", new object[] { null }));
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            // The example session runs first, so the log's StartSession arrives over an already
            // filled start class.
            Program.StreamSession(ubvs, null, SimulationType.Backplot);

            ApiLogReader.Read(log, ubvs);

            // Logs before V43 carry legacy arcs, which the V42 and V41 adapters announce before
            // StartSession; the replayed session, not the one before it, takes them.
            DataProvider data = ubvs.DataProvider;
            Assert.True(data.IOFData.LegacyArcs);
            Assert.Equal(new[] { "StartSession", "SetLegacyArcs", "AddOperation" }, data.ApiLog.CachedApiCalls.Take(3).Select(x => x.Method.Name));
            Assert.Equal(Unit.INCH, data.Units);
            Assert.True(data.VerifyOperations.IsComplete);
            // Two moves come from the two AddMove calls in the log.
            Assert.Equal(2, data.VerifyOperations.NumMoves);
            Assert.Equal(new Vectorf(4, 2, 3).ToString(), data.VerifyOperations[0][1].GetPosition(false).ToString());
            Assert.True(data.VerifyOperations[0][0].MoveData.Value.CNCData.IsRapid);
            // MoveIndex 1 is the second and last move, so the backplot set by SetUsageMode ran to
            // the end.
            Assert.Equal(1, ubvs.Simulation.CurrentPosition.MoveIndex);
        }

        [Fact]
        public void BinaryLogOfV16ReplaysThroughTheWholeAdapterChain()
        {
            // The V16 interface is looked up by its full name in the assembly that holds
            // ApiLogReader.
            var v16Interface = typeof(ApiLogReader).Assembly.GetType("MeldeRix.Streaming.Model.History.V16.ISimulationStream");
            var log = OldLog((Version)Version.V16, v16Interface,
                             ("SetMaxMoveLength", new object[] { 4.5f }),
                             ("EndOfWelrivikData", new object[0]));
            var recorder = new RecordingStream();

            ApiLogReader.Read(log, recorder);

            // Two SetLegacyArcs calls come before the two logged calls.
            Assert.Equal(new[] { "SetLegacyArcs", "SetLegacyArcs", "SetMaxMoveLength", "EndOfWelrivikData" }, recorder.Names);
            // The float written into the log reaches the recorder unchanged as the first argument
            // of the third recorded call.
            Assert.Equal(4.5f, recorder.Calls[2].Args[0]);
        }

        [Fact]
        public void BinaryLogWhoseParameterNamesATypeOutsideTheModelIsRefused()
        {
            var v16Interface = typeof(ApiLogReader).Assembly.GetType("MeldeRix.Streaming.Model.History.V16.ISimulationStream");
            var log = OldLog((Version)Version.V16, v16Interface,
                             ("DebugLog", new object[] { new System.Text.StringBuilder("message") }));

            // StringBuilder is not a model type, so reading its parameter throws
            // SerializationException instead of creating the object.
            Assert.Throws<SerializationException>(() => ApiLogReader.Read(log, new RecordingStream()));
        }

        [Fact]
        public void LegacyToolInfoBaseNameBindsToToolInfoBase()
        {
            // Old full type names are looked up in the binder's backwards mapping and resolve to
            // the current types.
            Assert.Equal(typeof(ToolInfoBase), BinarySerializeStrategy.BackwardsBinder.FindTypeInBackwardsMapping("MeldeRix.ToolInfoBase"));
            Assert.Equal(typeof(ToolInfo), BinarySerializeStrategy.BackwardsBinder.FindTypeInBackwardsMapping("MeldeRix.ToolInfo"));
        }

        [Fact]
        public void LogOfV17IsRefusedForItsNamespaceUpdate()
        {
            var log = new MemoryStream();
            // The log holds only a version header and no calls, so the exception comes from the
            // version check alone.
            SerializeStrategyBase.AppendVersion(log, (Version)Version.V17);
            log.Position = 0;

            var error = Assert.Throws<Exception>(() => ApiLogReader.Read(log, new RecordingStream()));
            Assert.Contains("V17 and V18", error.Message);
        }
    }
}
