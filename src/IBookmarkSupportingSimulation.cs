/*
 * What a simulation must expose to support bookmarks: its register and stocks, a stock lookup by
 * id, current and maximum position, jumping to a position, flushing, dropping captured frames
 * after a step index, and its expensive-computation handler.
 */
using MeldeRix.Simulations;
using System.Collections.Generic;

namespace MeldeRix {
    public interface IBookmarkSupportingSimulation {
        void Flush();
        bool IsAtMaxStep { get; }
        IBookmarkRegister BookmarkRegister { get; }

        void DeleteCapturedFramesAfter(int stepIdx);
        void SetMaxSimulationPosition(SimulationPosition simulationPosition);
        void JumpTo(SimulationPosition simulationPosition);

        IExpensiveComputationHandler ExpensiveComputationHandler { get; }
        IEnumerable<IBookmarkSupportingStock> Stocks { get; }
        IBookmarkSupportingStock GetStock(StockId stockId);
        SimulationPosition CurrentPosition { get; }
    }
}
