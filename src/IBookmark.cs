/*
 * Pairs a simulation position with an optional saved state for each stock, keyed by stock id.
 */
using MeldeRix.Simulations;
using MeldeRix.Util;
using System.Collections.Generic;

namespace MeldeRix {
    public interface IBookmark {
        SimulationPosition SimulationPosition { get; }
        IReadOnlyDictionary<StockId, IOptional<IStockBookmark>> Stocks { get; }
    }
}
