namespace MeldeRix
{
    /// <summary>
    /// Creator role for the quick verify preview of a toolpath (the material swept by the tool).
    /// The quick verify renderer reads the moves and the tool itself, so a creator only marks that
    /// the preview is wanted.
    /// </summary>
    public interface IQuickVerifyCreator
    {
    }
}
