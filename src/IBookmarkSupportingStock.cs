/*
 * A stock that captures its state as an optional bookmark and loads from one.
 */
using MeldeRix.Simulations;
using MeldeRix.Util;

namespace MeldeRix {
    public interface IBookmarkSupportingStock {
        StockId Id { get; }
        IOptional<IStockBookmark> CreateBookmark();
        void LoadFromBookmark(IOptional<IStockBookmark> stockBookmark);
    }
}
