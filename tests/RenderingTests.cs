/*
 * Checks the rules beneath the drawing code without a window or GPU. The tests cover the picking
 * table's object-to-colour mapping and the Verify and Machine toolpath creators' polylines, points
 * and geometry. They also cover shared tool colours in an operation list, the abstract renderer
 * under concurrent group drawing, and the camera fit command. Helpers build Verify moves with a Z
 * orientation and feed 100, build a parameter adapter with a 0.01 arc tolerance from default mm
 * settings, and compare points to three decimal places.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.AbstractRendering;
using MeldeRix.Graphics.CameraAnimation;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Simulations;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using Xunit;

namespace MeldeRix.Tests
{
    /// <summary>
    /// The rules under the drawing: picking ids and colours, the toolpath creators' polylines
    /// and the camera commands.
    /// </summary>
    public class RenderingTests
    {
        /// <summary>
        /// Bounds every wait on a task or creator, so a creator that never finishes fails the test
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public void PickingColorTable_RoundTripsObjectsThroughColours()
        {
            var table = new PickingColorTable();
            var first = new object();
            var second = new object();

            Color firstColor = table.GetPickingColor(first);
            Color secondColor = table.GetPickingColor(second);

            // The same object asked for twice gets the same colour, and a second object gets a
            // different one.
            Assert.Equal(firstColor, table.GetPickingColor(first));
            Assert.NotEqual(firstColor, secondColor);

            // ColorToId turns the R, G and B bytes back into an id. The first id handed out lies
            // at or above FirstUnreservedId, so ids below that stay free for other uses.
            OpenGLUtilities.ColorToId(out int firstId, firstColor.R, firstColor.G, firstColor.B);
            OpenGLUtilities.ColorToId(out int secondId, secondColor.R, secondColor.G, secondColor.B);
            Assert.True(firstId >= OpenGLUtilities.FirstUnreservedId);
            Assert.Same(first, table.GetItem(firstId));
            Assert.Same(second, table.GetItem(secondId));
            // The cleared background (black) names nothing.
            Assert.Null(table.GetItem(0));
        }

        [Fact]
        public void VerifyToolpathCreator_GivesPolylinesAndContactLinesAndWaitsForStreamedMoves()
        {
            VerifyMoveData first = Line(0, 0, 0);
            // Contact points lie 5 below the positions of the first two moves.
            first.CNCData.ToolContactPoint = Optional.Some(new Vectorf(0, 0, -5));
            VerifyMoveData second = Line(10, 0, 0);
            second.CNCData.ToolContactPoint = Optional.Some(new Vectorf(10, 0, -5));
            var operations = new OperationList<VerifyOperation, VerifyMove>(false);
            var operation = new VerifyOperation(new OperationInfo(), Optional.None<ToolWithMetaData>(), Optional.None<ToolChangeInfo>());
            operations.AddOperation(operation);
            // Four moves: the origin, a line to (10, 0, 0), a line to (10, 10, 0), and a quarter
            // arc about (0, 10, 0) to (0, 20, 0). The arc runs from offset (10, 0) to offset (0,
            // 10) about its centre, so its radius is 10.
            foreach (VerifyMoveData move in new[] { first, second, Line(10, 10, 0), QuarterArcTo(0, 20, 0, center: new Vectorf(0, 10, 0)) })
            {
                operation.AddMove(CreateMove(move));
            }

            using (var creator = new VerifyToolpathCreator(operations, ExceptionHandler.GlobalInstance, CreateParameters(), false))
            {
                // The range the segment caches ask for: from the first move to the move count.
                var lines = creator.GetPolylinesAsync(0, 0, 4, false, CancellationToken.None).Result;
                // Three polylines for four moves, one for each move after the first. The first
                // move has nothing to start from, as GetGeometry(0, 0) shows further down.
                Assert.Equal(3, lines.Length);
                AssertPoints(lines[0], (0, 0, 0), (10, 0, 0));
                AssertPoints(lines[1], (10, 0, 0), (10, 10, 0));

                // The arc is split into chords; every point lies on the circle.
                Vectorf[] arc = lines[2].Value;
                Assert.True(arc.Length > 2);
                AssertPoint(arc.First(), 10, 10, 0);
                AssertPoint(arc.Last(), 0, 20, 0);
                foreach (var point in arc)
                {
                    // Every chord point lies within three decimals of radius 10 about the arc
                    // centre. The chord count depends on the 0.01 arc tolerance set in
                    // CreateParameters.
                    Assert.Equal(10f, (point - new Vectorf(0, 10, 0)).Length, 3);
                }

                // The current move as the backplotter asks for it: the line ending at move 2.
                var current = creator.GetPolylinesAsync(0, 1, 2, false, CancellationToken.None).Result;
                Assert.Single(current);
                AssertPoints(current[0], (10, 0, 0), (10, 10, 0));

                // Tool contact points are joined; the third move has none.
                var contactLines = creator.GetPolylinesAsync(0, 0, 2, true, CancellationToken.None).Result;
                Assert.Equal(2, contactLines.Length);
                AssertPoints(contactLines[0], (0, 0, -5), (10, 0, -5));
                Assert.False(contactLines[1].HasValue);

                // Points are given one per move, the first move included, so the range 0 to 4
                // gives four points, and the last is the arc's end.
                var points = creator.GetPointsAsync(0, 0, 4, CancellationToken.None).Result;
                Assert.Equal(4, points.Length);
                AssertPoint(points[3].Value, 0, 20, 0);
                var orientations = creator.GetOrientationsAsync(0, 1, 1, CancellationToken.None).Result;
                // The orientation comes from the (0, 0, 1) that Line sets on every move.
                AssertPoint(orientations.Single().Value, 0, 0, 1);

                // Move 3 exists, so its geometry is finished: an Arc3d for the arc and a Line3d
                // for move 1.
                Assert.True(creator.HasFinished(0, 3));
                Assert.IsType<Arc3d>(creator.GetGeometry(0, 3, false).Value);
                Assert.IsType<Line3d>(creator.GetGeometry(0, 1, false).Value);
                Assert.False(creator.GetGeometry(0, 0, false).HasValue);

                // A move streamed later is waited for, then the operation completes.
                operation.AddMove(CreateMove(Line(0, 30, 0)));
                // Asks for the range that ends at the fifth move, just added, and gets the line
                // from the arc's end to (0, 30, 0).
                var task = creator.GetPolylinesAsync(0, 3, 4, false, CancellationToken.None);
                Assert.True(task.Wait(Timeout));
                AssertPoints(task.Result.Single(), (0, 20, 0), (0, 30, 0));

                // The operation and then the list are completed. Only then can the creator's Wait
                // return true and IsComplete become set.
                operation.Complete();
                operations.Complete();
                Assert.True(creator.Wait(Timeout));
                Assert.True(creator.IsComplete);
            }
        }

        [Fact]
        public void OperationList_MachineOperationsWithoutOwnToolShareTheColourOfTheSameTool()
        {
            var operations = new OperationList<MachineOperation, MachineMove>(false);
            for (int i = 0; i < 2; i++)
            {
                // As SetMachineSimulationOperation builds it when the posted operation has no tool.
                var operation = new MachineOperation(new OperationInfo(), Optional.None<ToolWithMetaData>(), Optional.None<ToolChangeInfo>());
                // The two tools differ in their first constructor argument, 0 and 1, but share
                // tool number 1. The list still gives both operations one colour index.
                operation.Tools["Tool"] = new ToolJob(new ToolWithMetaData(i, new ToolInfo { ToolNumber = 1 }), Optional.None<string>());
                operation.Complete();
                operations.AddOperation(operation);
            }

            Assert.Equal(2, operations.Count);
            Assert.Equal(operations.ToolColorIndex[0], operations.ToolColorIndex[1]);
        }

        [Fact]
        public void AbstractRenderer_GroupsDrawnConcurrentlyGetDistinctModificationCounts()
        {
            // The renderer collects triangle groups, which are read back below through
            // GetOutputData.
            var renderer = new SimStreamAbstractRendererImpl(false, new VertexDataConverter());
            // Indices are copied before the lock, as from a native buffer.
            IntPtr indices = Marshal.AllocHGlobal(4000);
            try
            {
                // 40000 distinct group ids are drawn from up to four threads at once, so group
                // additions overlap.
                Parallel.For(0, 40000, new ParallelOptions { MaxDegreeOfParallelism = 4 },
                             groupId => renderer.DrawTriangles(groupId, IntPtr.Zero, 0, true, indices, 1000, IntPtr.Zero));
            }
            finally
            {
                Marshal.FreeHGlobal(indices);
            }
            // Triangulation is ended before the output is read.
            renderer.EndTriangulation();

            TriangulationSet output = renderer.GetOutputData(out bool outdated, out int _);
            try
            {
                Assert.False(outdated);
                // Each of the 40000 groups must carry its own ModCount. Two groups drawn at the
                // same moment with equal counts would make the distinct count smaller.
                Assert.Equal(40000, output.Triangles.Values.Select(group => group.ModCount).Distinct().Count());
            }
            finally
            {
                // ReleaseOutputData pairs with GetOutputData and runs even when an assertion
                // fails.
                renderer.ReleaseOutputData();
            }
        }

        [Fact]
        public void MachineToolpathCreator_FollowsTheToolInTheStockFrame()
        {
            // Stock on a rotary table C (about Z); tool 50 above the table on a linear axis X.
            var machine = new Streaming.Model.MachineTree.MachineTree { MachineName = "XC" };
            // The stock hangs under the C node, which turns about Z through the origin. The X node
            // carries the spindle.
            var c = new Streaming.Model.MachineTree.RotationAxisNode(machine.Root, "C", -360, 360, 0, 0, new Vectorf(0, 0, 1), new Vectorf(0, 0, 0));
            new Streaming.Model.MachineTree.StockNode(c, "Stock", new Meshf(Unit.mm), Color.Gray, Color.Red, 0.1f);
            var x = new Streaming.Model.MachineTree.AxisNode(machine.Root, "X", -50, 50, 0, 0, new Vectorf(1, 0, 0));
            // The spindle sits 50 above X, which puts the tool at height 50 in every expected
            // point.
            var spindle = new Streaming.Model.MachineTree.TransformationNode(x, "Spindle", TransformationMatrixManaged.Create3dTranslation(0, 0, 50));
            new Streaming.Model.MachineTree.ToolNode(spindle, "Tool", Color.Gray, Color.Gold, Color.DimGray, Color.SteelBlue);

            var operations = new OperationList<MachineOperation, MachineMove>(false);
            var operation = new MachineOperation(new OperationInfo(), Optional.None<ToolWithMetaData>(), Optional.None<ToolChangeInfo>());
            // Move 0 is a rapid to X = -30 and move 1 a feed to X = 30, both with C = 0.
            operation.AddMove(MachineMove.CreateForIOF(new MoveInfo(), Segments((-30, 0)), MoveFlags.Rapid));
            operation.AddMove(MachineMove.CreateForIOF(new MoveInfo(), Segments((30, 0)), MoveFlags.None));
            // X stays, the table turns a quarter: the tool circles the stock centre.
            operation.AddMove(MachineMove.CreateForIOF(new MoveInfo(), Segments((30, 45), (30, 90)), MoveFlags.None));
            operation.Complete();
            operations.AddOperation(operation);
            operations.Complete();

            // The two selectors find the tool node and the stock node by name in the simulated
            // machine, so that the toolpath is expressed in the stock's frame.
            var settings = new MachineToolpathCreator.CreatorSettings(operations, ExceptionHandler.GlobalInstance, machine, false,
                (simulator, op) => simulator.GetNodesByName("Tool").First(),
                simulator => simulator.GetNodesByName("Stock").First());
            using (var creator = new MachineToolpathCreator(settings))
            {
                // The polyline for move 1 runs straight along X at height 50. The polyline for
                // move 2 is the turn.
                var lines = creator.GetPolylinesAsync(0, 0, 2, false, CancellationToken.None).Result;
                Assert.Equal(2, lines.Length);
                AssertPoints(lines[0], (-30, 0, 50), (30, 0, 50));
                // One point per segment, all at radius 30 about the table axis.
                Vectorf[] turn = lines[1].Value;
                // The start point plus one point for each of the two segments.
                Assert.Equal(3, turn.Length);
                AssertPoint(turn[0], 30, 0, 50);
                // As the table turns +90 degrees, the tool at (30, 0) turns -90 degrees about Z in
                // the stock frame and arrives at (0, -30).
                AssertPoint(turn[2], 0, -30, 50);
                // The middle point, at C = 45, keeps radius 30 in the XY plane.
                Assert.Equal(30f, new Vectorf(turn[1].X, turn[1].Y, 0).Length, 3);

                var points = creator.GetPointsAsync(0, 0, 2, CancellationToken.None).Result;
                AssertPoint(points[0].Value, -30, 0, 50);
                // A range from -1 to 0 gives one entry without a value, not an exception.
                Assert.False(creator.GetPolylinesAsync(0, -1, 0, false, CancellationToken.None).Result.Single().HasValue);
            }
        }

        private static List<MachineMoveSegment> Segments(params (float X, float C)[] values)
        {
            // Each pair becomes one segment with the values for the axes named X and C, matching
            // the node names of the machine above.
            return values.Select(v => new MachineMoveSegment(new List<AxisValue> { new AxisValue("X", v.X), new AxisValue("C", v.C) })).ToList();
        }

        [Fact]
        public void CameraCommands_FitTheSceneAndRefuseACollapsingZoom()
        {
            // The box is 100 by 80 by 30, so its diagonal is sqrt(10000 + 6400 + 900), about
            // 131.5.
            var box = new BoundingBoxf(new Vectorf(0, 0, -30), new Vectorf(100, 80, 0));
            var view = new CameraView();
            Vectorf viewDirection = view.CameraEye - view.CameraCenter;

            CameraView fitted = new FitToScreenCommand().UpdateView(box, view);

            // Centred on the box, looking the same way, from the box's diagonal away.
            Assert.Equal(box.Center.ToString(), fitted.CameraCenter.ToString());
            Vectorf fittedDirection = fitted.CameraEye - fitted.CameraCenter;
            Assert.Equal(box.Diagonal, fittedDirection.Length, 2);
            // A cross product of near zero length shows that the fitted direction is parallel to
            // the default one.
            Assert.Equal(0, Vectorf.CrossProduct(fittedDirection, viewDirection).Length, 2);
            // The view width covers the diagonal, with 1 % allowed for rounding.
            Assert.True(fitted.Right - fitted.Left >= box.Diagonal * 0.99f);
            // A zoom by 0 returns the same view object instead of a collapsed view.
            Assert.Same(fitted, fitted.Zoom(0));
        }

        /// <summary>
        /// Internal, so that other test classes can build the same simple moves. Each has
        /// orientation Z and feed 100.
        /// </summary>
        internal static VerifyMoveData Line(float x, float y, float z)
        {
            return new VerifyMoveData
            {
                CNCData = new CNCData { Position = new Vectorf(x, y, z), Orientation = new Vectorf(0, 0, 1), FeedRate = 100 }
            };
        }

        private static VerifyMoveData QuarterArcTo(float x, float y, float z, Vectorf center)
        {
            VerifyMoveData data = Line(x, y, z);
            // The arc keeps Line's end point and adds a centre, a Z normal and a 90 degree sweep.
            data.ArcData = Optional.Some(new ArcData { Center = center, Normal = new Vectorf(0, 0, 1), SweepAngle = 90 });
            return data;
        }

        private static VerifyMove CreateMove(VerifyMoveData data)
        {
            // VerifyMove takes a matrix for each LatheComponents value. Each one here is a fresh
            // TransformationMatrixManaged.
            var positions = Enum.GetValues(typeof(LatheComponents)).Cast<LatheComponents>()
                .ToDictionary(x => x, x => new TransformationMatrixManaged());
            return new VerifyMove(Optional.None<MoveInfo>(), MoveFlags.None, Optional.Some(data), positions);
        }

        private static DataProvider CreateDataProvider()
        {
            var helper = new SimulationSettingsProviderHelper();
            // No native engine is given. The settings come from the helper's mm defaults, so
            // tolerance values can be read and changed.
            var data = new DataProvider((INativeEngineAccessor)null)
            {
                Settings = new SimulationSettingsProvider(Unit.mm) { Helper = helper },
            };
            data.Settings.Instance = helper.CreateDefaults(Unit.mm);
            return data;
        }

        private static ISimStreamParameterAdapter CreateParameters()
        {
            DataProvider data = CreateDataProvider();
            // The arc tolerance decides how finely the creator splits arcs into chords.
            data.Settings.Instance.Tolerances.ArcInterpolationTolerance = 0.01f;
            return new SimStreamParameterAdapter(data);
        }

        private static void AssertPoints(Optional<Vectorf[]> line, params (float X, float Y, float Z)[] expected)
        {
            Assert.True(line.HasValue);
            Assert.Equal(expected.Length, line.Value.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                AssertPoint(line.Value[i], expected[i].X, expected[i].Y, expected[i].Z);
            }
        }

        private static void AssertPoint(Vectorf point, float x, float y, float z)
        {
            // Three decimal places, which absorbs float rounding in chord and transform
            // calculations.
            Assert.Equal(x, point.X, 3);
            Assert.Equal(y, point.Y, 3);
            Assert.Equal(z, point.Z, 3);
        }
    }
}
