/*
 * Streams the example host's session into a headless start and checks what it leaves behind.
 * Stream runs Program.StreamSession on a HeadlessWelrivikUbvs, can record an API log file, and
 * returns the instance. The tests check the DataProvider against the session's numbers, replay the
 * recorded log and compare the Describe summaries, and measure lengths and interpolated positions
 * on lines, arcs and rotary moves. They also test the thread-safe list under concurrent adds,
 * settings defaults and XML round trips, running to the last move in each usage mode, and
 * bookmarks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeRix.Example;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using Xunit;

namespace MeldeRix.Tests
{
    /// <summary>
    /// The example host's milling session (a block stock, a 10 mm end mill, six moves with a
    /// quarter arc of radius 20) streamed into the plug-in's start class.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// apiLogFile is passed on to StreamSession. Callers that leave it null stream without
        /// naming a log file.
        /// </summary>
        internal static WelrivikUbvs Stream(SimulationType usageMode, string apiLogFile = null)
        {
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            Program.StreamSession(ubvs, apiLogFile, usageMode);
            return ubvs;
        }

        /// <summary>
        /// Describe puts the units, the single stock's bounding box, the WCS, the single tool's
        /// number, the operation count and every move position into one string. Single throws if a
        /// session has more than one stock or tool.
        /// </summary>
        private static string Describe(DataProvider data)
        {
            var moves = data.VerifyOperations.SelectMany(op => op.Select(move => move.GetPosition(false).ToString()));
            return $"{data.Units} {data.Kinematics.Stocks.Single().Value.BoundingBox} {data.Wcs} "
                   + $"tool {data.Kinematics.Tools.Values.Single().ToolInfo.ToolNumber} ops {data.VerifyOperations.Count} "
                   + string.Join(";", moves);
        }

        [Fact]
        public void SessionFillsDataProviderAndItsApiLogReplaysTheSame()
        {
            // GetTempFileName creates an empty file under a unique name, and the session writes
            // its API log into it.
            string log = Path.GetTempFileName();
            DataProvider data = Stream(SimulationType.Backplot, log).DataProvider;

            Assert.Equal(Unit.mm, data.Units);
            // The block stock has six faces with two triangles each, 12 in all.
            Assert.Equal(12, data.Kinematics.Stocks[LatheComponents.LeftStock].TriangleCount);
            Assert.Equal(10.0, data.Wcs[0, 3]);
            Assert.True(data.VerifyOperations.IsComplete);
            Assert.Equal(6, data.VerifyOperations.NumMoves);
            // Index 5 is the sixth and last move, which ends at (80, 70, 20).
            Assert.Equal(new Vectorf(80, 70, 20).ToString(), data.VerifyOperations[0][5].GetPosition(false).ToString());
            Assert.Equal(10, data.Kinematics.Tools.Values.Single().ToolDiameter, 3);
            Assert.Equal(0.006, (double)data.Settings.Instance.Tolerances.CollisionTolerance, 6);

            var replay = new HeadlessWelrivikUbvs(new ConsoleListener());
            // The whole log is read into memory and replayed into a fresh instance, whose summary
            // must equal the streamed one.
            ApiLogReader.Read(new MemoryStream(File.ReadAllBytes(log)), replay);
            Assert.Equal(Describe(data), Describe(replay.DataProvider));
        }

        [Fact]
        public void LengthCalculatorAndInterpolatorFollowLinesAndArcs()
        {
            DataProvider data = Stream(SimulationType.Backplot).DataProvider;

            using (var session = data.VerifyMoveLengthCalculator.GetLockedSessionAsync().Result)
            {
                // 25 down, 50 along X, a quarter circle of radius 20, 40 along Y, 25 up.
                double length = session.Data.OperationResults.GetResult(0).Result.Length;
                // The quarter circle of radius 20 measures 2 * pi * 20 / 4 = 10 * pi, about 31.42,
                // which makes the total about 171.42.
                Assert.Equal(25 + 50 + 10 * Math.PI + 40 + 25, length, 2);
            }

            var operation = data.VerifyOperations[0];
            // The arc runs from (60, 10) to (80, 30) about (60, 30). Half of it is 45 degrees,
            // which gives about (74.14, 15.86).
            Vectorf halfArc = new VerifyMoveInterpolator(operation[2], operation[3], false).GetInterpolatedMove(0.5f).GetPosition(false);
            Assert.Equal(60 + 20 * Math.Cos(Math.PI / 4), halfArc.X, 2);
            Assert.Equal(30 - 20 * Math.Sin(Math.PI / 4), halfArc.Y, 2);
            Vectorf halfLine = new VerifyMoveInterpolator(operation[1], operation[2], false).GetInterpolatedMove(0.5f).GetPosition(false);
            // The line runs from X = 10 to X = 60, so its midpoint is at X = 35.
            Assert.Equal(35, halfLine.X, 3);

            // The same quarter arc inside a rotary move of 30 degrees about an axis through (50, 0, 0):
            // its normal turns with the rotation only.
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            // A fresh session is started directly, without the example stream, so it holds only
            // the two moves below.
            ubvs.StartSession(Unit.mm, new UbvsStartupInfo());
            ubvs.AddOperation(new OperationInfo { OperationNo = 1 }, Optional.None<IColumnId[]>());
            var rotary = new RotaryData { Angle = 30, Axis = new Vectorf(0, 0, 1), BasePoint = new Vectorf(50, 0, 0) };
            ubvs.AddMove(new VerifyMoveData { CNCData = new CNCData { Position = new Vectorf(60, 10, -5) }, RotaryData = rotary }, new MoveInfo());
            var arc = new ArcData { Center = new Vectorf(60, 30, -5), Normal = new Vectorf(0, 0, 1), SweepAngle = 90 };
            // The arc's radius stays 20 under the rotation about a Z axis, so the operation's
            // length is only the arc's 10 * pi. The first move has no predecessor and adds
            // nothing.
            ubvs.AddMove(new VerifyMoveData { CNCData = new CNCData { Position = new Vectorf(80, 30, -5) }, ArcData = arc, RotaryData = rotary }, new MoveInfo());
            // The toolpath is ended before the length calculator's session is taken.
            ubvs.EndOfToolpath();
            using (var session = ubvs.DataProvider.VerifyMoveLengthCalculator.GetLockedSessionAsync().Result)
            {
                Assert.Equal(10 * Math.PI, session.Data.OperationResults.GetResult(0).Result.Length, 3);
            }
        }

        [Fact]
        public void FrameListKeepsEveryConcurrentAddAndAWalkEndsAtClear()
        {
            // Room for every item, so each add writes a free slot of the same array.
            var frames = new ThreadSafeSlimList<object>(200000);
            // The barrier releases all four threads together, so their adds overlap instead of
            // running one after another.
            var start = new Barrier(4);
            var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
            {
                start.SignalAndWait();
                for (int i = 0; i < 50000; i++)
                    frames.Add(new object());
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            // 4 * 50000 = 200000 distinct objects, so no add was lost or written twice.
            Assert.Equal(200000, frames.Distinct().Count());

            int walked = 0;
            foreach (var frame in frames)
            {
                // Clearing the list during the walk ends the enumeration after the second item,
                // without an exception.
                if (++walked == 2)
                    frames.Clear();
            }
            Assert.Equal(2, walked);
        }

        [Fact]
        public void SettingsDefaultPerUnitAndRoundTripThroughXml()
        {
            // An inch session writes the missing settings file; the next session, in mm, reads it.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var startupInfo = new WelrivikStartupInfo { PathInfo = new WelrivikPathInfo { PathToXmlSettings = folder, CreateXmlFile = true } };
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            ubvs.StartSession(Unit.INCH, startupInfo);
            // The mm default of 0.006 is stored in inches as 0.006 / 25.4, about 0.000236.
            Assert.Equal(0.006 / 25.4, (double)ubvs.DataProvider.Settings.Instance.Tolerances.CollisionTolerance, 9);
            ubvs.StartSession(Unit.mm, startupInfo);
            Assert.Equal(0.006, (double)ubvs.DataProvider.Settings.Instance.Tolerances.CollisionTolerance, 6);

            // A separate streamed session supplies the provider for the XML round trip.
            var provider = Stream(SimulationType.Backplot).DataProvider.Settings;
            provider.Instance.Tolerances.CollisionTolerance = 0.25f;
            var xml = new StringWriter();
            provider.Serialize(xml);
            // ToDefaults restores the mm default and drops the 0.25 set above.
            provider.ToDefaults();
            Assert.Equal(0.006, (double)provider.Instance.Tolerances.CollisionTolerance, 6);

            bool deserialized = false;
            // The handler is attached before Deserialize, so it records whether the event was
            // raised.
            provider.AfterDeserialize += (sender, e) => deserialized = true;
            provider.Deserialize(new StringReader(xml.ToString()));
            Assert.True(deserialized);
            Assert.Equal(0.25, (double)provider.Instance.Tolerances.CollisionTolerance, 6);
        }

        [Theory]
        [InlineData(SimulationType.Backplot)]
        [InlineData(SimulationType.Verify)]
        public void UsageModeSimulationRunsToTheLastMove(SimulationType usageMode)
        {
            Simulation simulation = Stream(usageMode).Simulation;

            Assert.Equal(usageMode, simulation.SimType);
            // Index 5 is the last of the six moves in both usage modes.
            Assert.Equal(5, simulation.CurrentPosition.MoveIndex);
            Assert.True(simulation.IsAtMaxStep);
            Assert.False(simulation.CurrentPosition.Next().HasValue);
        }

        [Fact]
        public void BookmarkAppliedReturnsToItsPositionAsFurthestStep()
        {
            var simulation = (VerificationSimulation)Stream(SimulationType.Verify).Simulation;
            // The simulation is reset and then stepped from index 0 to 2, where the bookmark is
            // created.
            simulation.ResetSimulation();
            for (int i = 0; i <= 2; i++)
            {
                simulation.NextStep(SimulationPosition.FromIndex(simulation.Operations, i), false);
            }
            simulation.BookmarkRegister.Create();
            for (int i = 3; i <= 5; i++)
            {
                simulation.NextStep(SimulationPosition.FromIndex(simulation.Operations, i), false);
            }

            // The only bookmark is applied after stepping on to index 5.
            simulation.BookmarkRegister.Apply(simulation.BookmarkRegister.Bookmarks.Values.Single());

            Assert.Equal(2, simulation.CurrentPosition.Index);
            // After the bookmark is applied, index 2 counts as the furthest step, even though the
            // simulation had reached index 5.
            Assert.True(simulation.IsAtMaxStep);
        }
    }
}
