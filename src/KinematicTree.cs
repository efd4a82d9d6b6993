/*
 * Collects the kinematic nodes of a lathe and indexes their meshes by component in separate stock,
 * workpiece and fixture maps, plus a tool map keyed by integer. Each Add method creates a node
 * through the matching KinematicNode factory and records the mesh, both under instanceLock, so the
 * bag and the map change together. Dispose clears every map and disposes the collected nodes,
 * which in turn dispose their meshes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MeldeRix
{
    public class KinematicTree : IDisposable
    {
        // to detect redundant calls
        private bool disposed = false;

        //======== Constructor ========
        public KinematicTree()
        {
            itemMap= new ConcurrentBag<KinematicNode>();
            workpieces= new ConcurrentDictionary<LatheComponents, Meshf>();
            stocks = new ConcurrentDictionary<LatheComponents, Meshf>();
            fixtures= new ConcurrentDictionary<LatheComponents, Meshf>();
            Tools = new ConcurrentDictionary<int, ToolWithMetaData>();
        }

		//======== Destructor ========
		~KinematicTree()
        {
            Dispose(false);
        }

        /// <summary>
        /// The nodes are copied into an array before the bag is emptied so that they can still be
        /// disposed afterwards. The maps hold the same mesh instances and are only cleared, which
        /// leaves mesh disposal to the nodes.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // clear all managed resources
                    lock (instanceLock)
                    {
                        var objects = itemMap.Cast<IDisposable>().ToArray();

                        stocks.Clear();
                        workpieces.Clear();
                        fixtures.Clear();
                        Tools.Clear();

                        while (itemMap.Count > 0)
                            itemMap.TryTake(out var _);

                        Util.DisposeHelper.DisposeAll(objects);
                    }
                }

                disposed = true;
            }
        }

        //======== IDisposable Implementation ========
        public void Dispose()
        {
            // call protected implementation.
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Maps a chuck to the stock it holds: LeftChuck gives LeftStock and RightChuck gives
        /// RightStock. For any other component it returns false and leaves stockComp unchanged.
        /// </summary>
        public static bool GetStockAtChuck(LatheComponents chuckComp, ref LatheComponents stockComp)
        {
            switch (chuckComp)
            {
                case LatheComponents.LeftChuck:
                    stockComp = LatheComponents.LeftStock;
                    return true;

                case LatheComponents.RightChuck:
                    stockComp = LatheComponents.RightStock;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Adding the same component twice overwrites its map entry but keeps both nodes in the
        /// bag. Items can then hold more nodes than the maps have entries, and Dispose disposes
        /// both nodes.
        /// </summary>
        public void AddFixture(LatheComponents type, Meshf mesh)
        {
            lock (instanceLock)
            {
                itemMap.Add(KinematicNode.CreateFixture(type, mesh));
                fixtures[type] = mesh;
            }
        }

        public void AddStock(LatheComponents type, Meshf mesh)
        {
            lock (instanceLock)
            {
                itemMap.Add(KinematicNode.CreateStock(type, mesh));
                stocks[type] = mesh;
            }
        }

        public void AddWorkpiece(LatheComponents type, Meshf mesh)
        {
            lock (instanceLock)
            {
                itemMap.Add(KinematicNode.CreateWorkpiece(type, mesh));
                workpieces[type] = mesh;
            }
        }

        /// <summary>
        /// Exposes the bag itself. Enumerating a ConcurrentBag works on a snapshot, so callers can
        /// read it while another thread adds.
        /// </summary>
        public IReadOnlyCollection<KinematicNode> Items => itemMap;

        public IReadOnlyDictionary<LatheComponents, Meshf> Fixtures => fixtures;

        public IReadOnlyDictionary<LatheComponents, Meshf> Stocks => stocks;

        public IReadOnlyDictionary<LatheComponents, Meshf> Workpieces => workpieces;

        /// <summary>
        /// Unlike the other maps, this one is exposed writable, so callers fill it directly;
        /// Dispose only clears it.
        /// </summary>
        public IDictionary<int, ToolWithMetaData> Tools { get; private set; }

        #region Members

        private readonly object instanceLock = new object();

        // map of components
        private readonly ConcurrentBag<KinematicNode> itemMap;

        // fixture components
        private readonly ConcurrentDictionary<LatheComponents, Meshf> fixtures;

        // stock components
        private readonly ConcurrentDictionary<LatheComponents, Meshf> stocks;

        // workpieces
        private readonly ConcurrentDictionary<LatheComponents, Meshf> workpieces;

        #endregion
    }
}
