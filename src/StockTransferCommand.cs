/*
 * Serializable command naming a source and a target as strings.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class StockTransferCommand
    {
        public string Source { get; set; }
        public string Target { get; set; }
    }
}
