using MeldeRix.Util;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix {
    /// <summary>
    /// Provides toolpath polylines and geometry for an operation.
    /// </summary>
    public interface IToolpathLineCreator {
        /// <summary>Asynchronously acquires the polyline representation of each operation in a range between the given move Indices.</summary>
        /// <param name="opIdx">The operation index.</param>
        /// <param name="fromMoveIdx">The first move index.</param>
        /// <param name="toMoveIdx">The last move index.</param>
        /// <param name="isToolContactPoint">if set to <c>true</c> the tool contact points are used.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        Task<Optional<Vectorf[]>[]> GetPolylinesAsync(int opIdx, int fromMoveIdx, int toMoveIdx, bool isToolContactPoint, CancellationToken cancellationToken);
        /// <summary>
        /// Acquires the geometry of the specified op idx.
        /// </summary>
        /// <param name="opIdx">Index op.</param>
        /// <param name="toMoveIdx">To index.</param>
        /// <param name="isToolContactPoint">if set to <c>true</c> the tool contact points are used.</param>
        /// <returns></returns>
        Optional<Geometry3d> GetGeometry(int opIdx, int toMoveIdx, bool isToolContactPoint);
    }
}
