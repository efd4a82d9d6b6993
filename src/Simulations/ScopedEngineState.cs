using System;
using System.Linq;
using MeldeRix.CNCSim;
using MeldeRix.Simulations.Caching;
using MeldeRix.Util;
using SimulatorOptions = MeldeRix.Simulations.Caching.SimulatorOptions;
using SafetyDistances = MeldeRix.Simulations.Caching.SafetyDistances;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// Manages the state of the simulation engine and restores original settings upon disposal.
    /// This class implements the IDisposable pattern to ensure proper cleanup and restoration of engine properties.
    /// </summary>
    public class ScopedEngineState : IDisposable
    {
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the ScopedEngineState class.
        /// </summary>
        /// <param name="simulator">The simulator instance whose settings will be managed.</param>
        /// <param name="options">The simulator options that control various engine settings.</param>
        public ScopedEngineState(Simulator simulator, SimulatorOptions options)
        {
            // No setting is read here; each original is captured on its first assignment, so
            // settings never assigned in this scope are never written back on disposal.
            IsCollisionCheckingEnabled =
                new CachedValue<SimulatorOptions, bool>(options, x => x.IsCollisionCheckingEnabled,
                    (x, value) => x.IsCollisionCheckingEnabled = value);
            IsCuttingEnabled = new CachedValue<SimulatorOptions, bool>(options, x => x.IsCuttingEnabled,
                (x, value) => x.IsCuttingEnabled = value);
            SynchronizeVisualAxis = new CachedValue<SimulatorOptions, bool>(options, x => x.SynchronizeVisualAxis,
                (x, value) => x.SynchronizeVisualAxis = value);
            AdditiveEnabled = new CachedValue<SimulatorOptions, bool>(options, x => x.AdditiveEnabled,
                (x, value) => x.AdditiveEnabled = value);
            IsSafetyDistanceCheckFluteStockEnabled =
                new CachedValue<SimulatorOptions, bool>(options, x => x.IsSafetyDistanceCheckFluteStockEnabled,
                    (x, value) => x.IsSafetyDistanceCheckFluteStockEnabled = value);
            IsSafetyDistanceCheckShaftStockEnabled =
                new CachedValue<SimulatorOptions, bool>(options, x => x.IsSafetyDistanceCheckShaftStockEnabled,
                    (x, value) => x.IsSafetyDistanceCheckShaftStockEnabled = value);
            IsSafetyDistanceCheckArborStockEnabled =
                new CachedValue<SimulatorOptions, bool>(options, x => x.IsSafetyDistanceCheckArborStockEnabled,
                    (x, value) => x.IsSafetyDistanceCheckArborStockEnabled = value);
            IsSafetyDistanceCheckHolderStockEnabled =
                new CachedValue<SimulatorOptions, bool>(options, x => x.IsSafetyDistanceCheckHolderStockEnabled,
                    (x, value) => x.IsSafetyDistanceCheckHolderStockEnabled = value);
            MaxMoveLength = new CachedValue<SimulatorOptions, float>(options, x => x.MaxMoveLength,
                (x, value) => x.MaxMoveLength = value);
            MaxMoveAngle = new CachedValue<SimulatorOptions, float>(options, x => x.MaxMoveAngle,
                (x, value) => x.MaxMoveAngle = value);
            StopOnCollision = new CachedValue<SimulatorOptions, bool>(options, x => x.StopOnCollision,
                (x, value) => x.StopOnCollision = value);
            // The getter builds a new list with ToList, so a snapshot is not affected by later
            // changes to the simulator's pairs. Editing the list returned by Value does not change
            // the simulator; only assigning Value does.
            CollisionPairs =
                new CachedValue<Simulator, System.Collections.Generic.List<NodePair>>(simulator,
                    x => x.GetCollisionPairs().ToList(), (x, value) =>
                    {
                        // Restoring clears first and then re-adds every pair, so the simulator
                        // ends with exactly the snapshot's pairs, in the snapshot's order.
                        x.ClearCollisionPairs();
                        foreach (var pair in value)
                        {
                            x.AddCollisionGroups(pair);
                        }
                    });
            DefaultSafetyDistances = new CachedValue<SimulatorOptions, SafetyDistances>(options, x => x.DefaultSafetyDistances,
                (x, value) => x.DefaultSafetyDistances = value);
        }

        /// <summary>
        /// Represents a cached value that can be stored and restored.
        /// </summary>
        /// <typeparam name="TOwner">Type of the owner object.</typeparam>
        /// <typeparam name="TValue">Type of the cached value.</typeparam>
        public class CachedValue<TOwner, TValue>
        {
            private readonly TOwner owner;
            /// <summary>
            /// Stays empty until the first set, which separates "never changed" from a stored false
            /// or 0.
            /// </summary>
            private Optional<TValue> initialValue;
            private readonly Func<TOwner, TValue> getter;
            private readonly Action<TOwner, TValue> setter;

            /// <summary>
            /// Initializes a new instance of the CachedValue class.
            /// </summary>
            /// <param name="owner">The owner object to which this cached value belongs.</param>
            /// <param name="getter">Function to get the current value from the owner.</param>
            /// <param name="setter">Action to set a new value to the owner.</param>
            public CachedValue(TOwner owner, Func<TOwner, TValue> getter, Action<TOwner, TValue> setter)
            {
                this.owner = owner;
                this.getter = getter;
                this.setter = setter;
            }

            /// <summary>
            /// Gets or sets the cached value. On the first set, the setter stores the owner's current value before updating the owner's value.
            /// </summary>
            public TValue Value
            {
                // Reads the owner's current value, not the snapshot.
                get => getter(owner);
                set
                {
                    // Only the first set records the original. For example, MaxMoveLength 5 set to
                    // 2 and then to 1 restores to 5, not 2.
                    if (!initialValue.HasValue) initialValue = getter(owner);
                    setter(owner, value);
                }
            }

            /// <summary>
            /// Restores the owner's value to the initial value that was stored when the first value was set.
            /// </summary>
            public void Restore() => initialValue.Match(x => setter(owner, x)); //restore the initial value
        }

        #pragma warning disable CA1051
        /// <summary>
        /// Gets the cached value for collision checking enabled state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> IsCollisionCheckingEnabled { get; }
        /// <summary>
        /// Gets the cached value for cutting enabled state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> IsCuttingEnabled { get; }
        /// <summary>
        /// Gets the cached value for visual axis synchronization state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> SynchronizeVisualAxis { get; }
        /// <summary>
        /// Gets the cached value for additive enabled state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> AdditiveEnabled { get; }
        /// <summary>
        /// Gets the cached value for safety distance check flute stock enabled state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> IsSafetyDistanceCheckFluteStockEnabled { get; }
        /// <summary>
        /// Gets the cached value for safety distance check shaft stock enabled state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> IsSafetyDistanceCheckShaftStockEnabled { get; }
        /// <summary>
        /// Gets the cached value for safety distance check arbor stock enabled state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> IsSafetyDistanceCheckArborStockEnabled { get; }
        /// <summary>
        /// Gets the cached value for safety distance check holder stock enabled state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> IsSafetyDistanceCheckHolderStockEnabled { get; }
        /// <summary>
        /// Gets the cached value for maximum move length.
        /// </summary>
        public CachedValue<SimulatorOptions, float> MaxMoveLength { get; }
        /// <summary>
        /// Gets the cached value for maximum move angle.
        /// </summary>
        public CachedValue<SimulatorOptions, float> MaxMoveAngle { get; }
        /// <summary>
        /// Gets the cached value for stop on collision state.
        /// </summary>
        public CachedValue<SimulatorOptions, bool> StopOnCollision { get; }
        /// <summary>
        /// Gets the cached value for collision pairs list.
        /// </summary>
        public CachedValue<Simulator, System.Collections.Generic.List<NodePair>> CollisionPairs { get; }
        /// <summary>
        /// Gets the cached value for default safety distances.
        /// </summary>
        public CachedValue<SimulatorOptions, SafetyDistances> DefaultSafetyDistances { get; }
        #pragma warning restore CA1051

        /// <summary>
        /// With disposing false nothing is restored, and the instance is still marked disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // A repeated Dispose returns here, so originals are written back only once.
            if (disposed) return;

            if (disposing)
            {
                // If any Restore throws, the later ones are skipped and disposed stays false, so a
                // retry restores everything again from the start.
                IsCollisionCheckingEnabled.Restore();
                IsCuttingEnabled.Restore();
                SynchronizeVisualAxis.Restore();
                AdditiveEnabled.Restore();
                IsSafetyDistanceCheckFluteStockEnabled.Restore();
                IsSafetyDistanceCheckShaftStockEnabled.Restore();
                IsSafetyDistanceCheckArborStockEnabled.Restore();
                IsSafetyDistanceCheckHolderStockEnabled.Restore();
                StopOnCollision.Restore();
                MaxMoveLength.Restore();
                MaxMoveAngle.Restore();
                CollisionPairs.Restore();
                DefaultSafetyDistances.Restore();
            }

            disposed = true;
        }

        /// <summary>
        /// Disposes the ScopedEngineState instance and restores all cached values to their original state.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
