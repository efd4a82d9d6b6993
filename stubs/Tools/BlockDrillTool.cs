// Stand-in for the maker's tool-model library (one drill of a drill block): small working replacement written from the project's calls.
using System;

namespace MeldeRix
{
    /// <summary>
    /// One drill of a block drill head: its tool, its offset on the block holder in X and Y, and
    /// the tool information it came with (owned with the tool; the stand-in cannot name the
    /// project's ToolInfo, so it keeps it as IDisposable).
    /// </summary>
    public class BlockDrillTool
    {
        public BlockDrillTool(Tool tool, IDisposable toolInfo, Point2d<float> offset)
        {
            Tool = tool;
            ToolInfo = toolInfo;
            Offset = offset ?? new Point2d<float>();
        }

        public Tool Tool { get; }

        public IDisposable ToolInfo { get; }

        /// <summary>Offset of the drill on the holder, in X and Y.</summary>
        public Point2d<float> Offset { get; }
    }
}
