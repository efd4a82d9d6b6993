/*
 * Serializable value type pairing a stream name with a stock name; the constructor just stores
 * both strings.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public struct ArmOrTurretStockPair
    {
        public string Stream;
        public string Stock;

        public ArmOrTurretStockPair(string stream, string stock)
        {
            this.Stream = stream;
            this.Stock = stock;
        }
    }
}
