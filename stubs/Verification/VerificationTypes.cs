// Stand-in for the maker's material-removal (verification) engine: results, settings, event arguments and small value types, plain stand-in written from the project's calls.
using System;
using System.Collections.Generic;
using MeldeRix.ExperimentalMoves;

namespace MeldeRix
{
    /// <summary>Outcome of one buffered cut, in the order the cuts were buffered.</summary>
    public class BufferedResult
    {
        public BufferedResult(float moveId, VerificationResult result, bool materialRemoved)
        {
            MoveId = moveId;
            Result = result;
            MaterialRemoved = materialRemoved;
        }

        public float MoveId { get; }
        public VerificationResult Result { get; }
        public bool MaterialRemoved { get; }
    }

    /// <summary>One gouge or excess area of the stock compared with the target.</summary>
    public class GougeReport
    {
    }

    /// <summary>A region the engine refines, with its refinement factor and step.</summary>
    public class RefineBox
    {
        public RefineBox(BoundingBoxf box, float factor, float step)
        {
            Box = box;
            Factor = factor;
            Step = step;
        }

        public BoundingBoxf Box { get; }
        public float Factor { get; }
        public float Step { get; }
    }

    /// <summary>Edge display of the stock triangulation.</summary>
    public struct RenderOptions
    {
        public bool ShowEdges { get; set; }
        public bool ShowColorEdges { get; set; }
    }

    /// <summary>How collisions are coloured on the stock.</summary>
    public struct CollisionColorMode
    {
        public bool MarkCollidingToolElementOnly { get; set; }
    }

    /// <summary>Switches for engine features still under trial; read, changed and written back.</summary>
    public struct VerifierExperimentalSettings
    {
        public bool FastMeshDecimation { get; set; }
        public bool FreeMemoryOnToolChange { get; set; }
    }

    /// <summary>What one part of the cutting tool does to the stock.</summary>
    public class VerifierToolElementBehavior
    {
        public bool IsCollisionChecked { get; set; }
        public bool IsSafetyDistanceChecked { get; set; }
        public bool RemovesMaterial { get; set; }
    }

    /// <summary>Behaviour of the tool parts in a cut.</summary>
    public class VerifierToolBehavior
    {
        public VerifierToolElementBehavior Holder { get; set; } = new VerifierToolElementBehavior();
    }

    /// <summary>A threading move with spindle angles in radians; the stand-in keeps where it ends.</summary>
    public class VerifierThreadMove
    {
        public VerifierThreadMove(Frame startFrame, Frame endFrame, float startSpindleAngle, float endSpindleAngle, bool trueHelix)
        {
            EndFrame = endFrame;
        }

        public Frame EndFrame { get; }
    }

    /// <summary>A chunk of the stock touching a collision mesh.</summary>
    public class CollidingMeshReport
    {
        public CollidingMeshReport(int meshId, int chunkId)
        {
            MeshId = meshId;
            ChunkId = chunkId;
        }

        public int MeshId { get; }
        public int ChunkId { get; }
    }

    /// <summary>Colour breakpoints of one draw mode: each value with its RGB colour in 0..1.</summary>
    public class ColorScheme
    {
        private readonly List<Tuple<float, float, float, float>> entries = new List<Tuple<float, float, float, float>>();

        public void Clear()
        {
            entries.Clear();
        }

        public void Add(float value, float r, float g, float b)
        {
            entries.Add(Tuple.Create(value, r, g, b));
        }

        internal bool IsEmpty => entries.Count == 0;

        internal float Min
        {
            get
            {
                float min = float.MaxValue;
                foreach (var e in entries)
                {
                    min = System.Math.Min(min, e.Item1);
                }
                return min;
            }
        }

        internal float Max
        {
            get
            {
                float max = float.MinValue;
                foreach (var e in entries)
                {
                    max = System.Math.Max(max, e.Item1);
                }
                return max;
            }
        }
    }

    /// <summary>Methods of the engine still under trial.</summary>
    public class VerifierExperimentalMethods
    {
        private readonly Verification owner;

        internal VerifierExperimentalMethods(Verification owner)
        {
            this.owner = owner;
        }

        /// <summary>Buffers each move with its own move id and rapid flag; the list is copied.</summary>
        public void BufferLinearMoves(List<LinearMove> moves)
        {
            foreach (LinearMove move in moves)
            {
                owner.BufferLinearMove(move);
            }
        }
    }

    public class RefineRedrawNeededEventArgs : EventArgs
    {
    }

    public class VerifierRefineStartedEventArgs : EventArgs
    {
        public VerifierRefineStartedEventArgs(bool manual)
        {
            Manual = manual;
        }

        public bool Manual { get; }
    }

    public class VerifierRefineProgressEventArgs : EventArgs
    {
        public VerifierRefineProgressEventArgs(float common)
        {
            Common = common;
        }

        /// <summary>Progress of the whole refine pass, 0..1.</summary>
        public float Common { get; }
    }

    public class VerifierRefineCompletedEventArgs : EventArgs
    {
    }

    public class VerifierRefineAbortedEventArgs : EventArgs
    {
    }

    /// <summary>State change of a quality (refine) draw.</summary>
    public class QualityDrawEventArgs : EventArgs
    {
        public enum DrawStatus
        {
            Started,
            Ended,
            Cancelled,
        }

        public QualityDrawEventArgs(bool manual, DrawStatus status)
        {
            Manual = manual;
            Status = status;
        }

        public bool Manual { get; }
        public DrawStatus Status { get; }
    }

    /// <summary>Progress of a quality (refine) draw, 0..1.</summary>
    public class QualityDrawProgressEventArgs : EventArgs
    {
        public QualityDrawProgressEventArgs(bool manual, float progress)
        {
            Manual = manual;
            Progress = progress;
        }

        public bool Manual { get; }
        public float Progress { get; }
    }
}
