using System;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// Tells the backplotters that the toolpath analysis (colouring by feed rate, operation, tool,
    /// segment length or WCS) changed. The main rendering hands one out when a simulation is
    /// registered without a notifier of its own; nothing in the plug-in changes the analysis, so
    /// it never fires.
    /// </summary>
    public class ToolpathAnalysisChangedNotifier : IToolpathAnalysisChangedNotifier
    {
        public event EventHandler<ToolpathAnalysisChangedEventArgs> Changed
        {
            add { }
            remove { }
        }
    }
}
