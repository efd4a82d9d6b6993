using MeldeRix.Util;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix {
    /// <summary>
    /// Provides tool positions for a range of moves of an operation.
    /// </summary>
    public interface IToolpathPointCreator {
        /// <summary>Asynchronously acquires the tool positions for each op.</summary>
        /// <returns>Position is the real cutter contact point of the tool as moved along TranslationToolPath in the  machine kinematic.</returns>
        Task<Optional<Vectorf>[]> GetPointsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken);
    }
}
