namespace MeldeRix
{
    /// <summary>
    /// The colour index of an operation's tool, as assigned by the operation list: operations that
    /// use the same tool share an index.
    /// </summary>
    public struct ToolColorInfo
    {
        public ToolColorInfo(int toolId, int colorIndex)
        {
            ToolId = toolId;
            ColorIndex = colorIndex;
        }

        public int ToolId { get; }

        public int ColorIndex { get; }
    }
}
