/*
 * A stock whose StockId can be read and assigned.
 */
using MeldeRix.Simulations;

namespace MeldeRix {
    public interface IPickableStock {
        StockId StockId { get; set; }
    }
}
