/*
 * Wrap the CNCSim channel options, safety distances and simulator options. Each wrapper reads the
 * simulator's values once at construction and forwards later changes to it. Properties with a
 * backing field compare against the cached value and skip the write when it is unchanged, so
 * repeated assignments never reach the simulator. Their getters return the cached value, so
 * changes made directly on the simulator after construction are not seen through them. Write-only
 * properties forward every assignment without caching.
 */
using System;
using System.Xml.Serialization;
using MeldeRix.CNCSim;
using MeldeRix.Simulations.Caching;
using MeldeRix.Util;

namespace MeldeRix.Simulations.Caching
{
    /// <summary>
    /// Mirrors one channel setting, RapidMode, of a CNCSim simulator.
    /// </summary>
    public class ChannelOptions
    {
        private readonly MeldeRix.CNCSim.Simulator simulator;
        private readonly MeldeRix.CNCSim.ChannelOptions channelOptions;

        /// <summary>
        /// GetChannelOptions is called twice: once to cache RapidMode and once to keep the options
        /// object that the RapidMode setter edits and hands back.
        /// </summary>
        public ChannelOptions(MeldeRix.CNCSim.Simulator simulator)
        {
            this.simulator = simulator;
            this.rapidMode = simulator.GetChannelOptions().RapidMode;
            this.channelOptions = simulator.GetChannelOptions();
        }

        private bool rapidMode;
        public bool RapidMode
        {
            get { return this.rapidMode; }
            // A real change is written into the kept options object, which is then passed back to
            // the simulator through SetChannelOptions. An equal value returns early and makes no
            // call.
            set
            {
                if (this.rapidMode == value)
                {
                    return;
                }
                this.rapidMode = value;
                this.channelOptions.RapidMode = value;
                this.simulator.SetChannelOptions(this.channelOptions);
            }
        }
    }

    /// <summary>
    /// Wraps CNCSim safety distances. IsEmpty is read once at construction and has only a private
    /// setter.
    /// </summary>
    public class SafetyDistances
    {
        private readonly MeldeRix.CNCSim.SafetyDistances safetyDistances;

        public SafetyDistances(MeldeRix.CNCSim.SafetyDistances safetyDistances)
        {
            this.safetyDistances = safetyDistances;
            IsEmpty = safetyDistances.IsEmpty;
        }

        public bool IsEmpty { get; private set; }

        /// <summary>
        /// Lets the wrapper be used wherever the CNCSim type is expected, as in the
        /// DefaultSafetyDistances setter. A null wrapper throws NullReferenceException here.
        /// </summary>
        public static implicit operator MeldeRix.CNCSim.SafetyDistances(SafetyDistances value)
        {
            return value.safetyDistances;
        }
    }

    /// <summary>
    /// Cached, change-checked view over simulator.Options, plus several write-only pass-through
    /// settings.
    /// </summary>
    public class SimulatorOptions
    {
        private readonly MeldeRix.CNCSim.SimulatorOptions options;

        /// <summary>
        /// Takes a snapshot of each mirrored option so the getters and change checks below start
        /// from the simulator's values.
        /// </summary>
        public SimulatorOptions(MeldeRix.CNCSim.Simulator simulator)
        {
            this.options = simulator.Options;
            this.defaultSafetyDistances = new SafetyDistances(this.options.DefaultSafetyDistances);
            this.maxMoveLength = this.options.MaxMoveLength;
            this.maxMoveAngle = this.options.MaxMoveAngle;
            this.isCollisionCheckingEnabled = this.options.IsCollisionCheckingEnabled;
            this.isCuttingEnabled = this.options.IsCuttingEnabled;
            this.stopOnCollision = this.options.StopOnCollision;
            this.synchronizeVisualAxis = this.options.SynchronizeVisualAxis;
            this.additiveEnabled = this.options.IsAdditiveEnabled;
            this.isSafetyDistanceCheckFluteStockEnabled = this.options.IsSafetyDistanceCheckFluteStockEnabled;
            this.isSafetyDistanceCheckShaftStockEnabled = this.options.IsSafetyDistanceCheckShaftStockEnabled;
            this.isSafetyDistanceCheckArborStockEnabled = this.options.IsSafetyDistanceCheckArborStockEnabled;
            this.isSafetyDistanceCheckHolderStockEnabled = this.options.IsSafetyDistanceCheckHolderStockEnabled;
        }
        /// <summary>
        /// Write-only pass-throughs have no getter and no cache; each assignment goes straight to
        /// the options, even if the value is unchanged.
        /// </summary>
        public IncrementalChunkDetectionMode IncrementalChunkDetectionMode { set { this.options.IncrementalChunkDetectionMode = value; } }

