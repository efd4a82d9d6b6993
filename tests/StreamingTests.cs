/*
 * Checks the API log round trip and the stream helpers built on it. RecordingStream logs each call
 * it receives with its arguments. WriteSession drives a fixed session of 13 calls, Record writes
 * it through ApiLogWriter to bytes, and ApiLogReader replays those bytes into a recorder so names
 * and values can be compared. Other tests cover refusing an operation, refusing an old log
 * version, relaying calls through a container, and the text lines of the ATF logger.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using MeldeRix;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using Xunit;
using Version = MeldeRix.Streaming.Version;

namespace MeldeRix.Tests
{
    /// <summary>
    /// A handler that records every call it receives, by way of the logger base class.
    /// </summary>
    public class RecordingStream : SimulationStreamLogger
    {
        /// <summary>
        /// Calls are kept in the order received, together with the arguments as passed. Meshes and
        /// matrices arrive wrapped in Serializable.
        /// </summary>
        public readonly List<(string Name, object[] Args)> Calls = new List<(string, object[])>();
        /// <summary>
        /// By default every operation is accepted; a test replaces this to refuse some.
        /// </summary>
        public Func<OperationInfo, bool> AcceptOperation = op => true;

        protected override void Log(MethodBase method, params object[] parameters)
        {
            CheckSignature(method, parameters);
            Calls.Add((method.Name, parameters));
        }

        public override bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat)
        {
            // The base call runs first, so the call is recorded even when the operation is
            // refused. The return value tells the caller whether to take the operation's moves.
            base.AddOperation(operationInfo, moveListFormat);
            return AcceptOperation(operationInfo);
        }

        public IEnumerable<string> Names => Calls.Select(c => c.Name);
    }

    public class StreamingTests
    {
        internal static VerifyMoveData Line(float x, float y, float z)
        {
            return new VerifyMoveData
            {
                CNCData = new CNCData { Position = new Vectorf(x, y, z), Orientation = new Vectorf(0, 0, 1), FeedRate = 100 }
            };
        }

        internal static OperationInfo Operation(int no)
        {
            // Operation number and id are the same value.
            return new OperationInfo { OperationNo = no, OperationId = new OperationId { Id = no } };
        }

        /// <summary>
        /// The first operation has an X-axis column format and two moves, one feed and one rapid.
        /// The second operation has no format and one move.
        /// </summary>
        private static void WriteSession(ISimulationStream s, Meshf mesh, TransformationMatrixManagedD matrix)
        {
            s.StartSession(Unit.mm, new UbvsStartupInfo { GPUSimulation = true });
            s.AddStock(LatheComponents.LeftStock, mesh, Color.FromArgb(255, 10, 20, 30));
            s.SetLatheMatrix(matrix);
            s.SetBlockDrillToolsActive(new List<int> { 3, 5 });
            s.AddOperation(Operation(1), Optional.Some(new IColumnId[] { new MachineAxisColumnId("X") }));
            s.AddMove(Line(1, 2, 3), new MoveInfo { type = MoveType.Feed });
            s.AddMove(Line(4, 5, 6), new MoveInfo { type = MoveType.Rapid });
            s.EndOfToolpath();
            s.AddOperation(Operation(2), Optional.None<IColumnId[]>());
            s.AddMove(Line(7, 8, 9), new MoveInfo());
            s.EndOfToolpath();
            s.EndOfWelrivikData();
            s.EndSession("session.apilog");
        }

        /// <summary>
        /// The bytes written to memory are returned; Record itself never reads them.
        /// </summary>
        private static byte[] Record(Meshf mesh, TransformationMatrixManagedD matrix)
        {
            var stream = new MemoryStream();
            WriteSession(new ApiLogWriter(stream), mesh, matrix);
            return stream.ToArray();
        }

        [Fact]
        public void SessionWrittenToApiLogReplaysWithSameCallsAndValues()
        {
            var mesh = MeshFactory.CreateArrowInXAxis();
            var matrix = new TransformationMatrixManagedD();
            // Only [0,3] is set, so the replay can be checked by that one entry.
            matrix[0, 3] = 12.5;
            var recorder = new RecordingStream();

            ApiLogReader.Read(new MemoryStream(Record(mesh, matrix)), recorder);

            Assert.Equal(new[] { "StartSession", "AddStock", "SetLatheMatrix", "SetBlockDrillToolsActive", "AddOperation",
                                 "AddMove", "AddMove", "EndOfToolpath", "AddOperation", "AddMove", "EndOfToolpath",
                                 "EndOfWelrivikData", "EndSession" }, recorder.Names);
            var calls = recorder.Calls;
            Assert.Equal(Unit.mm, calls[0].Args[0]);
            Assert.True(((UbvsStartupInfo)calls[0].Args[1]).GPUSimulation);
            // The mesh arrives in a Serializable wrapper. It is compared by triangle count and
            // bounding-box text, not by reference.
            Meshf readMesh = (Serializable<Meshf>)calls[1].Args[1];
            Assert.Equal(mesh.TriangleCount, readMesh.TriangleCount);
            Assert.Equal(mesh.BoundingBox.ToString(), readMesh.BoundingBox.ToString());
            // Colours are compared by ARGB value, because Color equality also compares names.
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), ((Color)calls[1].Args[2]).ToArgb());
            TransformationMatrixManagedD readMatrix = (Serializable<TransformationMatrixManagedD>)calls[2].Args[0];
            Assert.Equal(12.5, readMatrix[0, 3]);
            Assert.Equal(new[] { 3, 5 }, (List<int>)calls[3].Args[0]);
            var format = (Optional<IColumnId[]>)calls[4].Args[1];
            Assert.Equal("X", ((MachineAxisColumnId)format.Value.Single()).AxisName);
            // Call 8 is the second AddOperation, whose None format must stay None after the round
            // trip.
            Assert.False(((Optional<IColumnId[]>)calls[8].Args[1]).HasValue);
            // Call 6 is the second AddMove: the rapid to (4, 5, 6).
            Assert.Equal(6f, ((VerifyMoveData)calls[6].Args[0]).CNCData.Position.Z);
            Assert.Equal(MoveType.Rapid, ((MoveInfo)calls[6].Args[1]).type);
        }

        [Fact]
        public void MovesOfRefusedOperationAreSkippedUntilEndOfToolpath()
        {
            // Operation 1 is refused: its two moves are dropped, but its EndOfToolpath still
            // arrives, and operation 2 is replayed in full.
            var recorder = new RecordingStream { AcceptOperation = op => op.OperationNo != 1 };

            ApiLogReader.Read(new MemoryStream(Record(MeshFactory.CreateArrowInXAxis(), new TransformationMatrixManagedD())), recorder);

            Assert.Equal(new[] { "StartSession", "AddStock", "SetLatheMatrix", "SetBlockDrillToolsActive", "AddOperation",
                                 "EndOfToolpath", "AddOperation", "AddMove", "EndOfToolpath", "EndOfWelrivikData", "EndSession" },
                         recorder.Names);
        }

        [Fact]
        public void LogOlderThanLastCompatibleVersionIsRefused()
        {
            var stream = new MemoryStream();
            // Only a V11 version header is written, and reading it must throw
            // InvalidDataException.
            SerializeStrategyBase.AppendVersion(stream, (Version)Version.V11);
            stream.Position = 0;

            Assert.Throws<InvalidDataException>(() => ApiLogReader.Read(stream, new RecordingStream()));
        }

        [Fact]
        public void ContainerRelaysToEachHandlerUntilRemoved()
        {
            var first = new RecordingStream();
            var second = new RecordingStream { AcceptOperation = op => false };
            var container = new SimulationStreamContainer();
            container.AddOperationHandler(first);
            container.AddOperationHandler(second);

            // With the first handler accepting and the second refusing, the container still
            // returns true.
            Assert.True(container.AddOperation(Operation(1), Optional.None<IColumnId[]>()));
            container.RemoveOperationHandler(first);
            // After the first handler is removed, this call reaches the second one only.
            container.SetMaxMoveLength(2.5f);

            Assert.Equal(new[] { "AddOperation" }, first.Names);
            Assert.Equal(new[] { "AddOperation", "SetMaxMoveLength" }, second.Names);
            Assert.Equal(2.5f, second.Calls[1].Args[0]);
        }

        [Fact]
        public void AtfLoggerWritesOneLinePerCallWithNamedValues()
        {
            var text = new StringWriter();
            using (var logger = new WelrivikDataStreamAtfLogger(text))
            {
                logger.SetMaxMoveLength(1.23456f);
                logger.SetStockComplete(true);
                logger.CheckForLatheCutoff(LatheCutOffKeepPartStock.KeepStock);
                logger.SetMachineCollisionPairsDestPath("pairs.xml");
            }

            // Each call is written as one line with the method name and then each value. Floats
            // are rounded to three decimals, so 1.23456 gives 1.235. The enum value has no name,
            // strings are quoted, and each line ends with a space.
            Assert.Equal(new[] { "SetMaxMoveLength value=1.235 ", "SetStockComplete fromMasterModel=True ",
                                 "CheckForLatheCutoff KeepStock ", "SetMachineCollisionPairsDestPath path=\"pairs.xml\" " },
                         text.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
