namespace MeldeRix
{
    /// <summary>
    /// Saved state of one stock, as made by IBookmarkSupportingStock.CreateBookmark and read back
    /// by the same kind of stock in LoadFromBookmark.
    /// </summary>
    public interface IStockBookmark
    {
    }
}
