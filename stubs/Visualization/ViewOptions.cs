// Stand-in for the maker's visualisation framework (view refinement options): plain stand-in
// written from the project's calls.
using System;

namespace MeldeRix.Visualization.Framework
{
    /// <summary>
    /// Refining the view after the camera has rested for Delay.
    /// </summary>
    public class AutoViewRefineOptions
    {
        public bool IsEnabled { get; set; }

        public TimeSpan Delay { get; set; }
    }
}
