// Stand-in for the maker's measure library (the host side of the measure tool): plain stand-in written from the project's calls.
namespace MeldeRix
{
    /// <summary>
    /// What the measure tool needs from the program it measures in: the window size, a pass that
    /// draws every measured object into depth and stencil (each with the stencil ids of
    /// Measure.Drawing) and then calls Tool.ReadDepthsAndStencilIndices, and the lock held while
    /// the tool reads those buffers.
    /// </summary>
    public abstract class ISmartMeasureAccess
    {
        public abstract Measure.Tool GetTool();

        public abstract System.Windows.Size GetWindowSize();

        public abstract bool RenderToStencil();

        public abstract object GetLock();
    }
}
