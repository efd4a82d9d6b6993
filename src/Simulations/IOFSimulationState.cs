using System.Collections.Generic;
using MeldeRix.Util;
using MeldeRix.CNCSim;
using MeldeRix.Streaming.Model;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Immutable snapshot published by IOFSimulation; readers may keep it across updates.
    /// </summary>
    public class IOFSimulationState
    {
        public IReadOnlyDictionary<StockId, IOFStockState> Stocks { get; }
        public IReadOnlyDictionary<string, IOFToolState> Tools { get; }

        public IOFSimulationState(IReadOnlyDictionary<StockId, IOFStockState> stockStates, IReadOnlyDictionary<string, IOFToolState> toolState)
        {
            Stocks = stockStates;
            Tools = toolState;
        }
    }

    public class IOFStockState
    {
        public Optional<string> OpName { get; }

        public IOFStockState(Optional<string> opName)
        {
            OpName = opName;
        }
    }

    /// <summary>
    /// Tool node of the current operation and the stock it targets, if any.
    /// </summary>
    public class IOFToolState
    {
        public ToolNode Tool { get; }
        public Optional<string> TargetStockId { get; }

        public IOFToolState(ToolNode tool, Optional<string> targetStockId)
        {
            Tool = tool;
            TargetStockId = targetStockId;
        }
    }
}
