using MeldeRix.Util;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix {
    /// <summary>
    /// Adds tool orientations to tool positions.
    /// </summary>
    public interface IToolpathVectorCreator : IToolpathPointCreator {
        /// <summary>Asynchronously acquires the milling orientations for each action in a range between the given move Indices. Only used for milling machines.</summary>
        /// <param name="opIdx">The operation index.</param>
        /// <param name="fromMoveIdx">The first move index.</param>
        /// <param name="toMoveIdx">The last move index.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<Optional<Vectorf>[]> GetOrientationsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken);
    }
}
