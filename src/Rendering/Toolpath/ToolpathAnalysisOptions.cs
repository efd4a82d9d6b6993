/*
 * Holds the settings for a toolpath analysis view: a mode plus color tables keyed by operation and
 * tool numbers, segment-length ranges, move types and transformation matrices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Util;

namespace MeldeRix.Rendering.Toolpath
{
    public class ToolpathAnalysisOptions
    {
        public ToolpathAnalysisMode Mode { get; set; }
        public Dictionary<int, Color> Operations { get; set; }
        public Dictionary<int, Color> Tools { get; set; }
        public List<Tuple<Range<float>, Color>> SegmentLengths { get; set; }
        public Dictionary<Streaming.Model.Enums.MoveType, Color> MoveTypes { get; set; }
        public Dictionary<TransformationMatrixManaged, Color> WCSMatrices { get; set; }
    }
}
