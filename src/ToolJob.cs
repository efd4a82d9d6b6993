using MeldeRix.Util;
using System;

namespace MeldeRix
{
    /// <summary>
    /// A tool loaded on a machine tool node for an IOF operation (or globally), and the stock it
    /// works on, if any. Operations and the global tool list key these by the tool node's name.
    /// Owns the tool: Dispose releases it.
    /// </summary>
    public class ToolJob : IDisposable
    {
        private bool disposed;

        public ToolJob(ToolWithMetaData tool, Optional<string> targetStockId)
        {
            Tool = tool ?? throw new ArgumentNullException(nameof(tool));
            TargetStockId = targetStockId;
        }

        public ToolWithMetaData Tool { get; }

        /// <summary>
        /// Name of the stock the tool cuts; empty for tools that cut no stock.
        /// </summary>
        public Optional<string> TargetStockId { get; }

        public void Dispose()
        {
            if (!disposed)
            {
                Tool.Dispose();
                disposed = true;
            }
        }
    }
}
