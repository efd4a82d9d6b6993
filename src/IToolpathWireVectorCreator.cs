namespace MeldeRix
{
    /// <summary>
    /// Creator role for the wire vectors of a wire toolpath (the wire line of each move and the
    /// cutter compensation arrows). The wire vector renderer reads the moves of the operation
    /// itself, so a creator only marks that wire vectors are wanted.
    /// </summary>
    public interface IToolpathWireVectorCreator
    {
    }
}
