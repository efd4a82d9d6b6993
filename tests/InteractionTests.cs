/*
 * Checks the rules behind the window's input without opening one. The mouse bindings come from the
 * startup info of a streamed backplot session and are looked up by held buttons, modifiers and
 * other keys. The distance label is computed from a measurement access defined here, which uses a
 * tool with no renderer. The label text is formatted by a rendering built on a backplot session's
 * data. Section planes are tested on a map alone.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MeldeRix.Measure;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using Xunit;

namespace MeldeRix.Tests
{
    /// <summary>
    /// The rules under the window's input: the mouse bindings of the startup info, the distance
    /// between two measured points and its label, switching section planes on.
    /// </summary>
    public class InteractionTests
    {
        [Fact]
        public void MouseBindings_GiveTheActionOfExactlyTheHeldButtonsAndModifiers()
        {
            // The example host's key and mouse bindings travel in the startup info of the session
            // it streams.
            var startupInfo = (WelrivikStartupInfo)SessionTests.Stream(SimulationType.Backplot).DataProvider.CustomStartupInfo;
            var bindings = new InputBindings(startupInfo.KeyBindings, startupInfo.MouseMoveBindings);
            // No extra keys are held in any lookup below.
            var noKeys = new Keys[0];

            // The example host binds rotating to the left button (with Shift about the view axis),
            // panning to the middle and zooming to the right one (with Shift the other way).
            Assert.Equal(MouseMoveAction.Rotate, bindings.FindMouseMoveAction(MouseButtons.Left, Keys.None, noKeys));
            Assert.Equal(MouseMoveAction.RotateAxis, bindings.FindMouseMoveAction(MouseButtons.Left, Keys.Shift, noKeys));
            Assert.Equal(MouseMoveAction.Pane, bindings.FindMouseMoveAction(MouseButtons.Middle, Keys.None, noKeys));
            Assert.Equal(MouseMoveAction.Zoom, bindings.FindMouseMoveAction(MouseButtons.Right, Keys.None, noKeys));
            Assert.Equal(MouseMoveAction.ZoomInvert, bindings.FindMouseMoveAction(MouseButtons.Right, Keys.Shift, noKeys));
            // Two buttons held together match no single-button binding, because the lookup needs
            // exactly the held buttons.
            Assert.Equal(MouseMoveAction.None, bindings.FindMouseMoveAction(MouseButtons.Left | MouseButtons.Right, Keys.None, noKeys));
            // Control is bound to nothing on the right button, and a modifier that does not match
            // exactly gives None instead of the plain Zoom.
            Assert.Equal(MouseMoveAction.None, bindings.FindMouseMoveAction(MouseButtons.Right, Keys.Control, noKeys));

            // Without bindings from the host nothing is bound.
            var none = new InputBindings(null, null);
            // Null binding lists are accepted and give None for mouse moves and null for camera
            // keys.
            Assert.Equal(MouseMoveAction.None, none.FindMouseMoveAction(MouseButtons.Left, Keys.None, noKeys));
            Assert.Null(none.FindCameraMode(Keys.Up));
        }

        [Fact]
        public void DistanceLabel_MeasuresBetweenThePointsWhereTheirObjectsAreNow()
        {
            var access = new SmartMeasureAccess();
            // Both measured objects are empty meshes; only their transforms and the picked points
            // matter here.
            uint first = access.Tool.AddMesh(new Meshf(Unit.mm), 0.4f, 0.4f, 0, 0);
            uint second = access.Tool.AddMesh(new Meshf(Unit.mm), 0.4f, 0.4f, 0, 0);
            // The second object is shifted by (30, 40, 0), so points picked on it are measured
            // where they are after the shift.
            access.Tool.SetMeasuredObjectTransform(second, new Frame(new TransformationMatrix(TransformationMatrixManaged.Create3dTranslation(30, 40, 0))));
            // The surface point is (10, 0, 0) on the first object. The edge point is (0, 0, 0) on
            // the second, which is (30, 40, 0) after its shift.
            var measurement = new Measurement(new Geometry[] { new Surface(first, new Vectorf(10, 0, 0)), new Edge(second, new Vectorf(0, 0, 0)) }, null);
            var label = new DistanceLabel(access, null) { Measurement = new DrawnMeasurement(measurement, false) };

            // Per axis the distance is (30 - 10, 40 - 0, 0 - 0) = (20, 40, 0).
            Assert.Equal(new Vectorf(20, 40, 0).ToString(), label.GetAxisDistance().ToString());

            DataProvider data = SessionTests.Stream(SimulationType.Backplot).DataProvider;
            // With only the distance made visible, the label text holds just the word Distance,
            // the length and the unit.
            data.Settings.Instance.RenderingSettings.SmartMeasureVisibilities = SmartMeasureVisibility.Distance;
            using (var rendering = new SimStreamRendering(data, new SimStreamParameterAdapter(data), new NativeVerifyMoveFunctions()))
            {
                // The length is sqrt(20² + 40²) = sqrt(2000) ≈ 44.721. It is printed with three
                // decimals in the current culture.
                Assert.Equal("Distance " + 44.721f.ToString("F3", CultureInfo.CurrentCulture) + " mm", rendering.FormatLabelInfo(label));
            }
        }

        [Fact]
        public void SectionPlaneMap_SwitchesOnePlaneOnAndKeepsItsPlace()
        {
            var map = new SectionPlaneMap(Color.Red);
            var stock = new StockId(LatheComponents.LeftStock);
            // The stock's centre is (50, 40, -15).
            map.CreateSectionPlanesIfNotExistOrUpdateShift(stock, new Vectorf(50, 40, -15));

            map.SetEnabled(stock, true, true);

            PlanePair planes = map.GetSectionPlanes(stock);
            Assert.True(planes.First.Enabled);
            Assert.False(planes.Second.Enabled);
            // The first plane's normal is +X, and its shift starts at the centre's X, 50.
            Assert.Equal(50f, planes.First.Shift);
            Assert.Equal(Vectorf.UnitX.ToString(), planes.First.NormalDirection.ToString());
            Assert.Equal(Color.Red, planes.First.Color);

            // A shift set on the switched-on plane (as a drag does) stays when the stock's centre moves.
            planes.First.Shift = 70;
            map.CreateSectionPlanesIfNotExistOrUpdateShift(stock, new Vectorf(55, 40, -15));
            // The set shift of 70 lies 20 past the old centre at X 50. When the centre moves to X
            // 55 the shift follows to 55 + 20 = 75 and the plane stays on.
            Assert.Equal(75f, map.GetSectionPlanes(stock).First.Shift);
            Assert.True(map.GetSectionPlanes(stock).First.Enabled);
        }

        /// <summary>
        /// Gives the measure tool a fixed 800 x 600 window, no stencil rendering and a private lock
        /// object, so distances can be computed without a window.
        /// </summary>
        private class SmartMeasureAccess : ISmartMeasureAccess
        {
            private readonly object m_lock = new object();

            public SmartMeasureAccess()
            {
                Tool = new Measure.Tool(Measure.Tool.Renderer.Nothing, this);
            }

            public Measure.Tool Tool { get; }

            public override Measure.Tool GetTool() => Tool;

            public override System.Windows.Size GetWindowSize() => new System.Windows.Size(800, 600);

            public override bool RenderToStencil() => false;

            public override object GetLock() => m_lock;
        }
    }
}
