using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.CNCSim;
using MeldeRix.Exceptions;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Caches machine nodes by name and drops entries when the simulator disposes a node.
    /// </summary>
    public class NodeCache : IDisposable
    {
        private readonly Simulator simulator;
        private readonly DualDictionary<string, MachineItemNode> idCache = new DualDictionary<string, MachineItemNode>();
        private bool disposed;

        public NodeCache(Simulator simulator)
        {
            this.simulator = simulator;
            // Subscribing ties the cache to the simulator's event; Dispose does not unsubscribe.
            simulator.NodeDisposing += Simulator_NodeDisposing;
        }
        
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // free managed resources
                    idCache.Values1.DisposeAll();

                    idCache.Clear();
                }
                
                disposed = true;
            }
        }     
        
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }

        //Converts the axis values into axis value pairs containing the axis node and its value. This method can throw an OperationCanceledException.
        public AxisValuePair[] ConvertAxisValuesCancelOperation(IEnumerable<AxisValue> axisValues)
        {
            try
            {
                return axisValues.Select(x => this.ConvertAxisValue(x)).ToArray();
            }
            catch (NodeNotFoundException) //throwing this exception indicates a bug, however in this case it's better to do a controlled cancellation instead of an exception (since this can happen within async calls)
            {
                throw new OperationCanceledException();
            }
        }

        //Converts the axis values into axis value pairs containing the axis node and its value.
        public AxisValuePair[] ConvertAxisValues(IEnumerable<AxisValue> axisValues)
        {
            return axisValues.Select(x => this.ConvertAxisValue(x)).ToArray();
        }

        //Converts the axis values into axis value pairs containing the axis node and its value.
        public AxisValuePair ConvertAxisValue(AxisValue axisValue)
        {
            var axis = this.GetAxisByName(axisValue.Name);
            // Throws NodeNotFoundException when the name is not found, since the default throws.
            return new AxisValuePair(axis.Id, axisValue.Value);
        }

        //Gets the current axis values for the requested axis name.
        public AxisValuePair[] GetCurrentAxisValues(IEnumerable<string> axisNames)
        {
            return axisNames.Select(x =>
            {
                var axis = this.GetAxisByName(x);
                // Reads the axis's current value at call time, not a value stored in the cache.
                return new AxisValuePair(axis.Id, axis.Value);
            }).ToArray();
        }

        //Returns the node with the given Name.
        //throws NodeNotFoundException
        private MachineItemNode GetNodeByName(string name, bool checkForChangedName, bool throwExceptionIfNotFound = true)
        {
            MachineItemNode node;
            // A cached entry is used again only while its handle is valid and it is attached to
            // the simulator.
            if (!idCache.TryGetValue(name, out node) || // not in cache
                !node.IsValidHandle || !node.IsAttachedToSimulator || // or no longer valid
                (checkForChangedName && node.Name != name))  // or name changed 
            {
                node = null;
                foreach (var candidate in simulator.GetNodesByName(name))
                {
                    // Detached nodes with the same name are ignored; two attached ones make the
                    // name ambiguous.
                    if (candidate.IsAttachedToSimulator)
                    {
                        if (node == null)
                        {
                            node = candidate;
                        }
                        else
                        {
                            throw new InvalidOperationException($"Multiple nodes found with name \"{name}\".");
                        }
                    }
                }

                if (throwExceptionIfNotFound && node == null)
                {
                    throw new NodeNotFoundException(name, null);
                }

                // A failed lookup is not cached, so the next call searches again; null is returned
                // only when throwing is off.
                if (node != null)
                {
                    idCache[name] = node;
                }
            }
            
            return node;
        }
        
        /// <summary>
        /// Gets the node with the given Name.
        /// </summary>
        /// <param name="name">The name of the node to find.</param>
        /// <returns>the node with the given Name.</returns>
        /// <exception cref="NodeNotFoundException"></exception>
        public MachineItemNode GetNodeByName(string name)
        {
            return GetNodeByName(name, true);
        }

        /// <summary>
        /// Gets the axis with the given Name.
        /// </summary>
        /// <param name="name">The name of the axis to find.</param>
        /// <param name="throwExceptionIfNotFound">
        /// Whether to throw an exception if the axis is not found.
        /// </param>
        /// <returns>the axis with the given Name or null if not found and <paramref name="throwExceptionIfNotFound"/> is false.</returns>
        /// <exception cref="NodeNotFoundException"></exception>
        public AxisNode GetAxisByName(string name, bool throwExceptionIfNotFound = true)
        {
            // The cast throws InvalidCastException if the name belongs to a node that is not an
            // axis.
            return (AxisNode)GetNodeByName(name, checkForChangedName: false, throwExceptionIfNotFound);
        }

        /// <summary>
        /// Gets the axis of the given type with the given Name; throws if it is missing or of
        /// another type.
        /// </summary>
        public T GetAxisByName<T>(string name) where T : AxisNode
        {
            return (T)GetAxisByName(name, true);
        }

        public void Preload()
        {
            // Later nodes with the same name overwrite earlier ones, so only the last one is kept.
            var all = simulator.GetAllNodes();
            foreach (var node in all)
            {
                idCache[node.Name] = node;
            }
        }
        
        /// <summary>
        /// Handles the simulator's NodeDisposing event by removing the disposed node from the cache.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Simulator event argument</param>
        private void Simulator_NodeDisposing(object sender, SimulatorEventArgs e)
        {
            // there can be target nodes which are attached or detached, but the target remains intact as native, so need to remove based on the id
            // DualDictionary removes also the value based on the key
            idCache.Remove(simulator.GetNodeById(e.NodeId));
        }
    }
}
