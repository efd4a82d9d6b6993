/*
 * Bundles one simulation snapshot: stock states keyed by StockId and tool states keyed by string,
 * both read-only.
 */
using System.Collections.Generic;

namespace MeldeRix.Simulations
{
    public class MachineSimulationState
    {
        public MachineSimulationState(IReadOnlyDictionary<StockId, MachineSimulationStockState> stocks, IReadOnlyDictionary<string, MachineSimulationToolState> tools)
        {
            // Both dictionaries are kept by reference, not copied.
            Stocks = stocks;
            Tools = tools;
        }

        public IReadOnlyDictionary<StockId, MachineSimulationStockState> Stocks { get; }
        public IReadOnlyDictionary<string, MachineSimulationToolState> Tools { get; }
    }
}
