/*
 * Wraps one lathe component's mesh as a node tagged as stock, workpiece or fixture. Nodes are
 * built only through the three static factories, and each factory sets exactly one role flag, so
 * MachinePart always resolves to a single role. Disposing a node disposes its mesh, so the node
 * takes ownership of the mesh it is given.
 */
using MeldeRix.Util;
using System;

namespace MeldeRix
{
    public class KinematicNode : IDisposable
    {
        // to detect redundant calls
        private bool disposed = false;

        /// <summary>
        /// Private so that every node comes from a factory and carries one role flag.
        /// </summary>
        private KinematicNode(LatheComponents component, Meshf mesh)
        {
            // get string representation
            Id = Enum.GetName(typeof(LatheComponents), component);

            Comp = component;
            Mesh = mesh;
        }

        //======== Destructor ========
        ~KinematicNode()
        {
            Dispose(false);
        }

        /// <summary>
        /// The mesh is released only on the disposing path; a call from the finalizer merely marks
        /// the node disposed.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // clear all managed resources
                    Mesh?.Dispose();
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

        public static KinematicNode CreateStock(LatheComponents component, Meshf mesh)
            => new KinematicNode(component, mesh) { IsStock = true };

        public static KinematicNode CreateWorkpiece(LatheComponents component, Meshf mesh)
            => new KinematicNode(component, mesh) { IsWorkpiece = true };

        public static KinematicNode CreateFixture(LatheComponents component, Meshf mesh)
            => new KinematicNode(component, mesh) { IsFixture = true };

        public string Id { get; }

        public LatheComponents Comp { get; }

        public Meshf Mesh { get; }

        public bool IsStock { get; private set; }

        public bool IsWorkpiece { get; private set; }

        public bool IsFixture { get; private set; }

        public MachinePart MachinePart => IsStock ? MachinePart.Stock : (IsWorkpiece ? MachinePart.Workpiece : MachinePart.Fixture);
    }
}
