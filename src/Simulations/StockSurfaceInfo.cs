using MeldeRix.Util;

namespace MeldeRix.Simulations
{
    /// <summary>
    /// What a stock knows about a point of its surface: whether a tool collided there, how far
    /// the surface deviates from the target, and which tool and move cut it, where known.
    /// </summary>
    public class StockSurfaceInfo
    {
        public bool Collision { get; set; }

        public float Deviation { get; set; }

        public Optional<int> ToolId { get; set; }

        public Optional<int> MoveId { get; set; }
    }
}
