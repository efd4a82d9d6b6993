/*
 * Summary figures for a toolpath: rapid, feed and total length and time, move and operation
 * counts, and the overall bounding box, plus an optional color index per operation and the elapsed
 * time at a given operation and move index.
 */
using MeldeRix.Simulations;
using MeldeRix.Util;
using System;

namespace MeldeRix {
    public interface IToolpathInfo {
        double RapidLength { get; }
        double FeedLength { get; }
        double TotalLength { get; }
        TimeSpan RapidTime { get; }
        TimeSpan FeedTime { get; }
        TimeSpan TotalTime { get; }
        int TotalMoveCount { get; }
        int TotalOperationCount { get; }
        BoundingBoxf TotalBoundingBox { get; }
        Optional<ToolColorInfo> GetToolColorIndex (int operationIdx);
        TimeSpan GetElapsedTime(int operationIdx, int moveIdx);
    }
}
