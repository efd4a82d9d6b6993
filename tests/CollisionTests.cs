/*
 * Runs the example host's streaming sessions without a window and checks which collision and
 * overrun messages the plug-in logs. A stream proxy wraps the headless plug-in and adds data on
 * its way through. In the tool-position sessions it adds a clamp fixture after the stock and
 * streams extra rapid moves before a toolpath ends. In the machine sessions it inserts one machine
 * move into the plate before the posted data ends. Each helper builds a fresh listener and host
 * for every call, so one stream's logs never reach the next, and returns the logged lines for
 * exact comparison.
 */
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Example;
using MeldeRix.Simulations.Verification;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using Xunit;

namespace MeldeRix.Tests
{
    /// <summary>
    /// The example host's sessions with a clamp and extra moves put in by a stream proxy; the
    /// listener keeps the reports the plug-in logs.
    /// </summary>
    public class CollisionTests
    {
        /// <summary>
        /// The example's listener, keeping what the plug-in logs instead of printing it.
        /// </summary>
        private class LogListener : ConsoleListener, IWelrivikUbvsEventListener
        {
            /// <summary>
            /// Filled in call order; the tests compare it with exact arrays, so both the order and
            /// the count of reports matter.
            /// </summary>
            public readonly List<string> Logs = new List<string>();

            /// <summary>
            /// `new` hides the base method rather than overriding it. The class lists
            /// IWelrivikUbvsEventListener again, so calls made through that interface map to this
            /// method. Calls made through a ConsoleListener reference still reach the base version.
            /// </summary>
            public new void LogInfo(string msgError)
            {
                Logs.Add(msgError);
            }
        }

        /// <summary>
        /// Adds a 20 x 20 x 15 clamp on the stock's back left corner and streams the rapid moves
        /// before the end of the toolpath.
        /// </summary>
        private class ClampAndMoves : SimulationStreamProxy
        {
            /// <summary>
            /// The rapids are streamed after the toolpath's own moves and before the toolpath ends.
            /// </summary>
            private readonly VerifyMoveData[] moves;

            public ClampAndMoves(ISimulationStream proxy, params VerifyMoveData[] moves) : base(proxy)
            {
                this.moves = moves;
            }

            public override void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color)
            {
                // The base call runs first, so the stock is streamed before the fixture that is
                // placed relative to it.
                base.AddStock(compType, mesh, color);
                // The box spans X 0..20, Y 60..80 and Z 0..15, which gives 20 x 20 x 15 mm.
                Meshf clamp = FixtureMeshCreator.CreateBox(new BoundingBoxf(new Vectorf(0, 60, 0), new Vectorf(20, 80, 15)), Unit.mm);
                base.AddFixture(LatheComponents.MillFixture, clamp, Color.DimGray);
            }

            public override bool EndOfToolpath()
            {
                // These moves are added before the base EndOfToolpath call, so they belong to the
                // current toolpath and count in its move index.
                foreach (VerifyMoveData move in moves)
                {
                    AddMove(move, new MoveInfo { type = MoveType.Rapid });
                }
                return base.EndOfToolpath();
            }
        }

        private static VerifyMoveData Rapid(float x, float y, float z)
        {
            // The tool axis points along +Z and the move is flagged rapid; no feed rate is set.
            return new VerifyMoveData { CNCData = new CNCData { Position = new Vectorf(x, y, z), Orientation = new Vectorf(0, 0, 1), IsRapid = true } };
        }

        private static List<string> Stream(SimulationType usageMode, params VerifyMoveData[] moves)
        {
            var listener = new LogListener();
            var ubvs = new HeadlessWelrivikUbvs(listener);
            Program.StreamSession(new ClampAndMoves(ubvs, moves), null, usageMode);
            Assert.True(ubvs.Simulation.IsAtMaxStep);
            // The final index grows by one for each added move: with three rapids it must be 8.
            // This shows every added move was taken in.
            Assert.Equal(5 + moves.Length, ubvs.Simulation.CurrentPosition.MoveIndex);
            return listener.Logs;
        }

