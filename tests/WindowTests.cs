using System.IO;
using System.Linq;
using System.Threading;
using MeldeRix.Example;
using Xunit;

namespace MeldeRix.Tests
{
    /// <summary>
    /// The host callbacks that need the plug-in's window (an X display; the README runs the tests
    /// under Xvfb). The example's listener writes the saved toolpath to toolpath.txt.
    /// </summary>
    [Collection("Window")]
    public class WindowTests
    {
        private static string[] SaveToolpath(System.Action<WelrivikUbvs> streamSession)
        {
            var listener = new ConsoleListener();
            var ubvs = new WelrivikUbvs(listener);
            string[] lines = null;
            // The window builds the toolpath while it draws, so the host asks until it has one.
            listener.EndOfProcessing = () =>
            {
                for (int i = 0; i < 100 && (lines == null || lines.Length == 0); i++)
                {
                    Thread.Sleep(200);
                    ubvs.Window.SaveToolpath();
                    lines = File.ReadAllLines("toolpath.txt");
                }
            };
            streamSession(ubvs);
            return lines;
        }

        [Fact]
        public void SavedToolpathHoldsTheLinesOfTheMoves()
        {
            string[] lines = SaveToolpath(ubvs => Program.StreamSession(ubvs, null, SimulationType.Backplot));

            Assert.Equal(5, lines.Length);
            Assert.StartsWith("line (10, 10, 20) (10, 10, -5)", lines[0]);
            Assert.StartsWith("line (10, 10, -5) (60, 10, -5)", lines[1]);
            Assert.StartsWith("line (80, 70, -5) (80, 70, 20)", lines[4]);
        }

        [Fact]
        public void SavedToolHoldsTheLinesOfItsProfilesWhereItStands()
        {
            var listener = new ConsoleListener();
            var ubvs = new WelrivikUbvs(listener);
            listener.EndOfProcessing = () => ubvs.Window.SaveTool();
            Program.StreamSession(ubvs, null, SimulationType.Backplot);

            // The cutter's outline and the holder's above it, at the end of the last move.
            string[] lines = File.ReadAllLines("tool.txt");
            Assert.Equal(8, lines.Length);
            Assert.StartsWith("line (80, 70, 20) (85, 70, 20) Gold", lines[0]);
            Assert.StartsWith("line (105, 70, 130) (80, 70, 130) SteelBlue", lines[7]);
        }

        [Fact]
        public void SavedIofToolpathIsMovedIntoExportSpace()
        {
            string[] lines = SaveToolpath(ubvs => Program.StreamIOFSession(ubvs, null));

            // The tool runs 20 above the stock of the operation's lowered setup; every point of the
            // arm's toolpath on the stock is lifted by the export transform.
            Assert.NotEmpty(lines);
            Assert.All(lines, line => Assert.StartsWith("polyline", line));
            Assert.StartsWith("polyline (20, 40, 120) (80, 40, 120)", lines[0]);
        }
    }
}