        public int TriangulationInterval { set { this.options.TriangulationInterval = value; } }
        public bool IgnoreWorkpieceXMLNodes { set { this.options.IgnoreWorkpieceXMLNodes = value; } }
        public ReflectionMode ReflectionTextureMode { set { this.options.ReflectionTextureMode = value; } }
        public bool CutDuringRapidMove { set { this.options.CutDuringRapidMove = value; } }
        public bool AutomaticAsynchronousTriangulation { set { this.options.AutomaticAsynchronousTriangulation = value; } }

        public bool KeepUnclampedEmptyStockNodes { set { this.options.KeepUnclampedEmptyStockNodes = value; } }

        public TimeSpan SpindleModeChangeMinimumAnimationTime { set { this.options.SpindleModeChangeMinimumAnimationTime = value; } }

        public int ThreadCountLimit { set { this.options.ThreadCountLimit = value; } }

        public System.TimeSpan StockMeshQualityRefreshDelay { set { this.options.StockMeshQualityRefreshDelay = value; } }

        public int StockMeshQualityDuringSimulation { set { this.options.StockMeshQualityDuringSimulation = value; } }

        /// <summary>
        /// Which of the four per-part flags changes depends on toolPart, so all four are read back
        /// afterwards to keep the cached values in sync.
        /// </summary>
        public void SetSafetyDistanceCheckToolStockEnabled(bool isEnabled, ToolPartType toolPart)
        {
            this.options.SetSafetyDistanceCheckToolStockEnabled(isEnabled, toolPart);
            this.isSafetyDistanceCheckArborStockEnabled = this.options.IsSafetyDistanceCheckArborStockEnabled;
            this.isSafetyDistanceCheckFluteStockEnabled = this.options.IsSafetyDistanceCheckFluteStockEnabled;
            this.isSafetyDistanceCheckHolderStockEnabled = this.options.IsSafetyDistanceCheckHolderStockEnabled;
            this.isSafetyDistanceCheckShaftStockEnabled = this.options.IsSafetyDistanceCheckShaftStockEnabled;
        }

        /// <summary>
        /// The distance is forwarded only and is not cached here.
        /// </summary>
        public void SetSafetyDistanceCheckToolStock(float distance, ToolPartType toolPart)
        {
            this.options.SetSafetyDistanceCheckToolStock(distance, toolPart);
        }

        public void SetGPUMode(GpuMode value)
        {
            this.options.GpuMode = value;
        }

        private SafetyDistances defaultSafetyDistances;
        public SafetyDistances DefaultSafetyDistances
        {
            get { return this.defaultSafetyDistances; }
            // SafetyDistances defines no equality operator, so == compares references. A new
            // wrapper around equal data still counts as a change and is forwarded through the
            // implicit conversion.
            set
            {
                if (this.defaultSafetyDistances == value)
                {
                    return;
                }
                this.defaultSafetyDistances = value;
                this.options.DefaultSafetyDistances = value;
            }
        }

        private float maxMoveLength;
        public float MaxMoveLength
        {
            get { return this.maxMoveLength; }
            // Exact float comparison: setting 0.5 twice forwards only the first; 0.5 followed by
            // 0.50001 forwards both.
            set
            {
                if (this.maxMoveLength == value)
                {
                    return;
                }
                this.maxMoveLength = value;
                this.options.MaxMoveLength = value;
            }
        }

        private float maxMoveAngle;
        public float MaxMoveAngle
        {
            get { return this.maxMoveAngle; }
            set
            {
                if (this.maxMoveAngle == value)
                {
                    return;
                }
                this.maxMoveAngle = value;
                this.options.MaxMoveAngle = value;
            }
        }

