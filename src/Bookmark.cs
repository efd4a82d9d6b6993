/*
 * Captures and restores simulation state at a given position. BookmarkRegister.Create snapshots
 * every stock of its simulation into a Bookmark keyed by position, and lets a custom-supporting
 * simulation choose the position and wrap the bookmark. Apply feeds each stored stock snapshot
 * back, runs the custom apply step, then cuts the simulation back to the bookmark's position and
 * jumps there.
 */
using MeldeRix.Simulations;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// Pairs a position with one snapshot entry per stock id; each entry is an IOptional rather
    /// than a bare snapshot.
    /// </summary>
    public class Bookmark : IBookmark
    {
        public Bookmark(SimulationPosition simulationPosition, IReadOnlyDictionary<StockId, IOptional<IStockBookmark>> stockBookmarks)
        {
            SimulationPosition = simulationPosition;
            Stocks = stockBookmarks;
        }
        public SimulationPosition SimulationPosition { get; }
        public IReadOnlyDictionary<StockId, IOptional<IStockBookmark>> Stocks { get; }
    }

    public class BookmarkRegister : IBookmarkRegister
    {
        /// <summary>
        /// Keyed by position, so creating a second bookmark at the same position replaces the first
        /// one.
        /// </summary>
        private readonly Dictionary<SimulationPosition, IBookmark> bookmarks;
        public BookmarkRegister(IBookmarkSupportingSimulation simulation)
        {
            this.Simulation = simulation;
            this.bookmarks = new Dictionary<SimulationPosition, IBookmark>();
        }
        public IBookmarkSupportingSimulation Simulation { get; }
        public IReadOnlyDictionary<SimulationPosition, IBookmark> Bookmarks => this.bookmarks;
        public void Create()
        {
            // Bookmarks can only be taken at the furthest simulated step; anywhere else Create
            // throws and nothing is stored.
            if (!Simulation.IsAtMaxStep)
            {
                throw new InvalidOperationException("Cannot create a bookmark at the current position.");
            }

            using (Simulation.ExpensiveComputationHandler.EnterExpensiveArea(false, ExpensiveComputationJobType.CreateBookmark, this))
            {
                Simulation.Flush();

                // ToDictionary throws if two stocks report the same Id.
                var stockBookmarks = Simulation.Stocks.ToDictionary(x => x.Id, x => x.CreateBookmark());

                // The position defaults to the current one, but a custom simulation may substitute
                // its own, and that value becomes the dictionary key.
                var bookmarkPosition = Simulation.CurrentPosition;
                if (Simulation is ICustomBookmarkSupportingSimulation co)
                {
                    bookmarkPosition = co.GetBookmarkPosition();
                }
                IBookmark toAdd = new Bookmark(bookmarkPosition, stockBookmarks);
                if (Simulation is ICustomBookmarkSupportingSimulation customBookmarkSupportingSimulation)
                {
                    toAdd = customBookmarkSupportingSimulation.CreateCustomBookmark(toAdd);
                }

                // The indexer assignment overwrites any bookmark already stored at this position
                // instead of throwing.
                bookmarks[bookmarkPosition] = toAdd;
            }
        }

        public void Apply(IBookmark bookmark)
        {
            using (Simulation.ExpensiveComputationHandler.EnterExpensiveArea(false, ExpensiveComputationJobType.LoadBookmark, this))
            {
                foreach (var stockBookmark in bookmark.Stocks)
                {
                    Simulation.GetStock(stockBookmark.Key).LoadFromBookmark(stockBookmark.Value);
                }

                if (Simulation is ICustomBookmarkSupportingSimulation customBookmarkSupportingSimulation)
                {
                    customBookmarkSupportingSimulation.ApplyCustomBookmark(bookmark);
                }

                // Stock data and custom state are restored first; then the maximum position is
                // lowered to the bookmark, captured frames past its index are dropped, and only
                // after that does the simulation jump back.
                Simulation.SetMaxSimulationPosition(bookmark.SimulationPosition);
                Simulation.DeleteCapturedFramesAfter(bookmark.SimulationPosition.Index);
                Simulation.JumpTo(bookmark.SimulationPosition);
            }
        }

        /// <summary>
        /// Removing a position that has no bookmark does nothing.
        /// </summary>
        public void Remove(SimulationPosition simulationPosition)
        {
            bookmarks.Remove(simulationPosition);
        }

        public void Clear()
        {
            bookmarks.Clear();
        }
    }
}
