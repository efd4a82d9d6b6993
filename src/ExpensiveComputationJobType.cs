/*
 * Job kinds passed to EnterExpensiveArea to tag a costly computation.
 */
namespace MeldeRix {
    public enum ExpensiveComputationJobType { Deviation, SaveStockAsStl, ZoomStock, CreateBookmark, LoadBookmark, GPUSimBufferedCut }
}
