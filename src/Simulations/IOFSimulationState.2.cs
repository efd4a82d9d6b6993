using System.Collections.Generic;

namespace MeldeRix.Simulations
{
    public class IOFSimulationState
    {
        /// <summary>
        /// The dictionaries are kept as passed, not copied, so later changes by their owner show
        /// through.
        /// </summary>
        public IOFSimulationState(IReadOnlyDictionary<StockId, IOFStockState> stocks, IReadOnlyDictionary<string, IOFToolState> tools)
        {
            Stocks = stocks;
            Tools = tools;
        }

        public IReadOnlyDictionary<StockId, IOFStockState> Stocks { get; }

        public IReadOnlyDictionary<string, IOFToolState> Tools { get; }
    }
}
