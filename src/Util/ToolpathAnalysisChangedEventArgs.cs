/*
 * Event payload carrying one ToolpathAnalysisOptions value, set once in the constructor and
 * exposed through a get-only property.
 */
using MeldeRix.Rendering.Toolpath;

namespace MeldeRix.Util
{
    public class ToolpathAnalysisChangedEventArgs
    {
        public ToolpathAnalysisChangedEventArgs(ToolpathAnalysisOptions toolpathAnalysisOptions)
        {
            ToolpathAnalysisOptions = toolpathAnalysisOptions;
        }

        public ToolpathAnalysisOptions ToolpathAnalysisOptions { get; }
    }
}