        private bool isCollisionCheckingEnabled;
        public bool IsCollisionCheckingEnabled
        {
            get { return this.isCollisionCheckingEnabled; }
            set
            {
                if (this.isCollisionCheckingEnabled == value)
                {
                    return;
                }
                this.isCollisionCheckingEnabled = value;
                this.options.IsCollisionCheckingEnabled = value;
            }
        }

        private bool isCuttingEnabled;
        public bool IsCuttingEnabled
        {
            get { return this.isCuttingEnabled; }
            set
            {
                if (this.isCuttingEnabled == value)
                {
                    return;
                }
                this.isCuttingEnabled = value;
                this.options.IsCuttingEnabled = value;
            }
        }

        private bool stopOnCollision;
        public bool StopOnCollision
        {
            get { return this.stopOnCollision; }
            set
            {
                if (this.stopOnCollision == value)
                {
                    return;
                }
                this.stopOnCollision = value;
                this.options.StopOnCollision = value;
            }
        }

        private bool synchronizeVisualAxis;
        public bool SynchronizeVisualAxis
        {
            get { return this.synchronizeVisualAxis; }
            set
            {
                if (this.synchronizeVisualAxis == value)
                {
                    return;
                }
                this.synchronizeVisualAxis = value;
                this.options.SynchronizeVisualAxis = value;
            }
        }

        private bool additiveEnabled;
        /// <summary>
        /// The public name differs from the simulator's: the value goes to
        /// options.IsAdditiveEnabled.
        /// </summary>
        public bool AdditiveEnabled
        {
            get { return this.additiveEnabled; }
            set
            {
                if (this.additiveEnabled == value)
                {
                    return;
                }
                this.additiveEnabled = value;
                this.options.IsAdditiveEnabled = value;
            }
        }

        private bool isSafetyDistanceCheckFluteStockEnabled;
        /// <summary>
        /// This and the next three flags are also refreshed by
        /// SetSafetyDistanceCheckToolStockEnabled, so that method and these setters agree.
        /// </summary>
        public bool IsSafetyDistanceCheckFluteStockEnabled
        {
            get { return this.isSafetyDistanceCheckFluteStockEnabled; }
            set
            {
                if (this.isSafetyDistanceCheckFluteStockEnabled == value)
                {
                    return;
                }
                this.isSafetyDistanceCheckFluteStockEnabled = value;
                this.options.IsSafetyDistanceCheckFluteStockEnabled = value;
            }
        }

        private bool isSafetyDistanceCheckShaftStockEnabled;
        public bool IsSafetyDistanceCheckShaftStockEnabled
        {
            get { return this.isSafetyDistanceCheckShaftStockEnabled; }
            set
            {
                if (this.isSafetyDistanceCheckShaftStockEnabled == value)
                {
                    return;
                }
                this.isSafetyDistanceCheckShaftStockEnabled = value;
                this.options.IsSafetyDistanceCheckShaftStockEnabled = value;
            }
        }

        private bool isSafetyDistanceCheckArborStockEnabled;
        public bool IsSafetyDistanceCheckArborStockEnabled
        {
            get { return this.isSafetyDistanceCheckArborStockEnabled; }
            set
            {
                if (this.isSafetyDistanceCheckArborStockEnabled == value)
                {
                    return;
                }
                this.isSafetyDistanceCheckArborStockEnabled = value;
                this.options.IsSafetyDistanceCheckArborStockEnabled = value;
            }
        }

        private bool isSafetyDistanceCheckHolderStockEnabled;
        public bool IsSafetyDistanceCheckHolderStockEnabled
        {
            get { return this.isSafetyDistanceCheckHolderStockEnabled; }
            set
            {
                if (this.isSafetyDistanceCheckHolderStockEnabled == value)
                {
                    return;
                }
                this.isSafetyDistanceCheckHolderStockEnabled = value;
                this.options.IsSafetyDistanceCheckHolderStockEnabled = value;
            }
        }
    }
}
