/*
 * Runs the example host's IOF and machine-simulation sessions headless and checks the state they
 * leave behind. The checks cover replay of a recorded API log, overrun reports raised while
 * stepping, RTCP interpolation of part of a move, the threading matrix of the stock and the summed
 * move lengths. One test checks a matrix helper on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeRix.Example;
using MeldeRix.Simulations;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using Xunit;

namespace MeldeRix.Tests
{
    /// <summary>
    /// The example host's IOF and machine-simulation sessions on its XYZC machine.
    /// </summary>
    public class MachineTests
    {
        [Fact]
        public void IofSessionReplayedFromApiLogMovesTheToolWithTheAxes()
        {
            // The IOF session records its calls to this temporary file, and the replay below reads
            // them back.
            string log = Path.GetTempFileName();
            Program.StreamIOFSession(new HeadlessWelrivikUbvs(new ConsoleListener()), log);
            // A second, fresh host, so the final state comes from the replayed log alone.
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());

            // The whole file is read into memory before it is replayed.
            ApiLogReader.Read(new MemoryStream(File.ReadAllBytes(log)), ubvs);

            var simulation = (IOFSimulation)ubvs.Simulation;
            Assert.Equal(3, simulation.CurrentPosition.MoveIndex);
            Assert.True(simulation.IsAtMaxStep);
            // The last move puts X at 10 and Z at 10; the tool hangs below them.
            var tool = simulation.NodeCache.GetNodeByName("Tool").GlobalMatrix;
            // Column 3 of the global matrix holds the translation: entry [0,3] is X and entry
            // [2,3] is Z.
            Assert.Equal(10, tool[0, 3], 3);
            Assert.Equal(10, tool[2, 3], 3);
        }

        [Fact]
        public void TranslationPartOfARotatedMatrixKeepsOnlyTheShift()
        {
            // A stock turned a quarter about Z and shifted, as on a rotary table.
            var matrix = TransformationMatrixManaged.Create3dTranslation(5, 6, 7) * TransformationMatrixManaged.Create3dRotation(new Vectorf(0, 0, 1), new Vectorf(0, 0, 0), 90);

            // The part is taken from a matrix that combines a 90° turn about Z with the shift (5,
            // 6, 7).
            var translation = matrix.GetTranslationPart();

            // A 1 at [0,0] and a 0 at [0,1] show that the quarter turn is gone and only the
            // identity rotation is left.
            Assert.Equal(1, translation[0, 0], 5);
            Assert.Equal(0, translation[0, 1], 5);
            Assert.Equal(5, translation[0, 3], 5);
            Assert.Equal(7, translation[2, 3], 5);
        }

        [Fact]
        public void MoveBeyondAnAxisLimitIsReportedAsOverrun()
        {
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            Program.StreamIOFSession(ubvs, null);
            var simulation = ubvs.Simulation;
            var reports = new List<(SimulationPosition Position, ReportItem Item)>();
            // The handler is attached after the session has streamed; the reset and the stepping
            // below raise the reports again.
            simulation.Report += (sender, e) => reports.Add((e.SimulationPosition, e.ReportItem));

            simulation.ResetSimulation();
            // Moves 0 to 3 are stepped one by one, inclusive.
            for (int i = 0; i <= 3; i++)
            {
                simulation.NextStep(SimulationPosition.FromIndex(simulation.Operations, i), true);
            }

            var overrun = (AxisOverrunReportItem)reports.Single(r => r.Item is AxisOverrunReportItem).Item;
            Assert.Equal("X", overrun.AxisName);
            // Exactly one overrun must be raised, at move index 2.
            Assert.Equal(2, reports.Single(r => r.Item is AxisOverrunReportItem).Position.MoveIndex);
        }

        [Fact]
        public void RtcpPartialMoveCutsTheTargetSegmentByItsOwnShare()
        {
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            Program.StreamMachineSession(ubvs, null);
            // Each segment sets X only, with its own path length and duration.
            MachineMoveSegment Segment(float x, double length, int milliseconds) =>
                new MachineMoveSegment(new List<AxisValue> { new AxisValue("X", x) }, TimeSpan.FromMilliseconds(milliseconds)) { MaxLength = length };
            // The previous move ends at X 0, so the interpolation starts there.
            var previous = MachineMove.CreateForIOF(new MoveInfo(), new List<MachineMoveSegment> { Segment(0, 0, 0) }, MoveFlags.None);
            // The segment lengths 2, 3 and 5 add up to 10, with X reaching 2, 5 and 10.
            var move = MachineMove.CreateForIOF(new MoveInfo(), new List<MachineMoveSegment> { Segment(2, 2, 200), Segment(5, 3, 300), Segment(10, 5, 500) }, MoveFlags.None);

            // 0.4 of 10 is 4: segment 0 whole, then 2 of segment 1's 3.
            var last = new MachineMoveInterpolator(previous, move).GetRTCPInterpolatedMove(0f, 0.4f, (MachineSimulation)ubvs.Simulation).Segments.Last();

            // Segment 1 runs from X 2 to X 5 over length 3. Two thirds of it gives 2 + 3 × 2/3 =
            // 4.
            Assert.Equal(4, last.AxisValues.Single(a => a.Name == "X").Value, 3);
            // The cut segment keeps only its travelled share, 2 of its 3.
            Assert.Equal(2, last.MaxLength, 3);
        }

        [Fact]
        public void ReleasingTheThreadSpindleClearsTheStockToolpathMatrix()
        {
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            Program.StreamMachineSession(ubvs, null);
            var stocks = ((MachineSimulation)ubvs.Simulation).Stocks.ToList();

            // With false the stock gets a toolpath matrix for threading on axis C, and with true
            // it is cleared. Single also requires exactly one stock.
            SimulationMoveUtils.SetStockToolpathMatrixForThreading(stocks, "C", false);
            Assert.NotNull(stocks.Single().StockToolpathMatrixForThreadingMove);
            SimulationMoveUtils.SetStockToolpathMatrixForThreading(stocks, "C", true);
            Assert.Null(stocks.Single().StockToolpathMatrixForThreadingMove);
        }

        [Fact]
        public void MachineMoveLengthsFollowThePostedAxisValues()
        {
            var ubvs = new HeadlessWelrivikUbvs(new ConsoleListener());
            Program.StreamMachineSession(ubvs, null);
            var simulation = (MachineSimulation)ubvs.Simulation;

            // The session ends at move index 5, with the tool at X 30.
            Assert.Equal(5, simulation.CurrentPosition.MoveIndex);
            var tool = simulation.NodeCache.GetNodeByName("Tool").GlobalMatrix;
            Assert.Equal(30, tool[0, 3], 3);
            // Result blocks until the session is available, and the using block disposes it after
            // the check.
            using (var session = ubvs.DataProvider.MachineMoveLengthCalculator.GetLockedSessionAsync().Result)
            {
                // 25 down, 50 along X, the arc as two chords of 15.307, 40 along Y, 25 up.
                Assert.Equal(25 + 50 + 2 * 15.307 + 40 + 25, session.Data.OperationResults.GetResult(0).Result.Length, 2);
            }
        }
    }
}
