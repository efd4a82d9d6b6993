using System;
using System.IO;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using Xunit;
using V30 = MeldeRix.Streaming.Model.History.V30;
using V44 = MeldeRix.Streaming.Model.History.V44;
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
            var strategy = SerializeStrategyFactory.Create(version);
            SerializeStrategyBase.AppendVersion(stream, version);
            foreach (var call in calls)
            {
                var method = oldInterface.GetMethod(call.Name);
                strategy.WriteMethodSignature(stream, method);
                strategy.WriteParameters(stream, method, call.Args);
            }
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void V30LogReplaysIntoCurrentInterfaceWithConvertedValues()
        {
            var move = new V30.VerifyMoveData
            {
                CNCData = new V30.CNCData { Position = new Vectorf(1, 2, 3), Orientation = new Vectorf(0, 0, 1), FeedRate = 250, IsRapid = true }
            };
            var log = OldLog((Version)Version.V30, typeof(V30.ISimulationStream),
                             ("StartSession", new object[] { Unit.INCH, new V44.UbvsStartupInfo { IOFFlavour = true } }),
                             ("AddMove", new object[] { move, new MoveInfo() }));
            var recorder = new RecordingStream();

            ApiLogReader.Read(log, recorder);

            // Logs before V43 carry legacy arcs, which the V42 and V41 adapters announce first.
            Assert.Equal(new[] { "SetLegacyArcs", "SetLegacyArcs", "StartSession", "AddMove" }, recorder.Names);
            Assert.True((bool)recorder.Calls[0].Args[0]);
            Assert.Equal(Unit.INCH, recorder.Calls[2].Args[0]);
            var startupInfo = (UbvsStartupInfo)recorder.Calls[2].Args[1];
            Assert.True(startupInfo.IOFFlavour);
            Assert.False(startupInfo.GPUSimulation);
            var converted = (VerifyMoveData)recorder.Calls[3].Args[0];
            Assert.Equal(2f, converted.CNCData.Position.Y);
            Assert.Equal(250f, converted.CNCData.FeedRate);
            Assert.True(converted.CNCData.IsRapid);
            Assert.False(converted.UpperWireHolderCNCData.HasValue);
        }

        [Fact]
        public void BinaryLogOfV16ReplaysThroughTheWholeAdapterChain()
        {
            var v16Interface = typeof(ApiLogReader).Assembly.GetType("MeldeRix.Streaming.Model.History.V16.ISimulationStream");
            var log = OldLog((Version)Version.V16, v16Interface,
                             ("SetMaxMoveLength", new object[] { 4.5f }),
                             ("EndOfWelrivikData", new object[0]));
            var recorder = new RecordingStream();

            ApiLogReader.Read(log, recorder);

            Assert.Equal(new[] { "SetLegacyArcs", "SetLegacyArcs", "SetMaxMoveLength", "EndOfWelrivikData" }, recorder.Names);
            Assert.Equal(4.5f, recorder.Calls[2].Args[0]);
        }

        [Fact]
        public void LogOfV17IsRefusedForItsNamespaceUpdate()
        {
            var log = new MemoryStream();
            SerializeStrategyBase.AppendVersion(log, (Version)Version.V17);
            log.Position = 0;

            var error = Assert.Throws<Exception>(() => ApiLogReader.Read(log, new RecordingStream()));
            Assert.Contains("V17 and V18", error.Message);
        }
    }
}
