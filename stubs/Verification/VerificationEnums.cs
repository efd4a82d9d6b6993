// Stand-in for the maker's material-removal (verification) engine: enums and flag sets, plain stand-in written from the project's calls.
using System;

namespace MeldeRix
{
    /// <summary>How the engine models the workpiece.</summary>
    public enum WorkpieceRepresentation
    {
        CE_MESH,
        Voxelbased,
        FastChunkWithVHV,
    }

    /// <summary>How the workpiece surface is coloured.</summary>
    public enum WorkpieceDrawMode
    {
        FromTool,
        ByOperation,
        NCColor,
        Deviation,
        ComparisonDeviation,
    }

    /// <summary>Selection state of the engine's labels; the project only hands the value through.</summary>
    public enum VerifierSelectionMode
    {
    }

    /// <summary>Whether the stock spindle follows the moves or is set by hand.</summary>
    public enum VerifierStockSpindleMode
    {
        VERIFIER_AUTOMATIC_SPINDLE_MODE,
        VERIFIER_MANUAL_SPINDLE_MODE,
        AUTOMATIC = VERIFIER_AUTOMATIC_SPINDLE_MODE,
    }

    /// <summary>Where the engine simulates.</summary>
    public enum VerifierGpuMode
    {
        CpuSim,
        GpuSimOnly,
        GpuSimAndRemoval,
    }

    /// <summary>GPU simulation support of the machine.</summary>
    [Flags]
    public enum VerifierGpuSimSupport
    {
        Enabled = 1,
        GpuOnly = 2,
        VERIFIER_GPUSIM_CUDA_WARP = 4,
        VERIFIER_GPUSIM_OPENCL = 8,
        VERIFIER_GPUSIM_CUDA_ALGO = 16,
        Cuda = VERIFIER_GPUSIM_CUDA_WARP | VERIFIER_GPUSIM_CUDA_ALGO,
        OpenCl = VERIFIER_GPUSIM_OPENCL,
    }

    /// <summary>
    /// Result bits of a cut. Bits 1, 2, 4 and 8 are collisions of flute, shaft, arbor and holder,
    /// bits 16 to 128 proximity alerts of the same parts; 0 is a clean cut.
    /// </summary>
    [Flags]
    public enum VerificationResult
    {
        VERIFY_MERGED_BUFFERED_RESULT_OK = 0,
    }

    /// <summary>The GPU support of this machine as the engine sees it.</summary>
    public static class SystemInfo
    {
        /// <summary>The stand-in engine simulates on the CPU only, so no support bit is set.</summary>
        public static VerifierGpuSimSupport GetGpuSimSupport()
        {
            return 0;
        }
    }
}
