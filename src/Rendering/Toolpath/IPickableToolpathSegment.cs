namespace MeldeRix.Rendering.Toolpath
{
    /// <summary>
    /// A toolpath slice that can be drawn in picking colours, so a click can be traced back to it
    /// through the picking colour table.
    /// </summary>
    public interface IPickableToolpathSegment
    {
    }
}