        [Fact]
        public void RapidPassThroughTheClampIsReportedInBackplotNotAbove()
        {
            // At Y 70 and Z 10 the pass from X -40 to X 60 crosses the clamp's X 0..20, and one
            // fixture collision is logged. At Z 70 the same pass is above the clamp's top at Z 15,
            // and nothing is logged.
            Assert.Equal(new[] { "Collision Fixture - Tool" }, Stream(SimulationType.Backplot, Rapid(-40, 70, 10), Rapid(10, 70, 10), Rapid(60, 70, 10)));
            Assert.Empty(Stream(SimulationType.Backplot, Rapid(-40, 70, 70), Rapid(10, 70, 70), Rapid(60, 70, 70)));
        }

        [Fact]
        public void RapidIntoTheStockIsReportedInVerifyNotAbove()
        {
            // Plunging from Z 30 to Z -5 at X 50, Y 40 logs one stock collision with the flute. A
            // level move at Z 30 logs nothing.
            Assert.Equal(new[] { "Collision Stock - Flute" }, Stream(SimulationType.Verify, Rapid(50, 40, 30), Rapid(50, 40, -5)));
            Assert.Empty(Stream(SimulationType.Verify, Rapid(50, 40, 30), Rapid(20, 40, 30)));
        }

        /// <summary>
        /// Before the end of the posted data, moves the machine's tool into the plate beside the
        /// stock, at X 45, Z -45.
        /// </summary>
        private class MoveIntoThePlate : SimulationStreamProxy
        {
            /// <summary>
            /// Selects the move kind: an IOF move when true, a posted move when false.
            /// </summary>
            private readonly bool iof;

            public MoveIntoThePlate(ISimulationStream proxy, bool iof) : base(proxy)
            {
                this.iof = iof;
            }

            public override void EndOfPostedData()
            {
                // A single segment sets all four axes at once: X 45, Y 0, Z -45, C 0.
                var segments = new List<MachineMoveSegment> { new MachineMoveSegment(new List<AxisValue> { new AxisValue("X", 45), new AxisValue("Y", 0), new AxisValue("Z", -45), new AxisValue("C", 0) }) };
                if (iof)
                {
                    AddIOFMove(new MoveInfo { type = MoveType.Feed }, new IOFMoveAttributes(), segments);
                }
                else
                {
                    AddPostedMove(segments, MoveFlags.None, new PostedMoveInfo(), null, new ExtMoveAttributes());
                }
                // The extra move is added before the base call, so it is the last move of the
                // posted data.
                base.EndOfPostedData();
            }
        }

        private static List<string> StreamMachine(bool iof, bool intoThePlate)
        {
            var listener = new LogListener();
            ISimulationStream host = new HeadlessWelrivikUbvs(listener);
            // The proxy is placed in front only when the plate move is wanted; otherwise the
            // session streams unchanged.
            host = intoThePlate ? new MoveIntoThePlate(host, iof) : host;
            if (iof)
            {
                Program.StreamIOFSession(host, null);
            }
            else
            {
                Program.StreamMachineSession(host, null);
            }
            return listener.Logs;
        }

        [Fact]
        public void MachineMoveIntoThePlateIsReported()
        {
            // The unmodified machine session must log nothing, so any report in the next cases
            // comes from the added move.
            Assert.Empty(StreamMachine(false, false));
            // The plate lies under the stock, so the shaft also enters the stock.
            Assert.Equal(new[] { "Collision Stock - Tool", "Collision Fixture - Tool" }, StreamMachine(false, true));
            // On the IOF path the same target logs an upper-limit overrun on X before the fixture
            // collision, and no stock collision.
            Assert.Equal(new[] { "Axis overrun X (UpperLimit)", "Collision Fixture - Tool" }, StreamMachine(true, true));
        }
    }
}
