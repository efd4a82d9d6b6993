using MeldeRix.Simulations;
using System;

namespace MeldeRix
{
    /// <summary>
    /// A tool together with a stock it may cut. Machine simulations keep one toolpath per pair,
    /// since each toolpath is drawn in the coordinates of its stock.
    /// </summary>
    public struct ToolStockPair : IEquatable<ToolStockPair>
    {
        public ToolStockPair(int toolId, StockId stockId, string stockName)
        {
            ToolId = toolId;
            StockId = stockId;
            StockName = stockName;
        }

        public int ToolId { get; }

        public StockId StockId { get; }

        public string StockName { get; }

        public bool Equals(ToolStockPair other)
        {
            return ToolId == other.ToolId && StockId.Equals(other.StockId) && string.Equals(StockName, other.StockName, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ToolStockPair other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (ToolId * 397) ^ StockId.GetHashCode();
            }
        }

        public override string ToString()
        {
            return "(tool " + ToolId + ", stock " + StockName + ")";
        }
    }
}
