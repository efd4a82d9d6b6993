// Stand-in for the maker's machine-simulation engine (CNCSim): plain stand-in written from the project's calls.
// Engine options: kept and handed back; the stand-in simulates no cutting or collision search with them.
using System;
using System.Collections.Generic;

namespace MeldeRix.CNCSim
{
    public enum GpuMode
    {
        Off,
        BruteForce,
        BruteForce_And_AlgorithmRefinement,
    }

    public enum ReflectionMode
    {
        SelfColored,
    }

    public enum IncrementalChunkDetectionMode
    {
        OneChunk,
    }

    public enum EventLogLevel
    {
    }

    /// <summary>Safety distances kept around collision pairs; an empty one keeps none.</summary>
    public class SafetyDistances
    {
        private readonly float? distance;

        public SafetyDistances(float distance)
        {
            this.distance = distance;
        }

        private SafetyDistances()
        {
        }

        public static SafetyDistances CreateEmpty()
        {
            return new SafetyDistances();
        }

        public bool IsEmpty => !distance.HasValue;
    }

    /// <summary>Options of a simulator.</summary>
    public class SimulatorOptions
    {
        private readonly Dictionary<ToolPartType, float> toolStockSafetyDistances = new Dictionary<ToolPartType, float>();

        public SafetyDistances DefaultSafetyDistances { get; set; } = SafetyDistances.CreateEmpty();

        /// <summary>Longest linear step of one move.</summary>
        public float MaxMoveLength { get; set; } = 1f;

        /// <summary>Largest rotary step of one move, in degrees.</summary>
        public float MaxMoveAngle { get; set; } = 1f;

        public bool IsCollisionCheckingEnabled { get; set; } = true;

        public bool IsCuttingEnabled { get; set; } = true;

        public bool StopOnCollision { get; set; }

        public bool SynchronizeVisualAxis { get; set; } = true;

        public bool IsAdditiveEnabled { get; set; }

        public bool IsSafetyDistanceCheckFluteStockEnabled { get; set; }

        public bool IsSafetyDistanceCheckShaftStockEnabled { get; set; }

        public bool IsSafetyDistanceCheckArborStockEnabled { get; set; }

        public bool IsSafetyDistanceCheckHolderStockEnabled { get; set; }

        public IncrementalChunkDetectionMode IncrementalChunkDetectionMode { get; set; }

        public int TriangulationInterval { get; set; }

        public bool IgnoreWorkpieceXMLNodes { get; set; }

        public ReflectionMode ReflectionTextureMode { get; set; }

        public bool CutDuringRapidMove { get; set; }

        public bool AutomaticAsynchronousTriangulation { get; set; }

        public bool KeepUnclampedEmptyStockNodes { get; set; }

        public TimeSpan SpindleModeChangeMinimumAnimationTime { get; set; }

        public int ThreadCountLimit { get; set; }

        public TimeSpan StockMeshQualityRefreshDelay { get; set; }

        public int StockMeshQualityDuringSimulation { get; set; }

        public GpuMode GpuMode { get; set; }

        /// <summary>Switches the tool-stock safety distance check for every tool part the flags name.</summary>
        public void SetSafetyDistanceCheckToolStockEnabled(bool isEnabled, ToolPartType toolPart)
        {
            if ((toolPart & ToolPartType.Flute) != 0)
            {
                IsSafetyDistanceCheckFluteStockEnabled = isEnabled;
            }
            if ((toolPart & ToolPartType.Shaft) != 0)
            {
                IsSafetyDistanceCheckShaftStockEnabled = isEnabled;
            }
            if ((toolPart & ToolPartType.Arbor) != 0)
            {
                IsSafetyDistanceCheckArborStockEnabled = isEnabled;
            }
            if ((toolPart & ToolPartType.Holder) != 0)
            {
                IsSafetyDistanceCheckHolderStockEnabled = isEnabled;
            }
        }

        /// <summary>Sets the tool-stock safety distance for every tool part the flags name.</summary>
        public void SetSafetyDistanceCheckToolStock(float distance, ToolPartType toolPart)
        {
            foreach (ToolPartType part in new[] { ToolPartType.Flute, ToolPartType.Shaft, ToolPartType.Arbor, ToolPartType.Holder })
            {
                if ((toolPart & part) != 0)
                {
                    toolStockSafetyDistances[part] = distance;
                }
            }
        }
    }
}
