namespace MeldeRix
{
    /// <summary>
    /// Identifies one column of a move list (an axis, a move property, a comment...).
    /// </summary>
    public interface IColumnId
    {
    }
}
