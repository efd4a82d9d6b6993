/*
 * Holds one simulation's bookmarks keyed by SimulationPosition, so the dictionary holds at most
 * one bookmark per position, and offers create, apply, remove and clear.
 */
using System.Collections.Generic;

namespace MeldeRix {
    public interface IBookmarkRegister {
        IBookmarkSupportingSimulation Simulation { get; }
        IReadOnlyDictionary<SimulationPosition, IBookmark> Bookmarks { get; }
        void Create();
        void Apply(IBookmark bookmark);
        void Remove(SimulationPosition simulationPosition);
        void Clear();
    }
}
